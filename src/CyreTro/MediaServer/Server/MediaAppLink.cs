/*
 * A child that points to another container by id, with an optional type that MediaApp.Transform
 * uses to choose its XML resolver.
 */
using System;

namespace CyreTro.MediaServer.Server
{
    class MediaAppLink : MediaAppObject, IMediaAppLink
    {
        private readonly string iType;

        public MediaAppLink(string aId, string aType)
            : base(aId)
        {
            iType = aType;
        }

        public string Type
        {
            get { return iType; }
        }
    }
}
