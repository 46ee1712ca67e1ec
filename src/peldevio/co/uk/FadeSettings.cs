namespace peldevio.co.uk
{
    /// <summary>
    /// Fade times of the settings page's main scroller.
    /// </summary>
    public static class FadeSettings
    {
        public const uint kFadeIn = 500;
        public const uint kFadeOut = 0;
    }
}
