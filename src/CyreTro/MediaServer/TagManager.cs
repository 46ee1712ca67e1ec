/*
 * Holds a fixed catalogue of tags, each with a permanent numeric id, a name, a realm and flags,
 * and turns request text into Request objects built from those tags. The constructor builds four
 * named groups from the static arrays, plus two lookups over every tag in the order system,
 * global, audio, playlist: one by id for the indexer and one by name for parsing.
 * DeserialiseRequest first splits the text into words, honouring double quotes. It then reads a
 * realm, any number of where, match and search clauses, an optional list clause and any number of
 * sort clauses, and rejects the whole text on any unknown tag or leftover word. Browse node text
 * is handed to BrowseMap with this manager as its tag source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CyreTro.MediaServer.Server;
using CyreTro.Os.App;

namespace CyreTro.MediaServer
{
    public interface ITagManager
    {
        AudioTags Audio { get; }
        SystemTags System { get; }
        GlobalTags Global { get; }
        PlaylistTags Playlist { get; }
        /// <summary>
        /// Tags with ids up to this one are the system tags, which Enumerate leaves out.
        /// </summary>
        uint MaxSystemTagId { get; }
        /// <summary>
        /// The tag of a stored id, or null for an unknown id.
        /// </summary>
        ITag this[uint aId] { get; }
        /// <summary>
        /// Reads what IRequest.Serialise writes; null when the text is not a request.
        /// </summary>
        IRequest DeserialiseRequest(string aRequest);
        /// <summary>
        /// Reads what IBrowseNode.Serialise writes; null when invalid.
        /// </summary>
        IBrowseNode DeserialiseBrowseNode(string aNode);
    }

    /// <summary>
    /// The tags of a group, found by name; an unknown name gives null.
    /// </summary>
    public class TagGroup
    {
        /// <summary>
        /// Keyed by tag name, so ToDictionary throws ArgumentException if two tags in one group
        /// share a name.
        /// </summary>
        private readonly Dictionary<string, ITag> iTags;

        internal TagGroup(IEnumerable<ITag> aTags)
        {
            iTags = aTags.ToDictionary(t => t.Name);
        }

        public ITag this[string aName]
        {
            get
            {
                ITag tag;
                // TryGetValue leaves tag as null for a missing name, and that null is the result;
                // a null aName throws ArgumentNullException from the dictionary.
                iTags.TryGetValue(aName, out tag);
                return tag;
            }
        }
    }

    /// <summary>
    /// Each accessor looks its tag up by name on every call, so a misspelt name returns null rather
    /// than failing at construction. Audio tags such as "genre" or "year" have no accessor and are
    /// reached only through the string indexer.
    /// </summary>
    public class AudioTags : TagGroup
    {
        internal AudioTags(IEnumerable<ITag> aTags) : base(aTags) {}

        public ITag Album { get { return this["album"]; } }
        public ITag AlbumArtist { get { return this["album.artist"]; } }
        public ITag AlbumArtworkFilename { get { return this["album.artworkfilename"]; } }
        public ITag AlbumDiscs { get { return this["album.discs"]; } }
        public ITag AlbumTitle { get { return this["album.title"]; } }
        public ITag Artist { get { return this["artist"]; } }
        public ITag Artwork { get { return this["artwork"]; } }
        public ITag Codec { get { return this["codec"]; } }
        public ITag Description { get { return this["description"]; } }
        public ITag Disc { get { return this["disc"]; } }
        public ITag Duration { get { return this["duration"]; } }
        public ITag Title { get { return this["title"]; } }
        public ITag Tracks { get { return this["tracks"]; } }
        public ITag Uri { get { return this["uri"]; } }
    }

    public class SystemTags : TagGroup
    {
        internal SystemTags(IEnumerable<ITag> aTags) : base(aTags) {}

        public ITag Realm { get { return this["realm"]; } }
        public ITag Root { get { return this["root"]; } }
        public ITag Folder { get { return this["folder"]; } }
        public ITag Path { get { return this["path"]; } }
    }

    public class GlobalTags : TagGroup
    {
        internal GlobalTags(IEnumerable<ITag> aTags) : base(aTags) {}

        public ITag Hash { get { return this["hash"]; } }
    }

    /// <summary>
    /// A playlist entry's uri, artist, title and duration are the audio tags of those names.
    /// </summary>
    public class PlaylistTags : TagGroup
    {
        /// <summary>
        /// The same AudioTags instance the manager exposes, so the forwarded properties return the
        /// very ITag objects that Audio returns.
        /// </summary>
        private readonly AudioTags iAudio;

        internal PlaylistTags(IEnumerable<ITag> aTags, AudioTags aAudio) : base(aTags)
        {
            iAudio = aAudio;
        }

        public ITag Playlist { get { return this["playlist"]; } }
        public ITag PlaylistType { get { return this["playlist.type"]; } }
        public ITag PlaylistTitle { get { return this["playlist.title"]; } }
        /// <summary>
        /// These four tags are not in this group's own dictionary, so this["uri"] on a PlaylistTags
        /// returns null even though Uri does not.
        /// </summary>
        public ITag Uri { get { return iAudio.Uri; } }
        public ITag Artist { get { return iAudio.Artist; } }
        public ITag Title { get { return iAudio.Title; } }
        public ITag Duration { get { return iAudio.Duration; } }
    }

    public class TagManager : ITagManager
    {
        private class Tag : ITag
        {
            private readonly uint iId;
            private readonly string iName;
            private readonly TagRealm iRealm;
            private readonly string iFlags;

            /// <summary>
            /// Flags: k key, s searchable, a articled.
            /// </summary>
            public Tag(uint aId, string aName, TagRealm aRealm, string aFlags)
            {
                iId = aId;
                iName = aName;
                iRealm = aRealm;
                iFlags = aFlags;
            }

            public uint Id { get { return iId; } }
            public string Name { get { return iName; } }
            public TagRealm Realm { get { return iRealm; } }
            /// <summary>
            /// Each flag is tested against the flags string on every call; for "sa", IsSearchable
            /// and IsArticled are true and IsKey is false.
            /// </summary>
            public bool IsKey { get { return iFlags.Contains('k'); } }
            public bool IsSearchable { get { return iFlags.Contains('s'); } }
            public bool IsArticled { get { return iFlags.Contains('a'); } }
        }

        /// <summary>
        /// Equals the highest id in kSystem.
        /// </summary>
        private const uint kMaxSystemTagId = 4;

        // Ids are stored in the database and used in URLs: never change or reuse one.
        private static readonly ITag[] kSystem =
        {
            new Tag(1, "realm", TagRealm.Internal, ""),
            new Tag(2, "root", TagRealm.Internal, ""),
            new Tag(3, "folder", TagRealm.Internal, ""),
            new Tag(4, "path", TagRealm.Internal, ""),
        };

        private static readonly ITag[] kGlobal =
        {
            new Tag(5, "hash", TagRealm.Internal, ""),
        };

        /// <summary>
        /// Ids 6 to 32 carry on from the global tag. Only "album" is a key; "album.title",
        /// "album.artist", "artist", "title" and "composer" are both searchable and articled.
        /// </summary>
        private static readonly ITag[] kAudio =
        {
            new Tag(6, "album", TagRealm.Server, "k"),
            new Tag(7, "album.title", TagRealm.Server, "sa"),
            new Tag(8, "album.artist", TagRealm.Server, "sa"),
            new Tag(9, "album.artworkfilename", TagRealm.Server, ""),
            new Tag(10, "album.discs", TagRealm.Server, ""),
            new Tag(11, "artist", TagRealm.Server, "sa"),
            new Tag(12, "artwork", TagRealm.Server, ""),
            new Tag(13, "codec", TagRealm.Server, ""),
            new Tag(14, "description", TagRealm.Server, "s"),
            new Tag(15, "disc", TagRealm.Server, ""),
            new Tag(16, "duration", TagRealm.Server, ""),
            new Tag(17, "title", TagRealm.Server, "sa"),
            new Tag(18, "tracks", TagRealm.Server, ""),
            new Tag(19, "uri", TagRealm.Server, ""),
            new Tag(20, "type", TagRealm.Server, ""),
            new Tag(21, "bitdepth", TagRealm.Server, ""),
            new Tag(22, "bitrate", TagRealm.Server, ""),
            new Tag(23, "bpm", TagRealm.Server, ""),
            new Tag(24, "channels", TagRealm.Server, ""),
            new Tag(25, "composer", TagRealm.Server, "sa"),
            new Tag(26, "conductor", TagRealm.Server, "s"),
            new Tag(27, "genre", TagRealm.Server, "s"),
            new Tag(28, "grouping", TagRealm.Server, "s"),
            new Tag(29, "samplerate", TagRealm.Server, ""),
            new Tag(30, "track", TagRealm.Server, ""),
            new Tag(31, "year", TagRealm.Server, ""),
            new Tag(32, "weight", TagRealm.Server, ""),
        };

        /// <summary>
        /// Ids 33 to 35 come after the audio tags, and these are the only tags in the Playlist
        /// realm.
        /// </summary>
        private static readonly ITag[] kPlaylist =
        {
            new Tag(33, "playlist", TagRealm.Playlist, "k"),
            new Tag(34, "playlist.type", TagRealm.Playlist, ""),
            new Tag(35, "playlist.title", TagRealm.Playlist, "s"),
        };

        /// <summary>
        /// Field initialisers run before the constructor body, so iAudio already exists when the
        /// constructor passes it to PlaylistTags.
        /// </summary>
        private readonly AudioTags iAudio = new AudioTags(kAudio);
        private readonly SystemTags iSystem = new SystemTags(kSystem);
        private readonly GlobalTags iGlobal = new GlobalTags(kGlobal);
        /// <summary>
        /// Set in the constructor because a field initialiser cannot refer to the instance field
        /// iAudio.
        /// </summary>
        private readonly PlaylistTags iPlaylist;
        private readonly Dictionary<uint, ITag> iById;
        private readonly Dictionary<string, ITag> iByName;

        public TagManager()
        {
            iPlaylist = new PlaylistTags(kPlaylist, iAudio);
            // A lazy sequence that both ToDictionary calls walk separately; only the order of the
            // groups is fixed here.
            var all = kSystem.Concat(kGlobal).Concat(kAudio).Concat(kPlaylist);
            // Throws on a duplicate id anywhere across the four arrays, so construction fails
            // rather than letting one tag hide another.
            iById = all.ToDictionary(t => t.Id);
            // Names must likewise be unique across all groups; for example, "title" exists only
            // once, in the audio group.
            iByName = all.ToDictionary(t => t.Name);
        }

        public AudioTags Audio { get { return iAudio; } }
        public SystemTags System { get { return iSystem; } }
        public GlobalTags Global { get { return iGlobal; } }
        public PlaylistTags Playlist { get { return iPlaylist; } }
        public uint MaxSystemTagId { get { return kMaxSystemTagId; } }

        public ITag this[uint aId]
        {
            get
            {
                ITag tag;
                // An id that was never assigned, including 0, leaves tag null, and that null is
                // the result.
                iById.TryGetValue(aId, out tag);
                return tag;
            }
        }

        public IBrowseNode DeserialiseBrowseNode(string aNode)
        {
            return BrowseMap.DeserialiseBrowseNode(this, aNode);
        }

        public IRequest DeserialiseRequest(string aRequest)
        {
            // Null when a quote is left open. A null aRequest throws inside Split, when it reads
            // the length of the text.
            var words = Split(aRequest);
            TagRealm realm;

            // The realm word is matched ignoring case, so "server" and "Server" both give
            // TagRealm.Server; empty or all-space text fails here through the zero count.
            if (words == null || words.Count == 0 || !Enum.TryParse(words[0], true, out realm))
            {
                return null;
            }

            var request = new Request(realm);
            // index always points at the next unread word.
            int index = 1;

            // Clause keywords are compared case-sensitively, unlike the realm. Clauses may appear
            // in any order and may repeat, and each adds to the request.
            while (index < words.Count && (words[index] == "where" || words[index] == "match" || words[index] == "search"))
            {
                string word = words[index];

                if (word == "search")
                {
                    // "search" as the last word has no text to search for, so the whole request is
                    // rejected.
                    if (index + 1 >= words.Count)
                    {
                        return null;
                    }

                    request.AddSearch(words[index + 1]);
                    index += 2;
                    continue;
                }

                // where and match take four words: the keyword, a tag name, "=" and a value, and
                // index + 3 < Count makes sure the value exists. For example, in "server where
                // artist = x list album sort year", index 1 reads artist and x and moves to 5. The
                // list clause then moves it to 7, and the sort clause moves it to 9, which equals
                // the word count, so the request is returned.
                ITag tag = index + 3 < words.Count && words[index + 2] == "=" ? FindTag(words[index + 1]) : null;

                // A missing "=", a missing value or an unknown tag name all reject the request.
                if (tag == null)
                {
                    return null;
                }

                if (word == "where")
                {
                    request.AddWhere(tag, words[index + 3]);
                }
                else
                {
                    request.AddMatch(tag, words[index + 3]);
                }

                index += 4;
            }

            // The list clause is optional, can appear only once, and must come after every where,
            // match and search clause. A trailing "list" with no name leaves index on it, so the
            // final check fails.
            if (index + 1 < words.Count && words[index] == "list")
            {
                ITag tag = FindTag(words[index + 1]);

                if (tag == null)
                {
                    return null;
                }

                request.SetList(tag);
                index += 2;
            }

            // Sort tags are added in the order they appear, after any list clause.
            while (index + 1 < words.Count && words[index] == "sort")
            {
                ITag tag = FindTag(words[index + 1]);

                if (tag == null)
                {
                    return null;
                }

                request.AddSort(tag);
                index += 2;
            }

            // Any word left over rejects the request, such as a where after list or an unknown
            // keyword.
            return index == words.Count ? request : null;
        }

        /// <summary>
        /// Searches every group at once, by the same names the group accessors use; an unknown name
        /// gives null.
        /// </summary>
        private ITag FindTag(string aName)
        {
            ITag tag;
            iByName.TryGetValue(aName, out tag);
            return tag;
        }

        /// <summary>
        /// Splits at white space; a double-quoted run, in which \" and \\ stand for " and \, is
        /// one word. Null when a quote is left open.
        /// </summary>
        private static List<string> Split(string aText)
        {
            var words = new List<string>();
            // Null means no word is in progress. A "" pair therefore still creates a builder and
            // yields an empty word.
            StringBuilder word = null;
            bool quoted = false;

            for (int i = 0; i < aText.Length; i++)
            {
                char c = aText[i];

                // Inside quotes, white space is kept as part of the word.
                if (quoted)
                {
                    if (c == '"')
                    {
                        // A closing quote does not end the word; for example, ab"c d"e gives the
                        // single word abc de.
                        quoted = false;
                    }
                    else
                    {
                        // Whatever character follows a backslash is taken literally, so \n gives
                        // n. A backslash that is the last character is kept as itself.
                        if (c == '\\' && i + 1 < aText.Length)
                        {
                            c = aText[++i];
                        }

                        word.Append(c);
                    }
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (word != null)
                    {
                        words.Add(word.ToString());
                        word = null;
                    }
                }
                else
                {
                    if (word == null)
                    {
                        word = new StringBuilder();
                    }

                    // An opening quote counts as the start of a word even when nothing is appended
                    // before the next space.
                    if (c == '"')
                    {
                        quoted = true;
                    }
                    else
                    {
                        word.Append(c);
                    }
                }
            }

            // Flushes a word that runs to the end of the text, since no trailing space will add
            // it.
            if (word != null)
            {
                words.Add(word.ToString());
            }

            // For example, search "abc with no closing quote gives null.
            return quoted ? null : words;
        }
    }
}
