/* ohJ helpers: widget decoration from data-ohj, event stopping, vclick as click. */
(function ($) {
    'use strict';

    /* Builds the widget named by each element's data-ohj once, from its data attributes. */
    $.fn.decoratePlugin = function () {
        return this.each(function () {
            var element = $(this);
            var name = element.attr('data-ohj');
            if (!name || typeof $.fn[name] !== 'function' || typeof element.data('ohj') === 'object') {
                return;
            }
            element[name]($.extend({}, element.data()));
        });
    };

    $.fn.stopEvent = function (e) {
        e.preventDefault();
        e.stopPropagation();
    };

    $.event.special.vclick = { bindType: 'click', delegateType: 'click' };
}(jQuery));
