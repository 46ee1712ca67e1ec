/* ohjscroller: the browser's own scrolling, in the directions asked for. */
(function ($) {
    'use strict';

    ohjui.plugin('ohjscroller', function (aElement, aOptions) {
        aElement.css({ 'overflow-x': aOptions.hscroll ? 'auto' : 'hidden', 'overflow-y': aOptions.vscroll ? 'auto' : 'hidden' });
        return {
            refreshScroller: function () {
            }
        };
    });
}(jQuery));
