/*
 * ohjvirtuallist: a list of itemcount rows (class ohjvirtuallist-listitem) whose contents the
 * server supplies. On each count it asks, through ongetdata(event, start, end), for all rows
 * [0, count); the extend mixin's setXappData fills a row.
 */
(function ($) {
    'use strict';

    ohjui.plugin('ohjvirtuallist', function (aElement, aOptions) {
        var instance = {
            setItemCount: function (aCount) {
                var count = $.isArray(aCount) ? aCount[0] : aCount;
                aElement.find('.ohjvirtuallist-listitem').children().appendTo($(document.getElementById('0')));
                aElement.empty();
                for (var i = 0; i < count; i++) {
                    $('<div class="ohjvirtuallist-listitem"></div>').appendTo(aElement);
                }
                if (count > 0 && aOptions.ongetdata) {
                    aOptions.ongetdata(null, 0, count);
                }
            },
            init: function () {
                instance.setItemCount(aOptions.itemcount || [0]);
            }
        };
        aElement.addClass('ohjvirtuallist');
        if (aOptions.width) {
            aElement.css('width', aOptions.width);
        }
        if (aOptions.height) {
            aElement.css('height', aOptions.height);
        }
        return instance;
    });
}(jQuery));
