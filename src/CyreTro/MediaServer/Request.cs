using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer
{
    public enum FilterType
    {
        Where,
        Match,
        Search
    }

    /// <summary>
    /// One filter of a request. Search has no tag.
    /// </summary>
    public interface IFilter
    {
        FilterType Type { get; }
        ITag Tag { get; }
        string Value { get; }
    }

    /// <summary>
    /// A query: filters applied in order within a realm, then either the distinct values of the
    /// list tag or whole items, sorted by the sort tags.
    /// </summary>
    public interface IRequest
    {
        TagRealm Realm { get; }
        IEnumerable<IFilter> Filters { get; }
        /// <summary>
        /// Null lists whole items.
        /// </summary>
        ITag ListTag { get; }
        IEnumerable<ITag> SortTags { get; }
        /// <summary>
        /// The text form read by ITagManager.DeserialiseRequest; equal requests give equal text:
        /// realm (where tag = "value" | match tag = "value" | search "text")* [list tag] (sort tag)*
        /// </summary>
        string Serialise();
    }

    public class Request : IRequest
    {
        private class Filter : IFilter
        {
            private readonly FilterType iType;
            private readonly ITag iTag;
            private readonly string iValue;

            public Filter(FilterType aType, ITag aTag, string aValue)
            {
                iType = aType;
                iTag = aTag;
                iValue = aValue;
            }

            public FilterType Type { get { return iType; } }
            public ITag Tag { get { return iTag; } }
            public string Value { get { return iValue; } }
        }

        private readonly TagRealm iRealm;
        private readonly List<IFilter> iFilters = new List<IFilter>();
        private readonly List<ITag> iSortTags = new List<ITag>();
        private ITag iListTag;

        public Request(TagRealm aRealm)
        {
            iRealm = aRealm;
        }

        public TagRealm Realm { get { return iRealm; } }
        public IEnumerable<IFilter> Filters { get { return iFilters; } }
        public ITag ListTag { get { return iListTag; } }
        public IEnumerable<ITag> SortTags { get { return iSortTags; } }

        public void AddWhere(ITag aTag, string aValue)
        {
            iFilters.Add(new Filter(FilterType.Where, aTag, aValue));
        }

        public void AddMatch(ITag aTag, string aValue)
        {
            iFilters.Add(new Filter(FilterType.Match, aTag, aValue));
        }

        public void AddSearch(string aValue)
        {
            iFilters.Add(new Filter(FilterType.Search, null, aValue));
        }

        public void SetList(ITag aTag)
        {
            iListTag = aTag;
        }

        public void AddSort(ITag aTag)
        {
            iSortTags.Add(aTag);
        }

        public string Serialise()
        {
            var parts = new List<string>();
            parts.Add(iRealm.ToString().ToLowerInvariant());

            foreach (var filter in iFilters)
            {
                if (filter.Type == FilterType.Search)
                {
                    parts.Add("search " + Quote(filter.Value));
                }
                else
                {
                    parts.Add(filter.Type.ToString().ToLowerInvariant() + " " + filter.Tag.Name + " = " + Quote(filter.Value));
                }
            }

            if (iListTag != null)
            {
                parts.Add("list " + iListTag.Name);
            }

            parts.AddRange(iSortTags.Select(t => "sort " + t.Name));

            return string.Join(" ", parts);
        }

        private static string Quote(string aValue)
        {
            return "\"" + aValue.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
