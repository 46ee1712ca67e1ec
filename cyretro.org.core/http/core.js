/*
 * Page side of the server-driven forms. The server queues script for this tab; the page fetches it
 * by long poll (rx) and runs each script on its own. Page events go back in order, one POST (tx)
 * at a time. Controls are made in the hidden holding element #0 and moved by id.
 */
(function ($) {
    'use strict';

    var base = '/os/tab/';
    var tab = null;
    var seq = 0;
    var queue = [];
    var sending = false;

    function el(aId) {
        return $(document.getElementById(String(aId)));
    }

    function run(aScript) {
        try {
            (0, eval)(aScript);
        } catch (e) {
            if (window.console) {
                window.console.log(e, aScript);
            }
        }
    }

    function ended() {
        tab = null;
        $('body').prepend('<div class="xappforms-ended">This page has ended. Reload it to continue.</div>');
    }

    function rx() {
        $.ajax({ url: base + tab + '/rx?seq=' + seq, dataType: 'json', cache: false })
            .done(function (aReply) {
                seq = aReply.seq;
                for (var i = 0; i < aReply.js.length; i++) {
                    run(aReply.js[i]);
                }
                if (tab !== null) {
                    rx();
                }
            })
            .fail(function (aXhr) {
                if (aXhr.status === 404) {
                    ended();
                } else if (tab !== null) {
                    setTimeout(rx, 2000);
                }
            });
    }

    function flush() {
        if (sending || tab === null || queue.length === 0) {
            return;
        }
        var events = queue;
        queue = [];
        sending = true;
        $.ajax({ url: base + tab + '/tx', type: 'POST', data: JSON.stringify(events), contentType: 'application/json' })
            .always(function () {
                sending = false;
                flush();
            });
    }

    window.xappforms = {
        open: function (aApp) {
            $.ajax({ url: base + aApp + '/open', type: 'POST', data: location.search.substring(1), contentType: 'text/plain', dataType: 'json' })
                .done(function (aReply) {
                    tab = aReply.tab;
                    rx();
                    flush();
                })
                .fail(ended);
            $(window).on('pagehide', function () {
                if (tab !== null && navigator.sendBeacon) {
                    navigator.sendBeacon(base + tab + '/close', '');
                }
            });
        },

        tx: function (aId, aEvent, aPairs) {
            var pairs = [];
            for (var i = 0; i < aPairs.length; i++) {
                var value = aPairs[i][1];
                pairs.push([String(aPairs[i][0]), (value === null || value === undefined) ? '' : String(value)]);
            }
            queue.push({ id: String(aId), e: aEvent, p: pairs });
            flush();
        },

        create: function (aHtml) {
            el('0').append($.parseHTML(aHtml));
        },

        add: function (aParent, aChild) {
            el(aChild).appendTo(el(aParent));
        },

        before: function (aChild, aNext) {
            el(aChild).insertBefore(el(aNext));
        },

        park: function (aChild) {
            el(aChild).appendTo(el('0'));
        },

        show: function (aId, aMs) {
            if (aMs) {
                el(aId).fadeIn(aMs);
            } else {
                el(aId).show();
            }
        },

        hide: function (aId, aMs) {
            if (aMs) {
                el(aId).fadeOut(aMs);
            } else {
                el(aId).hide();
            }
        },

        focus: function (aId) {
            var element = el(aId);
            var widget = element.data('ohj');
            if (widget && typeof widget.focus === 'function') {
                widget.focus();
            } else if (element.is('input,textarea,select')) {
                element.focus();
            } else {
                element.find('input,textarea').first().focus();
            }
        },

        core: {
            'textbox$register': function (aId) {
                var element = el(aId);
                element.on('change', function () {
                    xappforms.tx(aId, 'change', [['value', element.val()]]);
                });
                element.on('keydown', function (e) {
                    if (e.which === 13) {
                        xappforms.tx(aId, 'enter', [['value', element.val()]]);
                    }
                });
            }
        }
    };
}(jQuery));
