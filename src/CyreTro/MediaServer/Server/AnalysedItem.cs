/*
 * Adds a name, fixed at construction, to the metadata holder so that analysed items can be told
 * apart.
 */
namespace CyreTro.MediaServer.Server
{
    public class AnalysedItem : AnalysedDatum
    {
        private string iName;

        protected AnalysedItem(string aName)
        {
            iName = aName;
        }

        public string Name
        {
            get
            {
                return iName;
            }
        }
    }
}
