/*
 * Holds the settings for JDataList, whose constructor writes each one into a data- attribute of
 * the list's div; this constructor sets the defaults. While ItemWidth stays 0, JDataList leaves
 * ItemsPerIndex unchanged.
 */
namespace CyreTro.Org
{
    public class JDataListOptions
    {
        public JDataListOptions()
        {
            LookAhead = 4;
            ScrollThrottle = 500;
            RenderTimer = 100;
            ItemHeight = 0;
            ItemWidth = 0;
            Height = "100%";
            ItemCount = 0;
            ListItemCssClass = string.Empty;
        }

        public int LookAhead { get; set; }

        public int ScrollThrottle { get; set; }

        public int RenderTimer { get; set; }

        public int ItemHeight { get; set; }

        public int ItemWidth { get; set; }

        public string Height { get; set; }

        public int ItemCount { get; set; }

        public string ListItemCssClass { get; set; }
    }
}
