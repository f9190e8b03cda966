namespace LsaInstaller
{
    // Which of the two builds this is, and when this release came out.
    internal static class Branding
    {
#if LINK
        public const bool IsLink = true;
#else
        public const bool IsLink = false;
#endif

        /// <summary>
        /// This release's time in Unix seconds (1 December 2026). LSA Pro coverage is checked
        /// against it.
        /// </summary>
        public const long ReleasedUnix = 1796083200;
    }
}
