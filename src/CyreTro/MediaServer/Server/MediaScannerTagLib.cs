using System.Collections.Generic;
using System.IO;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Reads one file with TagLib#. Audio gives its tags and stream properties; video and images
    /// give only their type. Files TagLib# cannot read give null.
    /// </summary>
    public class MediaScannerTagLib : IMediaScanner
    {
        private readonly ITagManager iTagManager;

        public MediaScannerTagLib(ITagManager aTagManager)
        {
            iTagManager = aTagManager;
        }

        public IEnumerable<IDatum> Scan(FileInfo aFile)
        {
            TagLib.File file;

            try
            {
                file = TagLib.File.Create(aFile.FullName);
            }
            catch (TagLib.UnsupportedFormatException)
            {
                return null;
            }
            catch (TagLib.CorruptFileException)
            {
                return null;
            }

            // The using block closes the file on every path, including the null return for an
            // unrecognised type.
            using (file)
            {
                Datum datum = new Datum(TagRealm.Server);
                // A file with no properties counts as having no media type and so gives null
                // below.
                TagLib.MediaTypes types = file.Properties == null ? TagLib.MediaTypes.None : file.Properties.MediaTypes;

                // Video is tested first, so a file flagged as both video and audio is reported as
                // video only and gets no audio tags.
                if ((types & TagLib.MediaTypes.Video) != 0)
                {
                    Add(datum, "type", "video");
                }
                else if ((types & TagLib.MediaTypes.Audio) != 0)
                {
                    Add(datum, "type", "audio");
                    AddAudio(datum, file, aFile);
                }
                else if ((types & TagLib.MediaTypes.Photo) != 0)
                {
                    Add(datum, "type", "image");
                }
                else
                {
                    return null;
                }

                return new IDatum[] { datum };
            }
        }

        /// <summary>
        /// Duration is in whole seconds and bit rate in bits per second. A track with no album tag
        /// is given its folder's name as album title, so that it is grouped into an album.
        /// </summary>
        private void AddAudio(Datum aDatum, TagLib.File aFile, FileInfo aFileInfo)
        {
            TagLib.Tag tag = aFile.Tag;
            TagLib.Properties properties = aFile.Properties;

            Add(aDatum, "title", tag.Title);
            Add(aDatum, "artist", tag.Performers);
            Add(aDatum, "composer", tag.Composers);
            Add(aDatum, "conductor", tag.Conductor);
            Add(aDatum, "genre", tag.Genres);
            Add(aDatum, "grouping", tag.Grouping);
            Add(aDatum, "year", tag.Year);
            Add(aDatum, "bpm", tag.BeatsPerMinute);
            Add(aDatum, "album.title", string.IsNullOrEmpty(tag.Album) ? aFileInfo.Directory.Name : tag.Album);
            Add(aDatum, "album.artist", tag.AlbumArtists);
            Add(aDatum, "track", tag.Track);
            Add(aDatum, "disc", tag.Disc);
            // The cast truncates, so a track of 239.9 seconds records 239.
            Add(aDatum, "duration", (uint)properties.Duration.TotalSeconds);
            // TagLib# reports the bit rate in kilobits per second, so 320 is stored as 320000.
            Add(aDatum, "bitrate", (uint)properties.AudioBitrate * 1000);
            Add(aDatum, "samplerate", (uint)properties.AudioSampleRate);
            Add(aDatum, "channels", (uint)properties.AudioChannels);
            Add(aDatum, "bitdepth", (uint)properties.BitsPerSample);
            Add(aDatum, "codec", Codec(aFile));

            // A file with an embedded picture names itself as candidate album artwork.
            if (tag.Pictures.Length > 0)
            {
                Add(aDatum, "album.artworkfilename", aFileInfo.FullName);
            }
        }

        private static string Codec(TagLib.File aFile)
        {
            if (aFile is TagLib.Mpeg.AudioFile)
            {
                return "mp3";
            }
            if (aFile is TagLib.Flac.File)
            {
                return "flac";
            }
            if (aFile is TagLib.Mpeg4.File)
            {
                // Only a description containing lower-case "alac" gives alac; every other MPEG-4
                // file is labelled aac.
                return aFile.Properties.Description.Contains("alac") ? "alac" : "aac";
            }
            // An Ogg file with no Vorbis stream falls through to null.
            if (aFile is TagLib.Ogg.File && aFile.Properties.Codecs.Any(c => c is TagLib.Ogg.Codecs.Vorbis))
            {
                return "vorbis";
            }
            if (aFile is TagLib.Asf.File)
            {
                return "wma";
            }
            if (aFile is TagLib.Riff.File)
            {
                return "wav";
            }
            // Null leaves the codec tag out, because Add skips empty text.
            return null;
        }

        /// <summary>
        /// Empty text and zero numbers are left out.
        /// </summary>
        private void Add(Datum aDatum, string aTag, string aValue)
        {
            if (!string.IsNullOrEmpty(aValue))
            {
                aDatum.Add(new Metadatum(iTagManager.Audio[aTag], aValue));
            }
        }

        private void Add(Datum aDatum, string aTag, IEnumerable<string> aValues)
        {
            // Each value of a multi-valued tag becomes its own entry, and empty values are dropped
            // one by one.
            foreach (string value in aValues)
            {
                Add(aDatum, aTag, value);
            }
        }

        private void Add(Datum aDatum, string aTag, uint aValue)
        {
            if (aValue != 0)
            {
                Add(aDatum, aTag, aValue.ToString());
            }
        }
    }
}
