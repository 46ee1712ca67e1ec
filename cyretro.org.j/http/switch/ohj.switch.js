/* ohjswitch: an on/off switch; a click toggles it and raises toggle(state). */
(function ($) {
    'use strict';

    ohjui.plugin('ohjswitch', function (aElement, aOptions) {
        var state = String(aOptions.state).toLowerCase() === 'true';
        var labels = { on: aOptions.onlabel || 'ON', off: aOptions.offlabel || 'OFF' };
        var label = $('<span class="ohjswitch-label"></span>').appendTo(aElement.addClass('ohjswitch'));

        function show() {
            aElement.toggleClass('ohjswitch-on', state).toggleClass('ohjswitch-off', !state);
            label.text(state ? labels.on : labels.off);
        }

        var instance = {
            setState: function (aState, aSilent) {
                state = aState;
                show();
                if (!aSilent) {
                    ohjui.raise(aElement, 'toggle', [state]);
                }
            },
            setOnLabel: function (aLabel) {
                labels.on = aLabel;
                show();
            },
            setOffLabel: function (aLabel) {
                labels.off = aLabel;
                show();
            }
        };

        aElement.on('click', function () {
            if (!aElement.hasClass('disabled')) {
                instance.setState(!state, false);
            }
        });
        show();
        return instance;
    });
}(jQuery));
