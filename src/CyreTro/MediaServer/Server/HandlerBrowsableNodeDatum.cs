/*
 * Converts one data item of a media app into browse metadata. Raw tag strings are mapped to known
 * tags, and artwork values are rewritten into server paths. The list is built once in the
 * constructor and returned as is by Metadata. If the item yields no artwork entry, the parent's
 * artwork is added instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class HandlerBrowsableNodeDatum : IBrowsableNodeDatum, IBrowsableNodeObject
    {
        private readonly IMediaApp iMediaApp;
        private readonly IMediaAppDatum iMediaAppDatum;
        private readonly List<IMetadatum> iMetadata;

        public HandlerBrowsableNodeDatum(IMediaApp aMediaApp, IMediaAppDatum aMediaAppDatum, ITagManager aTagManager, String aParentArtwork)
        {
            iMediaApp = aMediaApp;
            iMediaAppDatum = aMediaAppDatum;
            Boolean hasArtwork = false;

            iMetadata = new List<IMetadatum>();
            foreach (IMediaAppMetadatum i in iMediaAppDatum.Metadata)
            {
                ITag t = null;
                // Only tags of the form "prefix.name" are looked up, and a tag without a dot is
                // dropped. The split limit of 2 keeps later dots in the name, so "a.x.y" looks up
                // "x.y".
                if (i.Tag.Contains("."))
                {
                    String[] s = i.Tag.Split(new char[] { '.' }, 2);

                    // Only the "a" prefix maps to the audio tag set. Any other prefix leaves t
                    // null, and the item is skipped.
                    switch (s[0])
                    {
                        case "a":
                            t = aTagManager.Audio[s[1]];
                            break;

                        default:
                            break;
                    }
                }
                if (t != null)
                {
                    // An empty artwork value is dropped. Any other value becomes /mediaapp/{app
                    // id}/{hash of value}, the same hashed name under which MediaAppHandler caches
                    // the image file.
                    if (t == aTagManager.Audio.Artwork)
                    {
                        if (!String.IsNullOrEmpty(i.Value))
                        {
                            String s = "/mediaapp/" + iMediaApp.Id + "/" + i.Value.Hash();
                            iMetadata.Add(new Metadatum(t, s));
                            hasArtwork = true;
                        }
                    }
                    else
                    {
                        iMetadata.Add(new Metadatum(t, i.Value));
                    }
                }
            }
            if (!hasArtwork)
            {
                // The parent's artwork path is added, even when it is null.
                iMetadata.Add(new Metadatum(aTagManager.Audio.Artwork, aParentArtwork));
            }
        }

        public String Id
        {
            get
            {
                // A slash separates the app id from the datum id, unlike container nodes, which
                // concatenate the two directly.
                return iMediaApp.Id + "/" + iMediaAppDatum.Id;
            }
        }

        public IEnumerable<IMetadatum> Metadata
        {
            get
            {
                return iMetadata;
            }
        }
    }
}
