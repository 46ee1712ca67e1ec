/* ohJ widgets: each is a jQuery plugin that keeps its instance in data('ohj'). */
(function ($) {
    'use strict';

    window.ohjui = {
        /* Defines $.fn[aName]: aCreate(element, options) returns the instance. */
        plugin: function (aName, aCreate) {
            $.fn[aName] = function (aOptions) {
                return this.each(function () {
                    var element = $(this);
                    var instance = aCreate(element, $.extend({}, aOptions));
                    instance.element = element;
                    if (aOptions && aOptions.extend) {
                        $.extend(instance, aOptions.extend);
                    }
                    element.data('ohj', instance);
                    if (instance.init) {
                        instance.init();
                    }
                });
            };
        },

        /* An event to the server's handlers on the element only: no bubbling, no default action. */
        raise: function (aElement, aEvent, aArgs) {
            aElement.triggerHandler(aEvent, aArgs);
        }
    };
}(jQuery));
