// What the program and the root server exchange as JSON (stubs/server compiles this file too).
namespace ZenvaRex.src
{
    public class User
    {
        public string userName;
        // Base64 of the password
        public string userPass;
    }

    public class WebForm
    {
        public string userName;
        public string password;
        public string newPass;
        public string newPassConfirm;
        public int subLevel;
        public long durationBandwidthGB;
        public long durationDays;
        public long extendTimeTs;
        public long extendBandwidthGB;
        public long addtionalBandwidthGB;
    }

    // the body of every call to the root server
    public class ApiReq
    {
        /// <summary>
        /// toJson uses default settings, so unset members are sent too, as null, false or 0.
        /// </summary>
        public User user;
        public WebForm form;
        public RenvefenSubPlan plan;
        public PayloadRenvefen payload;
        public RenvefenUserSub sub;
        public string address;
        public bool forBench;
        public string protocol;
    }

    public class AioResult
    {
        // 0 on success; 212 unknown user, 213 wrong password
        public int errCode;

        public bool isSuccess()
        {
            return errCode == 0;
        }
    }

    public class BuyRes
    {
        public int code;
        public string desc;
        // the purchase page
        public string url;
    }

    public class RenvefenBuyData
    {
        public BuyRes buyRes;
    }

    public class PlatformCfg
    {
        public string rootUrl;
    }

    public class UpdateCfg
    {
        public int major;
        public int minor;
        public int patch;
        public string url;
        /// <summary>
        /// getVersion does not use this.
        /// </summary>
        public string updateVersion;

        public string getVersion()
        {
            // The result is parsed by new Version in InitContinue, which throws on a negative
            // part. For example, 3, 0 and 12 give "3.0.12".
            return $"{major}.{minor}.{patch}";
        }
    }

    public class RenvefenServerCfg
    {
        public string notice;
    }

    public class ServerStat
    {
        public long ping;
        // bytes per second
        public long speed;
    }

    public class ServerStatProtocol
    {
        // key: server groupId
        public Dictionary<string, ServerStat> servers = new Dictionary<string, ServerStat>();
    }

    public class ServerStats
    {
        // key: CommonPref.PING, SSNG or RENVEFEN
        public Dictionary<string, ServerStatProtocol> protocolStats = new Dictionary<string, ServerStatProtocol>();
    }

    public class ShadowSocksServer
    {
        public string address;
        public string city;
        public string groupId;
        /// <summary>
        /// Keyed by protocol string. DownloadTest sets only speed here.
        /// </summary>
        public Dictionary<string, ServerStat> benchStats = new Dictionary<string, ServerStat>();
    }

    public class ShadowSocksServers
    {
        /// <summary>
        /// A JSON body without "servers" leaves this empty list. An explicit null replaces it, and
        /// DownloadTest's Find would then throw.
        /// </summary>
        public List<ShadowSocksServer> servers = new List<ShadowSocksServer>();
    }

    public class RenvefenSubPlan
    {
        public string id;
        public string name;
        public int level;
        public int durationDays;
        public long durationBandwidth;
        public string durationBandwidthR;
        public double price;
    }

    public class RenvefenSubPlans
    {
        public List<RenvefenSubPlan> plans = new List<RenvefenSubPlan>();
    }

    public class RenvefenUserSub
    {
        public string id;
        public int level;
        public long endTs;
        // bytes for each bandwidthDurationMs
        public long durationBandwidth;
        public long bandwidthDurationMs;
        public long addtionalBandwidth;
        public long bandwidthCurrentRenvefen;
        public long bandwidthCurrentSsng;
        public long bandwidthLeft;
        public string bandwidthLeftR;
        public string bandwidthCurrentR;
        public string durationBandwidthR;
    }

    public class RenvefenUserSubs
    {
        public List<RenvefenUserSub> subs = new List<RenvefenUserSub>();
    }

    // an order: a new sub, or an upgrade of the sub subId
    public class PayloadRenvefen
    {
        public string id;
        public string subId;
        public string desc;
        public long createDate;
        public double price;
        public bool paid;
        public int levelNew;
        public long durationBandwidth;
        public long bandwidthDurationMs;
        public long extendToTimeTs;
        public long timeToExtendMs;
        public long bandwidthToExtend;
        public long addtionalBandwidth;
    }

    public class PayloadAiongs
    {
        public List<PayloadRenvefen> payloads = new List<PayloadRenvefen>();
    }

    public class RenvefenConnCfgServerTuple
    {
        public string address;
        public int port;
        public int serverIndex;
        public int quicPort;
    }

    public class SsConnCfg
    {
        public int port;
        public string pwd;
        public string encrep;
    }

    public class RenvefenConnCfg
    {
        /// <summary>
        /// 0 means usable. DownloadTest skips a config with any other code.
        /// </summary>
        public int code;
        public string desc;
        public string sec;
        public long connTs;
        public bool udpValid;
        // the address that a speed test downloads from
        public string downloadTestHostname;
        public List<RenvefenConnCfgServerTuple> serverTuples = new List<RenvefenConnCfgServerTuple>();
        public SsConnCfg ssConnCfg;
    }

    // handed to the client program as JSON, hence its snake_case names
    public class RenvefenConnCfgServerTupleClient
    {
        public string server_host;
        /// <summary>
        /// ushort holds 0 to 65535, while the tuple these come from keeps int.
        /// </summary>
        public ushort server_port;
        public ushort server_index;
        public ushort quic_port;
    }

    public class ConnExtraToQuicServer
    {
        public long conn_ts;
        public string root_server;
        public string node_addr;
        public List<RenvefenConnCfgServerTupleClient> server_tuples = new List<RenvefenConnCfgServerTupleClient>();
        public bool is_for_speed_test;
        public string speed_test_dst_host;
    }
}
