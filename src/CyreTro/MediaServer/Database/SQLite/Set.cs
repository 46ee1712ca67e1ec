/*
 * Builds a nested SQL query one step at a time. Each of Where, Search, Match and EvaluateKey
 * returns a new Set whose command selects KeyItem from Metadatum or Fts. Through GetWhere, that
 * command is limited to the items the previous Set's command selects. The parameter list is copied
 * and, except for EvaluateKey, extended by the new value. Parameters are named p0, p1 and so on by
 * position, so the n in each @p<n> matches the index that AddParametersTo binds.
 */
using System.Collections.Generic;
using System.Data.SQLite;

using CyreTro.MediaServer.Server;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Database.SQLite
{
    internal class Set : ISet
    {
        private readonly string iCommand;
        private readonly List<string> iParameters;

        public Set()
        {
            iParameters = new List<string>();
        }

        private Set(string aCommand, IEnumerable<string> aParameters)
        {
            iCommand = aCommand;
            iParameters = new List<string>(aParameters);
        }

        private Set(string aCommand, IEnumerable<string> aParameters, string aParameter)
            : this(aCommand, aParameters)
        {
            iParameters.Add(aParameter);
        }

        public string GetWhere()
        {
            // Ends with AND or a bare WHERE so that callers can append their own condition
            // directly; a Set with no command applies no item limit.
            return iCommand != null ? string.Format("WHERE KeyItem IN ({0}) AND", iCommand) : "WHERE";
        }

        /// <summary>
        /// With no command, both tables are emptied entirely.
        /// </summary>
        public string GetDelete()
        {
            // The items are taken into a table first, because the set's query may read either table.
            return iCommand != null ? string.Format("CREATE TEMP TABLE Removed AS {0}; DELETE FROM Fts WHERE KeyItem IN (SELECT KeyItem FROM Removed); DELETE FROM Metadatum WHERE KeyItem IN (SELECT KeyItem FROM Removed); DROP TABLE Removed;", iCommand) : "DELETE FROM Fts; DELETE FROM Metadatum;";
        }

        public void AddParametersTo(SQLiteCommand aCommand)
        {
            int i = 0;

            foreach (string s in iParameters)
            {
                aCommand.Parameters.Add(new SQLiteParameter("p" + i++, s));
            }
        }

        public ISet Where(ITag aTag, string aValue)
        {
            // WHERE KeyTag=<id> AND Value=@p<n>

            string w = GetWhere();

            // Example: starting from an empty Set, a tag with id 3 and the value x give SELECT
            // KeyItem FROM Metadatum WHERE KeyTag=3 AND Value=@p0 with parameters [x]. A further
            // Where nests that command inside KeyItem IN (...) and uses @p1.
            string c = string.Format("SELECT KeyItem FROM Metadatum {0} KeyTag={1} AND Value=@p{2}", w, aTag.Id,
                iParameters.Count);

            return new Set(c, iParameters, aValue);
        }

        public ISet Search(string aValue)
        {
            string w = GetWhere();

            // WHERE Value MATCH @p<n>

            string c = string.Format("SELECT DISTINCT KeyItem FROM Fts {0} Value MATCH @p{1}", w, iParameters.Count);

            return new Set(c, iParameters, aValue);
        }

        public ISet Match(ITag aTag, string aValue)
        {
            string w = GetWhere();

            // WHERE KeyTag = 1 AND Value MATCH @p<n>

            string c = string.Format("SELECT DISTINCT KeyItem FROM Fts {0} KeyTag = {1} AND Value MATCH @p{2}", w,
                aTag.Id, iParameters.Count);

            return new Set(c, iParameters, aValue);
        }

        public ISet EvaluateKey(ITag aTag)
        {
            string w = GetWhere();

            // ISet.Where(tag, unknown)
            // WHERE KeyTag = <id> GROUP BY Value

            string c = string.Format("SELECT KeyItem FROM Metadatum {0} KeyTag = {1} GROUP BY Value", w, aTag.Id);

            // No value is added, so the parameters stay as they were; GROUP BY Value returns one
            // KeyItem row for each distinct value of the tag.
            return new Set(c, iParameters);
        }
    }
}
