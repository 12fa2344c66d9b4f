namespace GameLauncher
{
    /// <summary>
    /// Launcher settings: window title, update and website URLs, game exe path and play behaviour.
    /// </summary>
    public class Config
    {
        public string Title = "Lineage II - GaldaRel";
        public string UpdateUrl = "https://game-server.example/launcher/";
        public string Website = "http://game-server.example/";
        public string GameExe = "System\\L2.exe";
        public bool CloseOnPlay = true;
        public bool AllowOffline = true;

        /// <summary>
        /// Always returns the built-in defaults. The root argument is not read.
        /// </summary>
        public static Config Load(string root)
        {
            return new Config();
        }
    }
}
