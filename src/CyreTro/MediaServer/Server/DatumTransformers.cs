/*
 * Swaps the album artist between a stored marker and display text, in both directions.
 * PresentDatum rewrites outgoing data whose album artist equals Coverage.Various. The Encode
 * methods map incoming where and match terms that carry the current text back to the marker. The
 * text is a watchable setting read from file at construction and changed through
 * SetVariousArtistsText; both directions read its current value at call time.
 */
using System;
using System.IO;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Shows the stored various-artists marker of compilation albums as the user's text, and turns
    /// that text back into the marker in queries. The text is kept in
    /// &lt;dataRoot&gt;/VariousArtists/settings.
    /// </summary>
    public class DatumTransformers : IDatabaseFilter, IDisposable
    {
        private const string kDefaultText = "Various Artists";

        private readonly ITagManager iTagManager;
        private readonly WatchableSettingsFile iSettingsFile;
        private readonly WatchableSetting<string> iText;

        public DatumTransformers(string aDataRoot, ITagManager aTagManager, IWatchableThread aWatchableThread)
        {
            iTagManager = aTagManager;

            string dataRoot = Path.Combine(aDataRoot, "VariousArtists");
            Directory.CreateDirectory(dataRoot);

            iSettingsFile = new WatchableSettingsFile(aWatchableThread, Path.Combine(dataRoot, "settings"));
            // The text is stored and shown as-is; the last argument supplies the default text.
            iText = iSettingsFile.AddSetting<string>("text", s => s, s => s, s => s, () => kDefaultText);
            iSettingsFile.ReadSettings();
        }

        public IWatchable<string> VariousArtistsText { get { return iText.Watchable; } }

        public void SetVariousArtistsText(string aValue)
        {
            iText.Set(aValue);
        }

        public IDatum PresentDatum(IDatum aDatum)
        {
            IMetadatum artist = aDatum.First(iTagManager.Audio.AlbumArtist);

            // Only the first album artist is checked. Data without the marker are returned as the
            // same object.
            if (artist == null || artist.Value != Coverage.Various)
            {
                return aDatum;
            }

            string text = iText.CurrentValue;
            var datum = new Datum(TagRealm.Internal);

            foreach (IMetadatum metadatum in aDatum.Metadata)
            {
                // Copies every metadatum, in order, into a new Internal-realm datum, replacing
                // each album artist value with the text.
                datum.Add(metadatum.Tag == iTagManager.Audio.AlbumArtist ? new Metadatum(metadatum.Tag, text) : metadatum);
            }

            return datum;
        }

        public IMetadatum EncodeWhereQuery(IMetadatum aMetadatum)
        {
            return Encode(aMetadatum);
        }

        public IMetadatum EncodeMatchQuery(IMetadatum aMetadatum)
        {
            return Encode(aMetadatum);
        }

        public string EncodeSearchQuery(string aSearchQuery)
        {
            return aSearchQuery;
        }

        private IMetadatum Encode(IMetadatum aMetadatum)
        {
            // The match with the current text is exact and case-sensitive. With the text Various
            // Artists, for example, a where on album artist various artists passes through
            // unchanged.
            if (aMetadatum.Tag == iTagManager.Audio.AlbumArtist && aMetadatum.Value == iText.CurrentValue)
            {
                return new Metadatum(aMetadatum.Tag, Coverage.Various);
            }

            return aMetadatum;
        }

        public void Dispose()
        {
        }
    }
}
