/* ohjbreadcrumb: a path of crumbs; crumb 0 is the root. A click raises navigate(crumbs, index). */
(function ($) {
    'use strict';

    ohjui.plugin('ohjbreadcrumb', function (aElement, aOptions) {
        var separator = aOptions.separator === undefined ? '/' : aOptions.separator;
        var crumbs = [];
        aElement.addClass('ohjbreadcrumb');

        aElement.on('click', '.ohjbreadcrumb-crumb', function (e) {
            var index = $(e.currentTarget).data('index');
            ohjui.raise(aElement, 'navigate', [crumbs.slice(0, index + 1), index]);
        });

        return {
            go: function (aCrumbs) {
                crumbs = aCrumbs;
                aElement.empty();
                for (var i = 0; i < crumbs.length; i++) {
                    if (i > 0) {
                        $('<span class="ohjbreadcrumb-separator"></span>').text(separator).appendTo(aElement);
                    }
                    $('<a class="ohjbreadcrumb-crumb"></a>').text(crumbs[i].name).data('index', i).appendTo(aElement);
                }
            }
        };
    });
}(jQuery));
