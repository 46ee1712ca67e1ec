namespace peldevio.co.uk
{
    /// <summary>
    /// Fade times passed to the audio player.
    /// </summary>
    public static class FadeSettings
    {
        public const uint kFadeIn = 500;
        public const uint kFadeOut = 0;
    }
}
