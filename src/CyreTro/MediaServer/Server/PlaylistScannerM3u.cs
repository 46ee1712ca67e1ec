/*
 * Reads .m3u playlist files into a list of entries, each with a URI, artist, title and duration.
 * Lines are decoded as ISO-8859-1. When the first line is #EXTM3U, each #EXTINF line sets the
 * details for the next location line. A location is tried first as an absolute URI and then as a
 * path relative to the playlist's folder. Null is returned for other extensions and for files with
 * no usable entries.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace CyreTro.MediaServer.Server
{
    public class PlaylistScannerM3u : IPlaylistScanner
    {
        private Encoding iEncoding;

        public PlaylistScannerM3u()
        {
            iEncoding = Encoding.GetEncoding("ISO-8859-1");
        }

        public IEnumerable<IPlaylistItem> Scan(FileInfo aFile)
        {
            // The extension check ignores case, so .M3U also passes; any other extension gives
            // null, not an empty list.
            if (aFile.Extension.ToLowerInvariant() != ".m3u")
            {
                return null;
            }

            bool firstLine = true;
            bool extended = false;

            List<IPlaylistItem> playlist = new List<IPlaylistItem>();

            using (var reader = new StreamReader(aFile.FullName, iEncoding, false))
            {
                // Details from the last #EXTINF line, held until a location line uses them; add
                // resets them, so each entry gets only its own details.
                string artist = "";
                string title = "";
                uint duration = 0;

                Action<Uri> add = (uri) =>
                {
                    playlist.Add(new PlaylistItem(uri, artist, title, duration));

                    artist = "";
                    title = "";
                    duration = 0;
                };

                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    if (firstLine)
                    {
                        firstLine = false;

                        // Only the first line can turn on extended mode; without it, #EXTINF lines
                        // are skipped like any other comment.
                        if (line.StartsWith("#EXTM3U"))
                        {
                            extended = true;
                            continue;
                        }
                    }

                    if (extended && line.StartsWith("#EXTINF:"))
                    {
                        // Splits at the first comma only. Example: "#EXTINF:123,Artist - Song"
                        // gives duration 123, artist "Artist" and title "Song".
                        var split = line.Substring(8).Split(new char[] { ',' }, 2);
                        if (split.Length == 2)
                        {
                            // A duration that is not a number, such as -1, sets duration to 0 and
                            // leaves artist and title unset for this entry.
                            if (UInt32.TryParse(split[0], out duration))
                            {
                                if (split[1].Contains(" - "))
                                {
                                    var extended_split = split[1].Split(new string[] { " - " }, 2, StringSplitOptions.None);

                                    artist = extended_split[0].Trim();
                                    title = extended_split[1].Trim();
                                }
                                else
                                {
                                    // Without " - " the whole text becomes the title, untrimmed.
                                    title = split[1];
                                }
                            }
                        }

                        continue;
                    }

                    if (line.StartsWith("#"))
                    {
                        continue;
                    }

                    if (line.Length == 0)
                    {
                        continue;
                    }

                    try
                    {
                        // Text that Uri accepts as absolute is used as it is; relative text throws
                        // UriFormatException and moves on to the next attempt.
                        var uri = new Uri(line);

                        // With no #EXTINF title, the unescaped local path or full URI becomes the
                        // title.
                        if (string.IsNullOrEmpty(title))
                        {
                            if (uri.IsFile)
                            {
                                title = Uri.UnescapeDataString(uri.LocalPath);
                            }
                            else
                            {
                                title = Uri.UnescapeDataString(uri.AbsoluteUri);
                            }
                        }

                        add(uri);

                        continue;
                    }
                    catch (UriFormatException)
                    {
                    }

                    try
                    {
                        // Resolves the line against the playlist's folder; the title falls back to
                        // the file name without its extension.
                        var fileName = Path.Combine(aFile.DirectoryName, line);
                        var uri = new Uri(fileName);

                        if (string.IsNullOrEmpty(title))
                        {
                            title = Path.GetFileNameWithoutExtension(line);
                        }

                        add(uri);

                        continue;
                    }
                    catch (UriFormatException)
                    {
                    }
                }
            }

            // Lines that neither attempt accepts are dropped without notice; a file that yields no
            // entries gives null.
            if (playlist.Count > 0)
            {
                return playlist;
            }

            return null;
        }
    }

    /// <summary>
    /// Read-only record of one playlist entry; an empty artist or title, or a zero duration, means
    /// the value was not given.
    /// </summary>
    public class PlaylistItem : IPlaylistItem
    {
        private readonly Uri iUri;
        private readonly string iArtist;
        private readonly string iTitle;
        private readonly uint iDuration;

        public PlaylistItem(Uri aUri, string aArtist, string aTitle, uint aDuration)
        {
            iUri = aUri;
            iArtist = aArtist;
            iTitle = aTitle;
            iDuration = aDuration;
        }

        public Uri Uri
        {
            get
            {
                return iUri;
            }
        }

        public string Artist
        {
            get
            {
                return iArtist;
            }
        }

        public string Title
        {
            get
            {
                return iTitle;
            }
        }

        public uint Duration
        {
            get
            {
                return iDuration;
            }
        }
    }
}
