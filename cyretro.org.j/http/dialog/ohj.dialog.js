/*
 * ohjdialog: hidden until open(), which moves it into data-parentselector (default body) and
 * raises open; close() hides it and raises close.
 */
(function ($) {
    'use strict';

    ohjui.plugin('ohjdialog', function (aElement, aOptions) {
        var backdrop = null;
        aElement.addClass('ohjdialog');
        return {
            open: function () {
                var parent = $(aOptions.parentselector || 'body');
                if (aOptions.modal !== false) {
                    backdrop = $('<div class="ohjdialog-backdrop"></div>').addClass(aOptions.backdropcssclass || '').appendTo(parent);
                }
                aElement.appendTo(parent).addClass('ohjdialog-open');
                ohjui.raise(aElement, 'open', []);
            },
            close: function () {
                aElement.removeClass('ohjdialog-open');
                if (backdrop !== null) {
                    backdrop.remove();
                    backdrop = null;
                }
                ohjui.raise(aElement, 'close', []);
            }
        };
    });
}(jQuery));
