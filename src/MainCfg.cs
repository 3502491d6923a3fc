using YamlDotNet.Serialization;

namespace ZenvaRex.src
{
    // read from cfg.yaml (or cfg.debug.yaml) by MainWindow.ReadCfg
    public class MainCfg
    {
        public static MainCfg Main;

        public string profileName;
        public Dictionary<string, CfgProfile> profiles = new Dictionary<string, CfgProfile>();

        /// <summary>
        /// Not read from the file. It must be set before HttpService.Init, which takes rootUrl from
        /// it.
        /// </summary>
        [YamlIgnore]
        public CfgProfile profile;
    }

    public class CfgProfile
    {
        public string mainUrl;
        public string mainUrlScheme;
        public string faqUrl;
        public string faqUrlScheme;
        public bool enableContextMenuAio;
        public bool enableDevToolsAio;
        public bool useLocalServer;
        public string clientLogLevel;
        public bool showClientConsole;
        // base address of the root server, e.g. http://127.0.0.1:8080
        public string rootUrl;
    }
}
