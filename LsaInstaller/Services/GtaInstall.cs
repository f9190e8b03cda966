namespace LsaInstaller.Services
{
    // One copy of the game as the page shows it.
    internal sealed class GtaInstall
    {
        /// <summary>
        /// The property names stay lower-case to match the anonymous objects the other services
        /// hand to the page.
        /// </summary>
        public bool valid { get; set; }
        public string path { get; set; }
        public string edition { get; set; }
        public string platform { get; set; }
        public string displayName { get; set; }
        public string reason { get; set; }
    }
}
