using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace ZenvaRex.src
{
    // The client of the root server: JSON over HTTP. A call that fails on the network logs and gives null.
    public static class HttpService
    {
        // the root server's base address
        public static string rootUrl;
        /// <summary>
        /// speedTesting is true while DownloadTest runs. enableSpeedTesting is the stop flag,
        /// checked between servers and on every read. Only StopDownloadTest changes it here, so a
        /// caller must set it true before DownloadTest, or the loop stops at the first server.
        /// </summary>
        public static bool speedTesting;
        public static bool enableSpeedTesting;

        /// <summary>
        /// Shared by every Post and has no proxy. Speed tests build their own client through the
        /// SOCKS port.
        /// </summary>
        static readonly HttpClient client = new HttpClient();
        // the list that DownloadTest takes the servers from
        static ShadowSocksServers lastServers;

        /// <summary>
        /// rootUrl must be set before any Post, because Post appends the path to it. It comes from
        /// MainCfg.Main.profile, so the config must be read first.
        /// </summary>
        public static Task Init()
        {
            rootUrl = MainCfg.Main.profile.rootUrl;
            MainWindow.main.WebLoadPortal();
            return Task.CompletedTask;
        }

        public static async Task InitContinue()
        {
            // A copy that arrives is cached in CouchDB. When the call fails, the cached copy is
            // shown instead.
            RenvefenServerCfg serverCfg = await Post<RenvefenServerCfg>("/serverCfg", new ApiReq());
            if (serverCfg != null)
            {
                await CouchDB.GetCouchDB().SaveCommonOdb(serverCfg);
            }
            else
            {
                serverCfg = await CouchDB.GetServerCfg();
            }
            MainWindow.main.SendServerCfg(serverCfg);
            MainWindow.main.SendFaqUrl();

            UpdateCfg update = await Post<UpdateCfg>("/update", new ApiReq());
            CommonPref pref = await CouchDB.GetPref();
            // new Version("1.2.3") has no revision (-1), so it compares below an assembly version
            // of 1.2.3.0. An update with the same three numbers is therefore not offered.
            if (update != null && new Version(update.getVersion()) > Assembly.GetExecutingAssembly().GetName().Version
                && update.getVersion() != pref.ignoreVersion)
            {
                // checkOnAppExit hands this file to the updater
                await File.WriteAllTextAsync("update.json", UtilAio.toJson(update));
                MainWindow.main.SendUpdateInfo(update);
            }
        }

        /// <summary>
        /// Only network errors and timeouts give null. A JSON error reaches the caller. The status
        /// code is not checked, so any body is parsed as T.
        /// </summary>
        static async Task<T> Post<T>(string path, ApiReq req) where T : class
        {
            try
            {
                var body = new StringContent(UtilAio.toJson(req), Encoding.UTF8, "application/json");
                HttpResponseMessage resp = await client.PostAsync(rootUrl + path, body);
                return UtilAio.FromJson<T>(await resp.Content.ReadAsStringAsync());
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
            {
                Logger.log.Error(e);
                return null;
            }
        }

        public static Task<AioResult> login(User user)
        {
            return Post<AioResult>("/user/login", new ApiReq { user = user });
        }

        public static Task<AioResult> registerUser(User user)
        {
            return Post<AioResult>("/user/register", new ApiReq { user = user });
        }

        public static Task<AioResult> SendResetPass(WebForm form)
        {
            return Post<AioResult>("/user/resetPass", new ApiReq { form = form });
        }

        // form.newPass is Base64 already
        public static async Task<AioResult> ChangePass(WebForm form)
        {
            // The stored user authenticates the call, not the form.
            return await Post<AioResult>("/user/changePass", new ApiReq { user = await CouchDB.GetUser(), form = form });
        }

        public static async Task<ShadowSocksServers> RefreshServers()
        {
            ShadowSocksServers servers = await Post<ShadowSocksServers>("/servers", new ApiReq { user = await CouchDB.GetUser() });
            if (servers != null)
            {
                // A failed refresh keeps the previous list, so DownloadTest still finds servers.
                lastServers = servers;
            }
            return servers;
        }

        public static async Task<RenvefenSubPlans> RefreshSubPlans()
        {
            return await Post<RenvefenSubPlans>("/plans", new ApiReq { user = await CouchDB.GetUser() });
        }

        public static async Task<RenvefenUserSubs> RefreshUserSubs()
        {
            return await Post<RenvefenUserSubs>("/user/subs", new ApiReq { user = await CouchDB.GetUser() });
        }

        public static async Task<PayloadAiongs> RefreshUserPayloads()
        {
            return await Post<PayloadAiongs>("/user/payloads", new ApiReq { user = await CouchDB.GetUser() });
        }

        public static Task<BuyRes> BuyPlan(User user, RenvefenSubPlan plan)
        {
            return Post<BuyRes>("/buy/plan", new ApiReq { user = user, plan = plan });
        }

        public static async Task<BuyRes> PayPayload(PayloadRenvefen payload)
        {
            return await Post<BuyRes>("/buy/payload", new ApiReq { user = await CouchDB.GetUser(), payload = payload });
        }

        public static Task<BuyRes> NewSubToBuy(User user, PayloadRenvefen payload)
        {
            return Post<BuyRes>("/buy/newSub", new ApiReq { user = user, payload = payload });
        }

        public static Task<BuyRes> UpgradeSubToBuy(User user, RenvefenUserSub sub, PayloadRenvefen payload)
        {
            return Post<BuyRes>("/buy/upgradeSub", new ApiReq { user = user, sub = sub, payload = payload });
        }

        public static Task<PayloadRenvefen> NewSubForShow(User user, PayloadRenvefen payload)
        {
            return Post<PayloadRenvefen>("/show/newSub", new ApiReq { user = user, payload = payload });
        }

        public static Task<PayloadRenvefen> UpgradeSubForShow(User user, RenvefenUserSub sub, PayloadRenvefen payload)
        {
            return Post<PayloadRenvefen>("/show/upgradeSub", new ApiReq { user = user, sub = sub, payload = payload });
        }

        public static Task<RenvefenConnCfg> connRenvefen(User user, string address, bool forBench, string protocol)
        {
            return Post<RenvefenConnCfg>("/conn", new ApiReq { user = user, address = address, forBench = forBench, protocol = protocol });
        }

        public static void StopDownloadTest()
        {
            enableSpeedTesting = false;
        }

        public static async Task DownloadTest(string protocol, List<string> addresses)
        {
            speedTesting = true;
            CommonPref pref = await CouchDB.GetPref();
            int socksPort = protocol.Equals(CommonPref.SSNG) ? pref.socksPortTestSs : pref.socksPortTest;
            foreach (string address in addresses)
            {
                if (!enableSpeedTesting)
                {
                    break;
                }
                // Skipped when RefreshServers has never succeeded or the address is not in its
                // last list.
                ShadowSocksServer server = lastServers?.servers.Find(s => s.address == address);
                if (server == null)
                {
                    continue;
                }
                RenvefenConnCfg cc = await MainWindow.main.ConnectServer(server, true, protocol);
                // A failed connection records no stat for this server.
                if (cc == null || cc.code != 0)
                {
                    continue;
                }
                long speed = await MeasureSpeed(cc.downloadTestHostname, socksPort, pref.downloadTestSeconds);
                // The stat is kept on the listed server and also stored under groupId. Servers
                // that share a groupId share one stored stat, and the last one tested wins.
                server.benchStats[protocol] = new ServerStat { speed = speed };
                // Read again on every pass, so each save starts from the stored dictionary.
                ServerStats serverStats = await CouchDB.GetServerStatsDict();
                if (!serverStats.protocolStats.ContainsKey(protocol))
                {
                    serverStats.protocolStats[protocol] = new ServerStatProtocol();
                }
                serverStats.protocolStats[protocol].servers[server.groupId] = new ServerStat { speed = speed };
                await CouchDB.SaveServerStats(serverStats);
                MainWindow.main.sendToWebJson("loadSingleServer", server);
            }
            speedTesting = false;
        }

        // bytes a second downloaded from url through the SOCKS5 proxy on socksPort, for the given seconds
        static async Task<long> MeasureSpeed(string url, int socksPort, int seconds)
        {
            using HttpClient proxied = new HttpClient(new SocketsHttpHandler { Proxy = new WebProxy("socks5://127.0.0.1:" + socksPort) });
            byte[] buffer = new byte[81920];
            long total = 0;
            Stopwatch watch = Stopwatch.StartNew();
            // When a download ends before the time is up, the outer loop fetches the url again.
            while (enableSpeedTesting && watch.Elapsed.TotalSeconds < seconds)
            {
                try
                {
                    using Stream stream = await proxied.GetStreamAsync(url);
                    int n;
                    while (enableSpeedTesting && watch.Elapsed.TotalSeconds < seconds && (n = await stream.ReadAsync(buffer)) > 0)
                    {
                        total += n;
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is IOException)
                {
                    // the client that ConnectServer just started may not listen yet
                    await UtilAio.Sleep(300);
                }
            }
            // Averages over all elapsed time, including failed attempts and sleeps. For example,
            // 40,000,000 bytes in 5.0 s gives 8,000,000.
            return (long)(total / watch.Elapsed.TotalSeconds);
        }
    }
}
