/*
 * Exception type carrying no message or extra data of its own.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    public class BrowseException : Exception
    {
        public BrowseException()
        {
        }
    }
}
