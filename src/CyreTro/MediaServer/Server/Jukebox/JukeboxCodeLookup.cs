/*
 * Treats the library's album tag values as numeric jukebox codes and answers queries by code.
 * GetAllAlbums lists album values from the server realm, sorted by album artist and then by album
 * title, and parses each value as a code. It then builds a container and its track list through
 * GetAlbumFromCode, which queries the persistent realm for datums with that album value. Ids form
 * a path: "jukebox/42" for the container and "jukebox/42/1", "jukebox/42/2" for its tracks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server.Jukebox
{
    public class JukeboxCodeLookup : IJukeboxCodeLookup
    {
        private readonly ITagManager iTagManager;
        private readonly IQueryHandler iQueryHandler;

        public JukeboxCodeLookup(ITagManager aTagManager, IQueryHandler aQueryHandler)
        {
            iTagManager = aTagManager;
            iQueryHandler = aQueryHandler;
        }

        public IEnumerable<IJukeboxAlbum> GetAllAlbums()
        {
            var request = new Request(TagRealm.Server);
            request.SetList(iTagManager.Audio.Album);
            request.AddSort(iTagManager.Audio.AlbumArtist);
            request.AddSort(iTagManager.Audio.AlbumTitle);

            IEnumerable<IDatum> response = iQueryHandler.Query(request);

            // Each album value must be a decimal number, because int.Parse throws on anything else
            // and that ends the whole listing.
            var result = response.Select(datum => new { jukeboxCode = int.Parse(datum.First(iTagManager.Audio.Album).Value), datum = datum });

            // Missing metadata becomes an empty string, so container name, artist, description and
            // artwork are never null.
            Func<IMetadatum, string> valueOrEmpty = metadatum => metadatum == null ? "" : metadatum.Value;

            Func<IDatum, ITag, string> firstValueOrEmpty = (datum, tag) => valueOrEmpty(datum.First(tag));

            // ToList builds the album list once, calling GetAlbumFromCode for each album while it
            // does so.
            return result.Select(albumWithId => new JukeboxAlbum(
                albumWithId.jukeboxCode,
                GetAlbumFromCode(albumWithId.jukeboxCode),
                new BrowsableContainer(
                    aId: "jukebox/" + albumWithId.jukeboxCode,
                    aParentId: "jukebox",
                    aUpdateId: 0,
                    aName: firstValueOrEmpty(albumWithId.datum, iTagManager.Audio.AlbumTitle),
                    aArtist: firstValueOrEmpty(albumWithId.datum, iTagManager.Audio.AlbumArtist),
                    aDescription: firstValueOrEmpty(albumWithId.datum, iTagManager.Audio.Description),
                    aArtwork: firstValueOrEmpty(albumWithId.datum, iTagManager.Audio.Artwork)))).ToList();
        }

        public IEnumerable<IBrowsableDatum> GetAlbumFromCode(int aCode)
        {
            var request = new Request(TagRealm.Persistent);
            request.AddWhere(iTagManager.Audio.Album, aCode.ToString());

            uint updateId = 0;
            string parentId = "jukebox/" + aCode.ToString();

            IEnumerable<IDatum> response = iQueryHandler.Query(request);
            // Tracks are numbered from 1 in the order the query returns them, and every track gets
            // update id 0.
            return response.Select((datum, i) => new BrowsableDatum
                (
                    aId: parentId + "/" + (i + 1),
                    aParentId: parentId,
                    aUpdateId: updateId,
                    aMetadata: datum.Metadata
                ));
        }

        private class JukeboxAlbum : IJukeboxAlbum
        {
            public JukeboxAlbum(int aJukeboxCode, IEnumerable<IBrowsableDatum> aTracks,
                IBrowsableContainer aAlbumMetadata)
            {
                JukeboxCode = aJukeboxCode;
                Tracks = aTracks;
                AlbumMetadata = aAlbumMetadata;
            }

            public int JukeboxCode { get; private set; }
            public IEnumerable<IBrowsableDatum> Tracks { get; private set; }
            public IBrowsableContainer AlbumMetadata { get; private set; }
        }
    }
}
