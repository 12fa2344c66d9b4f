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
        /// Reads section [Launcher] of GameLauncher.ini in root. Keys the file leaves out, or a
        /// missing file, keep the built-in defaults.
        /// </summary>
        public static Config Load(string root)
        {
            Config c = new Config();
            L2Update.Ini ini = L2Update.Ini.Load(System.IO.Path.Combine(root, "GameLauncher.ini"));
            c.Title = ini.Get("Launcher", "Title", c.Title);
            c.UpdateUrl = ini.Get("Launcher", "UpdateUrl", c.UpdateUrl);
            c.Website = ini.Get("Launcher", "Website", c.Website);
            c.GameExe = ini.Get("Launcher", "GameExe", c.GameExe);
            c.CloseOnPlay = ini.GetBool("Launcher", "CloseOnPlay", c.CloseOnPlay);
            c.AllowOffline = ini.GetBool("Launcher", "AllowOffline", c.AllowOffline);
            return c;
        }
    }
}
