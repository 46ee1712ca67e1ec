using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Client
{
    public interface IBrowser
    {
        void Open();
        void Home();
        void Up();
        void Down(int aEntry);
        string PageType { get; }
        string Path { get; }
        IList<string> Location { get; }
    }

    public interface ISearcher
    {
        /// <summary>
        /// The name of the audio tag searched, or null to search all text.
        /// </summary>
        string Tag { get; set; }
        string Search { get; set; }
        string PageType { get; }
    }

    /// <summary>
    /// One entry of a page: a home entry's name, or a datum from a query.
    /// </summary>
    public class ViewableDatum
    {
        private readonly string iName;
        private readonly IDatum iDatum;

        public ViewableDatum(string aName)
        {
            iName = aName;
        }

        public ViewableDatum(IDatum aDatum)
        {
            iDatum = aDatum;
        }

        /// <summary>
        /// The first value of the tag, or null.
        /// </summary>
        public string Find(ITag aTag)
        {
            IMetadatum metadatum = iDatum == null ? null : iDatum.First(aTag);
            return metadatum == null ? null : metadatum.Value;
        }

        public override string ToString()
        {
            return iDatum == null ? iName : string.Join(" ", iDatum.Metadata.Select(m => m.Value));
        }
    }

    /// <summary>
    /// The results of one query, read when the page is made.
    /// </summary>
    public class Page
    {
        private readonly List<ViewableDatum> iValue;

        public Page(IQueryHandler aQueryHandler, IRequest aRequest)
        {
            iValue = aQueryHandler.Query(aRequest).Select(d => new ViewableDatum(d)).ToList();
        }

        public List<ViewableDatum> Value { get { return iValue; } }
    }
}
