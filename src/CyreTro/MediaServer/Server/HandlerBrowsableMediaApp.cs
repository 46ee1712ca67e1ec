/*
 * Provides the placeholder browse node for a media app before any of its content is loaded. The
 * node shows the app's name with an "Awaiting download" suffix, has no children and has an empty
 * parent id. The shared base class holds the app reference.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaServer.Server
{
    public class HandlerBrowsable
    {
        protected readonly IMediaApp iMediaApp;

        public HandlerBrowsable(IMediaApp aMediaApp)
        {
            iMediaApp = aMediaApp;
        }
    }

    public class HandlerBrowsableMediaApp : HandlerBrowsable, IBrowsableNode
    {
        public HandlerBrowsableMediaApp(IMediaApp aMediaApp)
            : base(aMediaApp)
        {
        }

        public String Id
        {
            get
            {
                // The app id is joined directly to the root link id. MediaAppHandler builds the
                // root node's id the same way, so loaded nodes later replace this placeholder
                // under the same id.
                return iMediaApp.Id + iMediaApp.Root.Id;
            }
        }

        public String Name
        {
            get
            {
                return iMediaApp.Name + " - Awaiting download";
            }
        }

        public String Artist
        {
            get
            {
                return null;
            }
        }

        public String Description
        {
            get
            {
                return iMediaApp.Description;
            }
        }

        public String Artwork
        {
            get
            {
                return null;
            }
        }

        public String ParentId
        {
            get
            {
                return String.Empty;
            }
        }

        public IEnumerable<IBrowsableNodeObject> Children
        {
            get
            {
                return Enumerable.Empty<IBrowsableNodeObject>();
            }
        }
    }
}
