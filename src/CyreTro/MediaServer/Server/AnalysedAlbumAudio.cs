/*
 * Sorts an album's audio files into discs by their disc tag, picks one image as the album artwork,
 * and works out album-level tags for the title, the disc count and the album artist. The
 * constructor stores the tag manager and picks the artwork, then runs the audio analysis. That
 * analysis appends entries to iItems through Add in a fixed order: album title, disc count, each
 * track wrapped with its disc's track count and optional disc number, then album artist. Every tag
 * key comes from the tag manager's Audio set. The remaining private helpers are small uint
 * utilities for track and disc numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.MediaServer;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public class AnalysedAlbumAudio : AnalysedDatum, IAnalysedAudioAlbum
    {
        private ITagManager iTagManager;
        /// <summary>
        /// Holds album-level Metadatum entries mixed in with the wrapped tracks, so readers of
        /// Items see both kinds in one sequence.
        /// </summary>
        private List<IAnalysedAudioItem> iItems;
        private IAnalysedImageItem iArtwork;

        public AnalysedAlbumAudio(string aTitle, IEnumerable<IFolderItem> aItemsAudio, IEnumerable<IFolderItem> aItemsImage, ITagManager aTagManager) : base()
        {
            iTagManager = aTagManager;
            // FindArtwork runs before iItems exists and does not use it.
            iArtwork = FindArtwork(aTitle, aItemsAudio, aItemsImage);
            iItems = new List<IAnalysedAudioItem>();
            // Must run last: it reads iTagManager and appends to iItems, so both have to be set
            // first.
            AnalyseAudio(aTitle, aItemsAudio);
        }

        // IAnalysedAlbum

        public IEnumerable<IAnalysedAudioItem> Items
        {
            get
            {
                return iItems;
            }
        }

        public IAnalysedImageItem Artwork
        {
            get
            {
                return iArtwork;
            }
        }

        // Other

        private IAnalysedImageItem FindArtwork(string aAlbum, IEnumerable<IFolderItem> aItems, IEnumerable<IFolderItem> aImages)
        {
            // With no images at all this falls straight through to return null.
            if (aImages.Any())
            {
                foreach (IFolderItem item in aImages)
                {
                    string lowerName = item.Name.ToLowerInvariant();

                    // A case-insensitive prefix match on the album title plus a dot, so album
                    // "Blue" matches "blue.jpg" and "BLUE.PNG". The first matching image in
                    // enumeration order wins.
                    if (lowerName.StartsWith((aAlbum + ".").ToLowerInvariant()))
                    {
                        return new AnalysedItemImage(item);
                    }
                }

                // Tried only when no title-named image exists. Both names are tested on each image
                // in turn, so an earlier "cover.jpg" beats a later "folder.jpg".
                foreach (IFolderItem item in aImages)
                {
                    string lowerName = item.Name.ToLowerInvariant();

                    if (lowerName.StartsWith("folder."))
                    {
                        return new AnalysedItemImage(item);
                    }

                    if (lowerName.StartsWith("cover."))
                    {
                        return new AnalysedItemImage(item);
                    }
                }

                // The last fallback takes a lone image whatever its name; two or more unnamed
                // images give no artwork. aImages is enumerated several times here, so it must
                // yield the same items each pass.
                if (aImages.Count() == 1)
                {
                    return new AnalysedItemImage(aImages.First());
                }
            }

            return null;
        }

        private void Add(IAnalysedAudioItem aAudio)
        {
            iItems.Add(aAudio);
        }

        /// <summary>
        /// Groups tracks by disc, adds the title and disc count, wraps each track with its per-disc
        /// metadata, and then derives the album artist from all tracks.
        /// </summary>
        private void AnalyseAudio(string aAlbum, IEnumerable<IFolderItem> aItems)
        {
            Add(new Metadatum(iTagManager.Audio.AlbumTitle, aAlbum));

            Dictionary<uint, List<IFolderItem>> discs = new Dictionary<uint, List<IFolderItem>>();

            foreach (IFolderItem item in aItems)
            {
                IDatum datum = item.First();
                IMetadatum metadatum = datum.First(iTagManager.Audio.Disc);
                // A missing tag, or one TryParse rejects (for example "2/3" or "-1"), leaves disc
                // at 0, the key for untagged tracks.
                uint disc = 0;
                if (metadatum != null)
                {
                    uint.TryParse(metadatum.Value, out disc);
                }
                List<IFolderItem> tracks;
                // Tracks keep their encounter order within each disc's list.
                discs.TryGetValue(disc, out tracks);
                if (tracks == null)
                {
                    tracks = new List<IFolderItem>();
                    discs.Add(disc, tracks);
                }
                tracks.Add(item);
            }

            if (discs.Count == 1)
            {
                Add(new Metadatum(iTagManager.Audio.AlbumDiscs, discs.Count().ToString()));
                KeyValuePair<uint, List<IFolderItem>> onlyDisc = discs.First();
                // A lone group numbered 0 or 1 is treated as a plain single-disc album, so its
                // tracks get no disc tag. A lone group such as disc 2 keeps its number through
                // AddDiscN.
                if (onlyDisc.Key == 0 || onlyDisc.Key == 1)
                {
                    AddDisc1(onlyDisc.Value);
                }
                else
                {
                    AddDiscN(onlyDisc.Value, onlyDisc.Key);
                }
            }
            else
            {
                // With several groups, untagged tracks are folded into disc 1. For example, keys
                // {0, 2} become {1, 2}, and keys {0, 1, 2} become {1, 2} with disc 0's tracks
                // after disc 1's own.
                List<IFolderItem> discZero = null;
                List<IFolderItem> discOne = null;
                discs.TryGetValue(0, out discZero);
                discs.TryGetValue(1, out discOne);
                if (discZero != null)
                {
                    if (discOne != null)
                    {
                        discOne.AddRange(discZero);
                    }
                    else
                    {
                        discs.Add(1, discZero); // Transfer ownership of list to disc 1.
                    }
                    discs.Remove(0); // Clear entry in dictionary for disc 0.
                }
                // The count is taken after the merge, so {0, 1, 2} reports "2", not "3".
                Add(new Metadatum(iTagManager.Audio.AlbumDiscs, discs.Count().ToString()));
                foreach (KeyValuePair<uint, List<IFolderItem>> disc in discs)
                {
                    // One disc and one track-count metadatum are shared by every track of that
                    // disc, and the count is that disc's size after merging.
                    IMetadatum discValue = new Metadatum(iTagManager.Audio.Disc, disc.Key.ToString());
                    IMetadatum tracksValue = new Metadatum(iTagManager.Audio.Tracks, disc.Value.Count().ToString());
                    foreach (IFolderItem track in disc.Value)
                    {
                        Add(new AnalysedItemAudioInAlbum(track, tracksValue, discValue));
                    }
                }
            }

            {
                // aItems is enumerated a second time here, so it must yield the same tracks as in
                // the grouping pass.
                List<string> artists = new List<string>();
                List<string> albumArtists = new List<string>();
                foreach (IFolderItem item in aItems)
                {
                    IDatum datum = item.First();
                    AddIfNotPresent(artists, datum.All(iTagManager.Audio.Artist));
                    AddIfNotPresent(albumArtists, datum.All(iTagManager.Audio.AlbumArtist));
                }
                // With no album-artist tags, the value is Brands.Unknown for no artists, the
                // single artist for one, and Coverage.Various for several.
                if (albumArtists.Count == 0)
                {
                    if (artists.Count == 0)
                    {
                        Add(new CyreTro.MediaServer.Metadatum(iTagManager.Audio.AlbumArtist, Brands.Unknown));
                    }
                    else if (artists.Count == 1)
                    {
                        Add(new CyreTro.MediaServer.Metadatum(iTagManager.Audio.AlbumArtist, artists[0]));
                    }
                    else
                    {
                        Add(new CyreTro.MediaServer.Metadatum(iTagManager.Audio.AlbumArtist, Coverage.Various));
                    }
                }
                else
                {
                    // Several distinct album artists fall back to a single distinct artist if
                    // there is one, else Coverage.Various. Example: album artists {"X","Y"} with
                    // every track's artist "Z" gives "Z".
                    if (albumArtists.Count == 1)
                    {
                        Add(new CyreTro.MediaServer.Metadatum(iTagManager.Audio.AlbumArtist, albumArtists[0]));
                    }
                    else if (artists.Count == 1)
                    {
                        Add(new CyreTro.MediaServer.Metadatum(iTagManager.Audio.AlbumArtist, artists[0]));
                    }
                    else
                    {
                        Add(new CyreTro.MediaServer.Metadatum(iTagManager.Audio.AlbumArtist, Coverage.Various));
                    }
                }
            }
        }

        /// <summary>
        /// Passes null as the disc metadatum, so these tracks carry only the track count.
        /// </summary>
        private void AddDisc1(IEnumerable<IFolderItem> aTracks)
        {
            IMetadatum tracksValue = new Metadatum(iTagManager.Audio.Tracks, aTracks.Count().ToString());
            foreach (IFolderItem track in aTracks)
            {
                Add(new AnalysedItemAudioInAlbum(track, tracksValue, null));
            }
        }

        private void AddDiscN(IEnumerable<IFolderItem> aTracks, uint aDisc)
        {
            IMetadatum discValue = new Metadatum(iTagManager.Audio.Disc, aDisc.ToString());
            IMetadatum tracksValue = new Metadatum(iTagManager.Audio.Tracks, aTracks.Count().ToString());
            foreach (IFolderItem track in aTracks)
            {
                Add(new AnalysedItemAudioInAlbum(track, tracksValue, discValue));
            }
        }

        /// <summary>
        /// Keeps distinct values using List.Contains, which compares strings ordinally and
        /// case-sensitively. So "Abba" and "ABBA" count as two artists and can push the result to
        /// Coverage.Various.
        /// </summary>
        private void AddIfNotPresent(List<string> aAccumulator, IEnumerable<string> aTags)
        {
            foreach (string tag in aTags)
            {
                if (!aAccumulator.Contains(tag))
                {
                    aAccumulator.Add(tag);
                }
            }
        }

        /// <summary>
        /// Returns 0 for an empty sequence, as it does when every value is 0.
        /// </summary>
        private uint Max(IEnumerable<uint> aList)
        {
            uint max = 0;
            foreach (uint item in aList)
            {
                if (item > max)
                {
                    max = item;
                }
            }
            return max;
        }

        /// <summary>
        /// Maps each 0 to 1 and leaves other values as they are, keeping order and length: [0, 3,
        /// 0] becomes [1, 3, 1].
        /// </summary>
        private List<uint> NormaliseTags(List<uint> aTags)
        {
            List<uint> tags = new List<uint>(aTags.Count);

            foreach (uint item in aTags)
            {
                tags.Add((item == 0) ? 1 : item);
            }

            return tags;
        }

        /// <summary>
        /// Maps each container value to the positions where it occurs, stepping the lists together
        /// once per element of aTag1. Containers [1, 1, 2] give {1: [0, 1], 2: [2]}.
        /// </summary>
        private Dictionary<uint, List<int>> splitTags(List<uint> aTag1, List<uint> aTag2, List<uint> aContainerTags)
        {
            Dictionary<uint, List<int>> tagMap = new Dictionary<uint, List<int>>();

            var enumeratorTrack = aTag2.GetEnumerator();
            var enumeratorContainer = aContainerTags.GetEnumerator();
            int position = 0;

            foreach (uint tag1 in aTag1)
            {
                enumeratorTrack.MoveNext();
                enumeratorContainer.MoveNext();
                uint container = enumeratorContainer.Current;
                List<int> entries;
                tagMap.TryGetValue(container, out entries);
                if (entries == null)
                {
                    entries = new List<int>();
                    tagMap.Add(container, entries);
                }
                entries.Add(position);
                position++;
            }

            return tagMap;
        }

    /// <summary>
    /// Returns the highest track tag among the given indices, or 0 when aTracks is empty. Each
    /// index must lie within aTrackTags.
    /// </summary>
    uint AnalyseTrack(List<IFolderItem> aItems, List<uint> aTrackTags, List<int> aTracks)
    {
        uint max = 0;
        foreach (int index in aTracks)
        {
            uint trackGuess = aTrackTags[index];
            if (trackGuess > max)
            {
                max = trackGuess;
            }
        }
        return max;
    }

        /// <summary>
        /// Same maximum as AnalyseTrack: the highest tag at the given indices, or 0 for none.
        /// </summary>
        uint AnalyseTracks(List<IFolderItem> aItems, List<uint> aTrackTags, uint aMaxTrack, List<int> aTracks)
        {
            uint max = 0;
            foreach (int index in aTracks)
            {
                uint trackGuess = aTrackTags[index];
                if (trackGuess > max)
                {
                    max = trackGuess;
                }
            }
            return max;
        }

        /// <summary>
        /// Returns 0 for null, empty, non-numeric, negative or overflowing text; "7" gives 7.
        /// </summary>
        private uint GetMetadatumUint(string aValue)
        {
            uint number;
            if (!string.IsNullOrEmpty(aValue) && uint.TryParse(aValue, out number))
            {
                return number;
            }
            return 0;
        }

        /// <summary>
        /// DefaultIfZero(0, 1) gives 1 and DefaultIfZero(5, 1) gives 5.
        /// </summary>
        private uint DefaultIfZero(uint aValue, uint aDefault)
        {
            if (aValue == 0)
            {
                return aDefault;
            }
            return aValue;
        }

        /// <summary>
        /// Caps a value at aMax: Limit(12, 10) gives 10 and Limit(3, 10) gives 3.
        /// </summary>
        private uint Limit(uint aValue, uint aMax)
        {
            if (aValue > aMax)
            {
                return aMax;
            }
            return aValue;
        }
    }
}
