/*
 * ohjtextbox: an input (or textarea) with optional OK and Cancel buttons. Raises ohjtextboxchange
 * when the text is changed, ohjtextboxenter on Enter or OK, and ohjtextboxthrottledchange after
 * data-thottle ms without typing; each with the text. Setters from the server raise nothing.
 */
(function ($) {
    'use strict';

    ohjui.plugin('ohjtextbox', function (aElement, aOptions) {
        var input = $(aOptions.type === 'textarea' ? '<textarea></textarea>' : '<input type="text">');
        var timer = null;
        var text = '';
        aElement.addClass('ohjtextbox').append(input);
        input.attr('placeholder', aOptions.placeholder || '');

        if (aOptions.confirm !== false) {
            $($.parseHTML(String(aOptions.okbutton || ''))).appendTo(aElement).on('click', function () {
                ohjui.raise(aElement, 'ohjtextboxenter', [input.val()]);
            });
            $($.parseHTML(String(aOptions.cancelbutton || ''))).appendTo(aElement).on('click', function () {
                input.val(text);
            });
        }

        input.on('change', function () {
            ohjui.raise(aElement, 'ohjtextboxchange', [input.val()]);
        });
        input.on('keydown', function (e) {
            if (e.which === 13 && aOptions.type !== 'textarea') {
                ohjui.raise(aElement, 'ohjtextboxenter', [input.val()]);
            }
        });
        input.on('input', function () {
            clearTimeout(timer);
            timer = setTimeout(function () {
                ohjui.raise(aElement, 'ohjtextboxthrottledchange', [input.val()]);
            }, aOptions.thottle || 0);
        });

        return {
            setValid: function (aValid) {
                aElement.toggleClass('ohjtextbox-invalid', !aValid);
            },
            setText: function (aText) {
                text = aText;
                input.val(aText);
            },
            disable: function () {
                input.prop('disabled', true);
            },
            enable: function () {
                input.prop('disabled', false);
            },
            setPlaceholder: function (aPlaceholder) {
                input.attr('placeholder', aPlaceholder);
            },
            focus: function () {
                input.focus();
            }
        };
    });
}(jQuery));
