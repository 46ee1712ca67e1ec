/*
 * ohjdropdown: a label that opens a list of items [{value, name}]. A pick raises
 * change(item, value, name). setItems takes the list or its JSON text; setValue(index, silent).
 */
(function ($) {
    'use strict';

    ohjui.plugin('ohjdropdown', function (aElement, aOptions) {
        var items = [];
        var label = aElement.find('.ohjdropdown-label');
        var menu = $('<ul class="ohjdropdown-menu"></ul>').appendTo(aElement.addClass('ohjdropdown'));

        function select(aIndex, aSilent) {
            var item = items[aIndex];
            if (item === undefined) {
                return;
            }
            if (aOptions.setlabelonselected !== false) {
                label.text(item.name);
            }
            if (!aSilent) {
                ohjui.raise(aElement, 'change', [item, item.value, item.name]);
            }
        }

        aElement.children('a').on('click', function () {
            if (!aElement.hasClass('disabled')) {
                menu.toggle();
            }
        });
        menu.on('click', 'li', function (e) {
            menu.hide();
            select($(e.currentTarget).data('index'), false);
        });
        menu.hide();

        return {
            setItems: function (aItems) {
                items = (typeof aItems === 'string') ? JSON.parse(aItems) : aItems;
                menu.empty();
                for (var i = 0; i < items.length; i++) {
                    $('<li></li>').text(items[i].name).data('index', i).appendTo(menu);
                }
            },
            setValue: function (aIndex, aSilent) {
                select(parseInt(aIndex, 10), aSilent);
            }
        };
    });
}(jQuery));
