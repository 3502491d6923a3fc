namespace ZenvaRex.src
{
    public enum Protocol
    {
        SSNG,
        RENVEFEN,
        ALL
    }

    // the settings that CouchDB keeps on disk
    public class CommonPref
    {
        public const string SSNG = "ssng";
        public const string RENVEFEN = "renvefen";
        public const string PING = "ping";
        public const string HTTP = "http";
        // client program names without .exe
        public const string CLIENT_RENVEFEN = "renvefenclient";
        public const string CLIENT_SSNG = "ssngclient";
        public const string CLIENT_UPX = "upxproxy";

        public User user;
        /// <summary>
        /// Holds one of the string constants below, not the Protocol enum; DownloadTest compares it
        /// with SSNG to pick a test port.
        /// </summary>
        public string protocol = RENVEFEN;
        public int socksPort = 10808;
        public int socksPortSs = 10809;
        /// <summary>
        /// Speed tests use these, not socksPort or socksPortSs: DownloadTest takes socksPortTestSs
        /// for SSNG and socksPortTest for every other protocol.
        /// </summary>
        public int socksPortTest = 10818;
        public int socksPortTestSs = 10819;
        public bool enableHttp;
        public int httpPort = 10890;
        public bool enableUdp;
        /// <summary>
        /// How long MeasureSpeed downloads for each server.
        /// </summary>
        public int downloadTestSeconds = 5;
        public string homePageUrl = "https://example.com";
        public int serverListSize = 20;
        public bool showClientConsole;
        public bool stopBenchWhenConnect = true;
        public bool hideStreamUnlockColumn;
        /// <summary>
        /// An update whose getVersion() equals this, as "major.minor.patch", is not offered by
        /// InitContinue.
        /// </summary>
        public string ignoreVersion;
        public string lastConnProtocol;
        // key: protocol + "-" + forBench
        public Dictionary<string, ProcessData> processDatas = new Dictionary<string, ProcessData>();
    }

    // a client process that ConnectServer started
    public class ProcessData
    {
        public int pid;
        public string protocol;
        public bool forBench;
        public string exeName;
        public int socksPort;
        public string serverName;
        public int[] ports;

        public ProcessData(int pid, string protocol, bool forBench, string exeName, int socksPort, string serverName, int[] ports)
        {
            this.pid = pid;
            this.protocol = protocol;
            this.forBench = forBench;
            this.exeName = exeName;
            this.socksPort = socksPort;
            this.serverName = serverName;
            this.ports = ports;
        }
    }
}
