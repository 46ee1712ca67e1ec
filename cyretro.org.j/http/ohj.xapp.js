/* Server-driven rows for the virtual lists: the server's controls are moved into the rows. */
(function ($) {
    'use strict';

    function setXappData(aIndex, aId) {
        var row = this.element.find('.ohjvirtuallist-listitem, .ohjdatalist-listitem').eq(aIndex);
        row.children().appendTo($(document.getElementById('0')));
        row.append($(document.getElementById(String(aId))));
    }

    ohjui.ohjxappvirtuallist = { setXappData: setXappData };
    ohjui.ohjxappdatalist = { setXappData: setXappData };
}(jQuery));
