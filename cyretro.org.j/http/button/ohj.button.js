/* ohjbutton: a clickable element; the server listens for its vclick. */
(function ($) {
    'use strict';

    ohjui.plugin('ohjbutton', function (aElement) {
        aElement.addClass('ohjbutton');
        return {};
    });
}(jQuery));
