/*
 * Parses a text browse map into filters, ordered browse steps and closing sorts, and turns a
 * position in that map into a database request. BrowseMap.Parse builds the map from tokens.
 * BrowseNode pairs a map with a location, which holds one value per step taken, and moves up or
 * down by building a new list. BrowseChild gives a map a name in the tree and makes nodes for it.
 * WatchableBrowseTree parses the text before adding a child, and runs each change to its ordered
 * list on the watchable thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public interface IPrecacheHandler
    {
        void Precache(IRequest aRequest);
    }

    /// <summary>
    /// One level of the tree: the tag whose values are listed at this level, and the sorts applied
    /// to that list. The sort list is kept as passed in, not copied.
    /// </summary>
    public class BrowseStep : IBrowseStep
    {
        private readonly ITag iTag;
        private readonly List<ITag> iSortTags;

        public BrowseStep(ITag aTag, List<ITag> aSortTags)
        {
            iTag = aTag;
            iSortTags = aSortTags;
        }

        public ITag Tag { get { return iTag; } }
        public IEnumerable<ITag> SortTags { get { return iSortTags; } }
    }

    /// <summary>
    /// Grammar: source ("where" tag "=" value)* ("by" tag ("sort" tag)*)* "then" ("sort" tag)*.
    /// The source "audio" is the realm scanned tracks are stored under. After a key tag such as
    /// "album", a sort tag "title" means "album.title", the only tags a key list carries.
    /// </summary>
    public class BrowseMap : IBrowseMap
    {
        /// <summary>
        /// Parse requires this as the first token, and Serialise writes it first.
        /// </summary>
        private const string kSource = "audio";

        /// <summary>
        /// Filters from the where clauses, added to every request made from this map.
        /// </summary>
        private readonly List<IMetadatum> iWheres;
        private readonly List<BrowseStep> iSteps;
        /// <summary>
        /// Sorts used at the leaf, when the location holds a value for every step.
        /// </summary>
        private readonly List<ITag> iSortTags;

        private BrowseMap(List<IMetadatum> aWheres, List<BrowseStep> aSteps, List<ITag> aSortTags)
        {
            iWheres = aWheres;
            iSteps = aSteps;
            iSortTags = aSortTags;
        }

        public IEnumerable<IBrowseStep> BrowseSteps { get { return iSteps; } }

        /// <summary>
        /// Number of by-steps; a location of this length is a leaf.
        /// </summary>
        public int Depth { get { return iSteps.Count; } }

        /// <summary>
        /// The request for a node at the given location: the map's filters and one Where per
        /// value, then the next step's list, or at the leaf the closing sorts.
        /// </summary>
        public IRequest CreateRequest(IList<string> aLocation)
        {
            var request = new Request(TagRealm.Server);

            foreach (var where in iWheres)
            {
                request.AddWhere(where.Tag, where.Value);
            }

            // Location values pair with steps by position, so the caller must pass no more values
            // than Depth, or iSteps[i] throws. Example: with steps artist then album, location
            // ["X"] adds Where artist=X and lists album with album's sorts. Location ["X","Y"]
            // adds both wheres and uses the closing sorts.
            for (int i = 0; i < aLocation.Count; i++)
            {
                request.AddWhere(iSteps[i].Tag, aLocation[i]);
            }

            IEnumerable<ITag> sorts = iSortTags;

            // Below the leaf, the request lists the next step's tag, and that step's sorts replace
            // the closing ones.
            if (aLocation.Count < iSteps.Count)
            {
                request.SetList(iSteps[aLocation.Count].Tag);
                sorts = iSteps[aLocation.Count].SortTags;
            }

            foreach (var tag in sorts)
            {
                request.AddSort(tag);
            }

            return request;
        }

        public string Serialise()
        {
            // Writes tokens in grammar order joined by single spaces, for example: audio where
            // genre = Jazz by artist then sort title.
            var parts = new List<string>();
            parts.Add(kSource);

            foreach (var where in iWheres)
            {
                parts.Add("where " + where.Tag.Name + " = " + Quote(where.Value));
            }

            foreach (var step in iSteps)
            {
                parts.Add("by " + step.Tag.Name);
                parts.AddRange(step.SortTags.Select(t => "sort " + t.Name));
            }

            parts.Add("then");
            parts.AddRange(iSortTags.Select(t => "sort " + t.Name));

            return string.Join(" ", parts);
        }

        private static string Quote(string aValue)
        {
            // Empty values, and values holding whitespace or an apostrophe, get double quotes
            // around them; any other value is written bare. So Jazz stays Jazz, while Miles Davis
            // becomes "Miles Davis".
            if (aValue.Length == 0 || aValue.Any(c => char.IsWhiteSpace(c) || c == '\''))
            {
                return "\"" + aValue + "\"";
            }

            return aValue;
        }

        /// <summary>
        /// Returns null when the text does not follow the grammar or names an unknown tag.
        /// </summary>
        public static BrowseMap Parse(ITagManager aTagManager, string aMap)
        {
            // Only token values are kept. The index is shared by the three helpers below, so each
            // call consumes tokens in order.
            var tokens = Tokeniser.Tokenise(aMap).Select(t => t.Value).ToList();
            int index = 0;

            // next consumes and returns one token, or null at the end. accept consumes a token
            // only when it equals the word exactly and case-sensitively.
            Func<string> next = () => index < tokens.Count ? tokens[index++] : null;
            Func<string, bool> accept = (word) =>
            {
                if (index < tokens.Count && tokens[index] == word)
                {
                    index++;
                    return true;
                }
                return false;
            };
            // After a key step, the tag qualified by the key's name is tried first: "by album sort
            // title" looks up album.title. If that gives null, or after "then" where the key is
            // null, the plain name is looked up. Null means the input ended or the tag is unknown.
            Func<ITag, ITag> sortTag = (key) =>
            {
                string name = next();
                ITag tag = null;

                if (name != null && key != null && key.IsKey)
                {
                    tag = aTagManager.Audio[key.Name + "." + name];
                }

                return tag ?? (name == null ? null : aTagManager.Audio[name]);
            };

            // The source word must come first, or the whole text is rejected.
            if (!accept(kSource))
            {
                return null;
            }

            var wheres = new List<IMetadatum>();

            while (accept("where"))
            {
                string name = next();
                ITag tag = name == null ? null : aTagManager.Audio[name];

                // A where clause needs a known tag, an "=" and a value; if any piece is missing,
                // the whole map is rejected.
                if (tag == null || !accept("="))
                {
                    return null;
                }

                string value = next();

                if (value == null)
                {
                    return null;
                }

                wheres.Add(new Metadatum(tag, value));
            }

            var steps = new List<BrowseStep>();

            // Zero steps is allowed. That gives a map of depth zero, whose root is already a leaf.
            while (accept("by"))
            {
                string name = next();
                ITag tag = name == null ? null : aTagManager.Audio[name];

                if (tag == null)
                {
                    return null;
                }

                var sorts = new List<ITag>();

                while (accept("sort"))
                {
                    ITag sort = sortTag(tag);

                    if (sort == null)
                    {
                        return null;
                    }

                    sorts.Add(sort);
                }

                steps.Add(new BrowseStep(tag, sorts));
            }

            // "then" is required even when no closing sorts follow it.
            if (!accept("then"))
            {
                return null;
            }

            var then = new List<ITag>();

            while (accept("sort"))
            {
                ITag sort = sortTag(null);

                if (sort == null)
                {
                    return null;
                }

                then.Add(sort);
            }

            // Leftover tokens, such as a second "then", mean the text goes beyond the grammar, so
            // the map is rejected.
            if (index != tokens.Count)
            {
                return null;
            }

            return new BrowseMap(wheres, steps, then);
        }

        /// <summary>
        /// Reads what BrowseNode.Serialise writes; null when invalid. This is the body of
        /// ITagManager.DeserialiseBrowseNode.
        /// </summary>
        public static IBrowseNode DeserialiseBrowseNode(ITagManager aTagManager, string aNode)
        {
            // The first segment is the escaped map text and the rest are escaped location values.
            // Split always gives at least one part. Because unescaping happens after splitting, a
            // slash escaped as %2F inside a value stays within that value.
            string[] parts = aNode.Split('/');
            BrowseMap map = Parse(aTagManager, Uri.UnescapeDataString(parts[0]));

            // A location deeper than the map is rejected; a shorter one is a valid node above the
            // leaf.
            if (map == null || parts.Length - 1 > map.Depth)
            {
                return null;
            }

            return new BrowseNode(map, parts.Skip(1).Select(p => Uri.UnescapeDataString(p)).ToList());
        }
    }

    /// <summary>
    /// Serialised as the escaped map text followed by "/" and each escaped value, so the text
    /// holds no "#" and is safe in a URL.
    /// </summary>
    public class BrowseNode : IBrowseNode
    {
        private readonly BrowseMap iMap;
        /// <summary>
        /// The value chosen at each step taken so far, in step order.
        /// </summary>
        private readonly List<string> iLocation;

        public BrowseNode(BrowseMap aMap, List<string> aLocation)
        {
            iMap = aMap;
            iLocation = aLocation;
        }

        public IEnumerable<string> Location { get { return iLocation; } }

        public IRequest CreateRequest()
        {
            return iMap.CreateRequest(iLocation);
        }

        public ITag ListTag()
        {
            // Null at a leaf, which is how callers tell that there is nothing further down.
            return iLocation.Count < iMap.Depth ? iMap.BrowseSteps.ElementAt(iLocation.Count).Tag : null;
        }

        public IBrowseNode Up()
        {
            if (iLocation.Count == 0)
            {
                return null;
            }

            // Returns a new node that is one value shorter; this node is unchanged. Going up from
            // the root gives null.
            return new BrowseNode(iMap, iLocation.Take(iLocation.Count - 1).ToList());
        }

        public IBrowseNode Down(string aValue)
        {
            // Appends without checking depth, so a caller must first check that ListTag is not
            // null.
            return new BrowseNode(iMap, iLocation.Concat(new string[] { aValue }).ToList());
        }

        public string Serialise()
        {
            var parts = new List<string>();
            // Each piece is escaped on its own before joining, so a slash inside the map text or a
            // value becomes %2F, and only the joining slashes separate parts.
            parts.Add(Uri.EscapeDataString(iMap.Serialise()));
            parts.AddRange(iLocation.Select(v => Uri.EscapeDataString(v)));
            return string.Join("/", parts);
        }
    }

    /// <summary>
    /// A named map in the browse tree. A session enters it by matching this name.
    /// </summary>
    public class BrowseChild : IBrowseChild
    {
        private readonly string iName;
        private readonly BrowseMap iMap;

        public BrowseChild(string aName, BrowseMap aMap)
        {
            iName = aName;
            iMap = aMap;
        }

        public string Name { get { return iName; } }
        public IBrowseMap Map { get { return iMap; } }

        public IBrowseNode CreateBrowseNode(IEnumerable<string> aLocation)
        {
            return new BrowseNode(iMap, aLocation.ToList());
        }
    }

    /// <summary>
    /// The browse tree as an ordered watchable list. Every change runs on the watchable thread.
    /// </summary>
    public class WatchableBrowseTree : IBrowseTree
    {
        private readonly IWatchableThread iWatchableThread;
        private readonly ITagManager iTagManager;
        private readonly WatchableOrdered<IBrowseChild> iBrowseTree;

        public WatchableBrowseTree(IWatchableThread aWatchableThread, ITagManager aTagManager)
        {
            iWatchableThread = aWatchableThread;
            iTagManager = aTagManager;
            iBrowseTree = new WatchableOrdered<IBrowseChild>(aWatchableThread);
        }

        public IWatchableOrdered<IBrowseChild> BrowseTree { get { return iBrowseTree; } }

        public bool AddBrowseChild(string aName, string aMap)
        {
            BrowseMap map = BrowseMap.Parse(iTagManager, aMap);

            if (map == null)
            {
                return false;
            }

            // The index is the current count, so the child goes at the end. Counting and adding
            // both run together on the watchable thread; parsing has already run on the caller's
            // thread.
            iWatchableThread.Execute(() => iBrowseTree.Add(new BrowseChild(aName, map), (uint)iBrowseTree.Values.Count()));
            return true;
        }

        public bool MoveBrowseChild(uint aFrom, uint aTo)
        {
            bool moved = false;

            // The result is read after Execute returns, which relies on Execute running the action
            // before it returns. Indices are checked against the list as it stands on the
            // watchable thread.
            iWatchableThread.Execute(() =>
            {
                var children = iBrowseTree.Values.ToList();

                if (aFrom < children.Count && aTo < children.Count)
                {
                    // Move takes the child itself and a target position in a list of the same
                    // length.
                    iBrowseTree.Move(children[(int)aFrom], aTo);
                    moved = true;
                }
            });

            return moved;
        }

        public bool RemoveBrowseChild(uint aIndex)
        {
            bool removed = false;

            iWatchableThread.Execute(() =>
            {
                var children = iBrowseTree.Values.ToList();

                if (aIndex < children.Count)
                {
                    iBrowseTree.Remove(children[(int)aIndex]);
                    removed = true;
                }
            });

            return removed;
        }

        public void ClearBrowseTree()
        {
            iWatchableThread.Execute(() => iBrowseTree.Clear());
        }
    }
}
