/*
 * Decides which metadata tags hold plain text that MediaAppContainer HTML-decodes for html links.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    public static class PluginExtensions
    {
        public static Boolean IsTextTag(this String aValue)
        {
            // An exact, case-sensitive match against the five listed tags; anything else, null
            // included, gives false.
            switch (aValue)
            {
                case "a.title":
                case "a.book":
                case "a.artist":
                case "a.album":
                case "a.description":
                    return true;
                default:
                    break;
            }
            return false;
        }
    }
}
