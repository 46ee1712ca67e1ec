/*
 * Orders data by a list of tags. Selector maps each datum to a SortKey holding one string per tag.
 * SortKey compares those strings in tag order and stops at the first difference. Value strips any
 * leading article before the key is built, so the comparison never sees it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Builds a composite sort key from the given tags: numbers compare as numbers, text through
    /// the sort culture ignoring case, a missing value sorts last, and with ignore-articles a
    /// leading article of an articled tag is skipped.
    /// </summary>
    public class DatumAdvancedSortHandler
    {
        /// <summary>
        /// Each article is matched case-insensitively together with its trailing space, so Theatre
        /// is never stripped, while The Who becomes Who.
        /// </summary>
        private static readonly string[] kArticles = { "the ", "a ", "an " };

        private readonly CompareInfo iCompareInfo;
        private readonly List<ITag> iSortTags;
        private readonly bool iIgnoreArticles;

        public DatumAdvancedSortHandler(CompareInfo aCompareInfo, IEnumerable<ITag> aSortTags, bool aIgnoreArticles)
        {
            iCompareInfo = aCompareInfo;
            iSortTags = aSortTags.ToList();
            iIgnoreArticles = aIgnoreArticles;
        }

        public Func<IDatum, SortKey> Selector
        {
            get
            {
                return (datum) => new SortKey(iCompareInfo, iSortTags.Select(t => Value(datum, t)).ToArray());
            }
        }

        private string Value(IDatum aDatum, ITag aTag)
        {
            IMetadatum metadatum = aDatum.First(aTag);

            if (metadatum == null || metadatum.Value == null)
            {
                return null;
            }

            string value = metadatum.Value;

            if (iIgnoreArticles && aTag.IsArticled)
            {
                foreach (string article in kArticles)
                {
                    // The length check keeps a value that is only the article: "the " stays whole
                    // rather than becoming empty.
                    if (value.Length > article.Length && value.StartsWith(article, StringComparison.OrdinalIgnoreCase))
                    {
                        return value.Substring(article.Length);
                    }
                }
            }

            return value;
        }

        public class SortKey : IComparable<SortKey>
        {
            private readonly CompareInfo iCompareInfo;
            private readonly string[] iValues;

            public SortKey(CompareInfo aCompareInfo, string[] aValues)
            {
                iCompareInfo = aCompareInfo;
                iValues = aValues;
            }

            public int CompareTo(SortKey aOther)
            {
                // Both keys must come from the same handler, so that their arrays have the same
                // length.
                for (int i = 0; i < iValues.Length; i++)
                {
                    int result = Compare(iValues[i], aOther.iValues[i]);

                    if (result != 0)
                    {
                        return result;
                    }
                }

                return 0;
            }

            private int Compare(string aA, string aB)
            {
                if (aA == null || aB == null)
                {
                    // Worked: null against a value gives 1 - 0 = 1, so null sorts after. A value
                    // against null gives -1, and two nulls give 0 so the next tag decides.
                    return (aA == null ? 1 : 0) - (aB == null ? 1 : 0);
                }

                long a, b;

                // Numbers compare as numbers only when both sides parse as whole numbers. So 9
                // against 10 gives 9 < 10, while 9 against 10a falls back to text comparison.
                if (long.TryParse(aA, out a) && long.TryParse(aB, out b))
                {
                    return a.CompareTo(b);
                }

                return iCompareInfo.Compare(aA, aB, CompareOptions.IgnoreCase);
            }
        }
    }
}
