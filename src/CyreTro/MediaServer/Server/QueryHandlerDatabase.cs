using System.Collections.Generic;
using System.Linq;

using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    public partial class QueryHandler
    {
        /// <summary>
        /// Every datum leaves the database through the filter, so the various-artists marker is
        /// shown as the user's text.
        /// </summary>
        private IEnumerable<IDatum> Evaluate(ISet aSet, ITag aTag)
        {
            return iDatabase.Evaluate(aSet, aTag).Select(d => iDatabaseFilter.PresentDatum(d)).ToList();
        }

        private IEnumerable<IDatum> Enumerate(ISet aSet)
        {
            return iDatabase.Enumerate(aSet).Select(d => iDatabaseFilter.PresentDatum(d)).ToList();
        }
    }
}
