namespace CyreTro.Org
{
    /// <summary>
    /// Page change animation of JPageNavigator, sent to the page by lower-cased name.
    /// </summary>
    public enum JPageNavigatorAnimation
    {
        None,
        Slide,
        Fade
    }
}
