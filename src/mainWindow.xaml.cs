/*
 * Hosts the app's main window, which embeds a WebView2 page as its whole interface and acts as the
 * bridge between that page and the native side. Startup runs in order: load the YAML config, build
 * the window, then on load install the WebView2 runtime if needed, initialize the browser and the
 * HTTP service. The page posts JSON commands that handleWebviewMsg dispatches to login,
 * subscription, purchase, speed-test and connect handlers. Results go back to the page as cmd/obj
 * envelopes. Stored preferences are read and saved around each action. Connecting starts local
 * client executables whose pids and ports are recorded in preferences so that later connects and
 * app exit can find and kill them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenvaRex.src;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ZenvaRex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static handle to the most recently constructed window, assigned in the constructor
        /// before any other setup.
        /// </summary>
        public static MainWindow main;
        public MainWindow()
        {
            Logger.log.Info("start MainWindow");
            main = this;
            // The config must be loaded before InitializeComponent because later steps read
            // MainCfg.Main.profile.
            ReadCfg();
            InitializeComponent();
            // Runs after InitializeComponent so the size is applied to the built window. WebView
            // and network setup wait for Window_Loaded.
            Resize();
        }

        /// <summary>
        /// The order matters. The runtime must exist before the WebView2 control is initialized,
        /// and HttpService.Init runs only after the browser and its message handler are ready.
        /// </summary>
        async Task InitAsync()
        {
            await CheckWebview();
            await InitWeb();
            await ReadPortal();
        }

        void Resize()
        {
            // Resizes before centering, so centering works from the final 1260x900 size.
            UtilAio.ResizeWindow(this, 1260, 900);
            UtilAio.CenterWindow(this);
        }
        /// <summary>
        /// Last-fetch timestamps per request key, shared by IsServerFetchOk and RefreshServers. It
        /// is static, so it is shared across windows.
        /// </summary>
        static public Dictionary<string, long> serverFetchTimes = new Dictionary<string, long>();
        void ReadCfg()
        {
            // A debug config file, when present and readable, takes precedence over the normal
            // one.
            MainCfg.Main = UtilAio.ReadFromYaml<MainCfg>("cfg.debug.yaml");
            if (MainCfg.Main == null)
            {
                MainCfg.Main = UtilAio.ReadFromYaml<MainCfg>("cfg.yaml");
            }
            // Selects the active profile by name. The indexer throws when profileName is not a key
            // in profiles.
            MainCfg.Main.profile = MainCfg.Main.profiles[MainCfg.Main.profileName];
        }

        /// <summary>
        /// Thin wrapper over isWebViewInstalledOrg, used by the install check and the polling loop.
        /// </summary>
        public bool isWebViewInstalled()
        {
            return isWebViewInstalledOrg();
        }

        public bool isWebViewInstalledOrg()
        {
            Logger.log.Info("start check wv version");
            string version = null;
            try
            {
                // Returns the installed WebView2 runtime version string. When no runtime is found
                // it throws, and the exception is logged below.
                version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                Logger.log.Info("checking wv version is " + version);
            }
            catch (System.Exception e)
            {
                Logger.log.Error("check wv err " + e.Message);
            }
            // A null, empty or whitespace version, including the exception case, counts as not
            // installed.
            return !string.IsNullOrWhiteSpace(version);
        }
        /// <summary>
        /// Progress label shown only while the runtime installs. InitializeWebAsync removes it when
        /// it is non-null.
        /// </summary>
        TextBlock wvLabel;
        async Task CheckWebview()
        {
            // Returns at once when the runtime already exists, so wvLabel stays null.
            if (isWebViewInstalled())
            {
                return;
            }
            wvLabel = new TextBlock();
            wvLabel.Text = "正在准备运行环境";
            wvLabel.FontSize = 46;
            wvLabel.TextAlignment = TextAlignment.Center;
            wvLabel.HorizontalAlignment = HorizontalAlignment.Center;
            wvLabel.VerticalAlignment = VerticalAlignment.Center;
            mainGrid.Children.Add(wvLabel);
            Logger.log.Info("start to install wv");
            // Starts the bundled installer silently without waiting on the process. Completion is
            // detected by polling instead.
            Process.Start(new ProcessStartInfo
            {
                FileName = "thirdparty/MicrosoftEdgeWebview2Setup.exe",
                Arguments = "/silent /install"
            });
            // Polls once per second for up to 90 seconds and updates the countdown text each time.
            // After 90 tries the loop ends whether or not the install finished, and initialization
            // continues.
            int c = 0;
            while (c < 90)
            {
                // The remaining count is 90 - c. For example, c=0 shows 90 and c=89 shows 1.
                wvLabel.Text = $"首次运行\n请等待运行环境安装完成\n倒计时{90 - c}秒\n如果安装失败,请以管理员方式运行";
                await UtilAio.Sleep(1000);
                c++;
                if (isWebViewInstalled())
                {
                    Logger.log.Info("wv installed c=" + c);
                    break;
                }
            }
        }

        /// <summary>
        /// Navigates the WebView to the profile's main URL, built from mainUrl and mainUrlScheme.
        /// </summary>
        public void WebLoadPortal()
        {
            CfgProfile profile = MainCfg.Main.profile;
            var mainUri = UtilAio.GetUri(MainCfg.Main.profile.mainUrl, profile.mainUrlScheme);
            Logger.Debug("mainUrl is " + mainUri.ToString());
            webView.Source = mainUri;
        }

        /// <summary>
        /// Removes the install label if one was shown, points the control at the local landing
        /// page, and waits for CoreWebView2 to exist before touching it. CoreWebView2 is only
        /// usable after EnsureCoreWebView2Async completes.
        /// </summary>
        async Task InitializeWebAsync()
        {
            if (wvLabel != null)
            {
                mainGrid.Children.Remove(wvLabel);
            }
            var profile = MainCfg.Main.profile;
            var userUri = UtilAio.GetUri("web/renvefen.landing.html", "file");
            webView.Source = userUri;
            await webView.EnsureCoreWebView2Async();
            // Hooks page-to-app messages. Every command from the page enters through
            // handleWebviewMsg.
            webView.CoreWebView2.WebMessageReceived += handleWebviewMsg;
            webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // The context-menu and dev-tools settings come from the active profile, so they can
            // differ between profiles.
            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = profile.enableContextMenuAio;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = profile.enableDevToolsAio;
        }
        async Task ReadPortal()
        {
            // HTTP service setup runs last in InitAsync, after the web view and its message
            // handler exist.
            await HttpService.Init();
        }
        /// <summary>
        /// Requires CoreWebView2 to be initialized, as do all the sendToWeb methods, so they work
        /// only after InitializeWebAsync.
        /// </summary>
        public void sendToWeb(string data)
        {
            webView.CoreWebView2.PostWebMessageAsString(data);
        }
        public void sendToWebJson(string data)
        {
            // Posts already-serialized JSON text, which the page receives as a parsed value rather
            // than a string.
            webView.CoreWebView2.PostWebMessageAsJson(data);
        }

        /// <summary>
        /// The envelope sent by sendToWebJson(cmd, obj). cmd names the action for the page and obj
        /// carries the payload.
        /// </summary>
        public class ToWebObj
        {
            public string cmd;
            public object obj;
        }

        /// <summary>
        /// Prompt payload for the "msgPrompt" command. SendMsgPrompt leaves type null, and the
        /// Error and Info variants set it to "error" or "info".
        /// </summary>
        public class MsgPrompt
        {
            public string msg { get; set; }
            public string type { get; set; }
        }

        /// <summary>
        /// Wraps obj in a ToWebObj and serializes the whole envelope with Newtonsoft, so obj's
        /// public members become nested JSON.
        /// </summary>
        public void sendToWebJson(string cmd, object obj)
        {
            ToWebObj payload = new ToWebObj();
            payload.cmd = cmd;
            payload.obj = obj;
            sendToWebJson(JsonConvert.SerializeObject(payload));
        }

        /// <summary>
        /// Throttles repeated fetches per key. The first call for a key records the time and allows
        /// it. Later calls inside the window are refused, and an allowed call resets the timestamp.
        /// </summary>
        static public bool IsServerFetchOk(string key)
        {
            if (!serverFetchTimes.ContainsKey(key))
            {
                serverFetchTimes.Add(key, UtilAio.GetCurrentTs());
                return true;
            }
            // Default window is 5000 ms. For example, "plans" requested again 3000 ms later is
            // refused, and requested 6000 ms later is allowed.
            int windowMs = 5 * 1000;
            if (key.Equals("servers"))
            {
                // The "servers" key uses a 60000 ms window instead. RefreshServers also stamps
                // this key, so any refresh restarts the minute.
                windowMs = 60000;
            }
            if (UtilAio.GetCurrentTs() - serverFetchTimes[key] < windowMs)
            {
                return false;
            }
            // The timestamp is only updated on an allowed call, so refused calls do not extend the
            // window.
            serverFetchTimes[key] = UtilAio.GetCurrentTs();
            return true;
        }

        public void SendMsgPrompt(string msg)
        {
            MsgPrompt msgP = new MsgPrompt();
            msgP.msg = msg;
            sendToWebJson("msgPrompt", msgP);
        }
        public void SendMsgPromptError(string msg)
        {
            MsgPrompt msgP = new MsgPrompt();
            msgP.msg = msg;
            msgP.type = "error";
            sendToWebJson("msgPrompt", msgP);
        }
        public void SendMsgPromptInfo(string msg)
        {
            MsgPrompt msgP = new MsgPrompt();
            msgP.msg = msg;
            msgP.type = "info";
            sendToWebJson("msgPrompt", msgP);
        }

        /// <summary>
        /// Dispatches page messages by their "cmd" field. The page must post a JSON object with a
        /// "cmd" property. Nested values are turned back into JSON text and deserialized into typed
        /// objects. The handler is async void, so callers never see its exceptions, and unmatched
        /// commands are ignored.
        /// </summary>
        async void handleWebviewMsg(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            JObject data = JsonConvert.DeserializeObject<JObject>(args.WebMessageAsJson);
            string cmd = data.Property("cmd").Value.ToString();
            if (cmd.Equals("webCreated"))
            {
                // The page sends webCreated once it is ready, which triggers the initial data push
                // in LoadWeb.
                await LoadWeb();
            }
            else
            if (cmd.Equals("connectServer"))
            {
                ShadowSocksServer server = UtilAio.FromJson<ShadowSocksServer>(data.Property("server").Value.ToString());
                string protocol = data.Property("protocol").Value.ToString();
                CommonPref pref = await CouchDB.GetPref();
                // When the stored preference asks for it, any running download test is stopped
                // before connecting.
                if (pref.stopBenchWhenConnect)
                {
                    HttpService.StopDownloadTest();
                }
                // Always a real connection (forBench false), never a speed-test connection.
                await ConnectServer(server, false, protocol);
            }
            else
            if (cmd.Equals("disconnect"))
            {
                // Kills every client process by name, regardless of which one is connected.
                Disconnect();
            }
            else
            if (cmd.Equals("requestUserSubs"))
            {
                // Repeated requests within 5 seconds return silently with no reply to the page.
                if (!IsServerFetchOk("usersub"))
                {
                    return;
                }
                await LoadUserSubs();
            }
            else
            if (cmd.Equals("requestSubPlans"))
            {
                if (!IsServerFetchOk("plans"))
                {
                    return;
                }
                await LoadSubPlans();
            }
            else
            if (cmd.Equals("buySubPlan"))
            {
                var selPlan = UtilAio.FromJson<RenvefenSubPlan>(data.Property("plan").Value.ToString());
                await BuySubPlan(selPlan);
            }
            else
            if (cmd.Equals("requestPayloads"))
            {
                if (!IsServerFetchOk("payloads"))
                {
                    return;
                }
                await LoadUserPayloads();
            }
            else
            if (cmd.Equals("requestServers"))
            {
                if (!IsServerFetchOk("servers"))
                {
                    return;
                }
                // Server refresh is also skipped entirely while a speed test is running.
                if (HttpService.speedTesting)
                {
                    return;
                }
                RefreshServers();
            }
            else
            if (cmd.Equals("startLogin"))
            {
                WebForm form = UtilAio.FromJson<WebForm>(data.Property("form").Value.ToString());
                await StartLogin(form);
            }
            else
            if (cmd.Equals("registerUser"))
            {
                WebForm form = UtilAio.FromJson<WebForm>(data.Property("form").Value.ToString());
                await StartRegister(form);
            }
            else
            if (cmd.Equals("upgradeSub"))
            {
                var form = UtilAio.FromJson<WebForm>(data.Property("form").Value.ToString());
                var sub = UtilAio.FromJson<RenvefenUserSub>(data.Property("userSub").Value.ToString());
                // forShow selects between a price preview and an actual purchase in UpgradeSub and
                // NewSubCustom.
                bool forShow = (bool)data.Property("forShow").Value;
                await UpgradeSub(form, sub, forShow);
            }
            else
            if (cmd.Equals("newSubCustom"))
            {
                var form = UtilAio.FromJson<WebForm>(data.Property("form").Value.ToString());
                bool forShow = (bool)data.Property("forShow").Value;
                await NewSubCustom(form, forShow);
            }
            else
            if (cmd.Equals("logout"))
            {
                await Logout();
            }
            else
            if (cmd.Equals("requestResetPass"))
            {
                var form = UtilAio.FromJson<WebForm>(data.Property("form").Value.ToString());
                await SendResetPass(form);
            }
            else
            if (cmd.Equals("requestChangePass"))
            {
                var form = UtilAio.FromJson<WebForm>(data.Property("form").Value.ToString());
                await ChangePass(form);
            }
            else
            if (cmd.Equals("savePref"))
            {
                var reqPref = UtilAio.FromJson<CommonPref>(data.Property("pref").Value.ToString());
                await SavePrefWeb(reqPref);
            }
            else
            if (cmd.Equals("payPayload"))
            {
                var reqPayload = UtilAio.FromJson<PayloadRenvefen>(data.Property("payload").Value.ToString());
                await PayPayload(reqPayload);
            }
            else
            if (cmd.Equals("doTest"))
            {
                string protocol = data.Property("protocol").Value.ToString();
                List<string> addresses = new List<string>();
                // Without a "server" property the message must carry a "servers" address list.
                // With one, only that server's address is tested.
                if (data.Property("server") == null)
                {
                    addresses = UtilAio.FromJson<List<string>>(data.Property("servers").Value.ToString());
                    await DoTest(protocol, addresses);
                }
                else
                {
                    var server = UtilAio.FromJson<ShadowSocksServer>(data.Property("server").Value.ToString());
                    addresses.Add(server.address);
                    await DoTest(protocol, addresses);
                }
            }
            else
            if (cmd.Equals("openTestWeb"))
            {
                await OpenTestWebDefault();
            }
            else
            if (cmd.Equals("updateConfirm"))
            {
                UpdateCfg updateCfg = UtilAio.FromJson<UpdateCfg>(data.Property("updateCfg").Value.ToString());
                string opt = data.Property("opt").Value.ToString();
                await UpdateConfirm(opt, updateCfg);
            }
            else
            if (cmd.Equals("stopTest"))
            {
                HttpService.StopDownloadTest();
                // The prompt only reports that stopping was requested. StopDownloadTest itself is
                // not awaited here.
                SendMsgPrompt("测速即将停止");
            }
            else
            if (cmd.Equals("proceedBuy"))
            {
                var buyData = UtilAio.FromJson<RenvefenBuyData>(data.Property("buyData").Value.ToString());
                // Only the buyRes part of the message is used to open the payment window.
                OpenBuyWeb(buyData.buyRes);
            }
        }

        /// <summary>
        /// Checked by checkOnAppExit to decide whether to launch the updater once the app is
        /// exiting.
        /// </summary>
        public bool updateOnExit = false;
        /// <summary>
        /// Handles the update dialog choice. "now" shuts down and flags the update, "exit" only
        /// flags it so it runs at a later exit, and "ignore" stores the offered version as ignored.
        /// Any other value does nothing.
        /// </summary>
        public async Task UpdateConfirm(string opt, UpdateCfg cfg)
        {
            if (opt.Equals("now"))
            {
                Application.Current.Shutdown();
                updateOnExit = true;
            }
            else
            if (opt.Equals("exit"))
            {
                updateOnExit = true;
            }
            else
            if (opt.Equals("ignore"))
            {
                var pref = await CouchDB.GetPref();
                pref.ignoreVersion = cfg.getVersion();
                await CouchDB.SavePref(pref);
            }
        }

        /// <summary>
        /// Opens the test browser for the protocol of the last non-bench connection.
        /// </summary>
        public async Task OpenTestWebDefault()
        {
            CommonPref pref = await CouchDB.GetPref();
            await OpenTestWeb(pref.lastConnProtocol);
        }

        public async Task OpenTestWeb(string protocol)
        {
            CommonPref pref = await CouchDB.GetPref();
            // Looks up the non-bench entry, for example protocol + "-False", because
            // bool.ToString() yields "False". ConnectServer writes entries with the same key
            // format.
            string dataKey = protocol + "-" + false.ToString();
            if (pref.processDatas.Count==0 || !pref.processDatas.ContainsKey(dataKey))
            {
                SendMsgPromptError("请先连接服务器");
                return;
            }
            var data = pref.processDatas[dataKey];
            if (data==null)
            {
                SendMsgPromptError("请先连接服务器");
                return;
            }
            // The proxy browser is given the running client's SOCKS port and the configured home
            // page, so its traffic goes through the connected client.
            ProxyWeb webProxy = new ProxyWeb(data.socksPort, pref.homePageUrl);
            webProxy.Title = "代理测试";
            UtilAio.ResizeWindow(webProxy, 1920, 900);
            UtilAio.CenterWindow(webProxy);
            webProxy.Show();
        }

        public async Task PayPayload(PayloadRenvefen payload)
        {
            // A null result means no purchase data, and nothing is shown.
            BuyRes res = await HttpService.PayPayload(payload);
            if (res==null)
            {
                return;
            }
            OpenBuyWeb(res);
        }

        /// <summary>
        /// Validates locally first. An empty or whitespace password, or a mismatch with the
        /// confirmation, only prompts and never reaches the server.
        /// </summary>
        public async Task ChangePass(WebForm form)
        {
            if (string.IsNullOrWhiteSpace(form.newPass))
            {
                SendMsgPrompt("密码不能为空");
                return;
            }
            if (!form.newPass.Equals(form.newPassConfirm))
            {
                SendMsgPrompt("确认密码和输入的密码不同");
                return;
            }
            // Encodes the password as Base64, the same form StartLogin stores, so the saved user
            // record matches what later logins send.
            form.newPass = UtilAio.Base64Encode(form.newPass);
            AioResult res = await HttpService.ChangePass(form);
            if (res != null && res.isSuccess())
            {
                SendMsgPrompt("密码修改成功");
                CommonPref pref = await CouchDB.GetPref();
                pref.user.userPass = form.newPass;
                // Saves the updated credentials through successLogin, which also re-sends the user
                // to the page.
                await successLogin(pref.user);
            }
        }

        public async Task SendResetPass(WebForm form)
        {
            // Success shows a prompt. A null or failed result shows nothing here.
            AioResult res = await HttpService.SendResetPass(form);
            if (res != null && res.isSuccess())
            {
                SendMsgPrompt("发送重置邮件成功");
            }
        }

        /// <summary>
        /// Copies only the page-editable fields onto the stored preferences. User, process records,
        /// test ports and other fields keep their stored values even if the page sends them.
        /// </summary>
        public async Task SavePrefWeb(CommonPref reqPref)
        {
            CommonPref pref = await CouchDB.GetPref();
            pref.socksPort = reqPref.socksPort;
            pref.downloadTestSeconds = reqPref.downloadTestSeconds;
            pref.homePageUrl = reqPref.homePageUrl;
            pref.socksPortSs = reqPref.socksPortSs;
            pref.protocol = reqPref.protocol;
            pref.showClientConsole = reqPref.showClientConsole;
            pref.stopBenchWhenConnect = reqPref.stopBenchWhenConnect;
            pref.enableHttp = reqPref.enableHttp;
            pref.httpPort = reqPref.httpPort;
            pref.serverListSize = reqPref.serverListSize;
            pref.enableUdp = reqPref.enableUdp;
            pref.hideStreamUnlockColumn = reqPref.hideStreamUnlockColumn;
            await CouchDB.SavePref(pref);
            SendMsgPrompt("配置已保存");
        }

        public void SendPlatformCfg(PlatformCfg platformCfg)
        {
            sendToWebJson("loadPlatformCfg", platformCfg);
        }

        /// <summary>
        /// async void, so LoadWeb starts it without waiting for the preferences to arrive.
        /// </summary>
        public async void LoadPref()
        {
            CommonPref pref = await CouchDB.GetPref();
            Logger.Debug("pref loaded");
            sendToWebJson("loadPref", pref);
        }

        public async Task Logout()
        {
            CommonPref pref = await CouchDB.GetPref();
            // Clearing the user makes CheckLoginAsync show the login form on the next start.
            pref.user = null;
            await CouchDB.SavePref(pref);
            sendToWebJson("showLogin", "");
        }

        /// <summary>
        /// Maps the protocol name to test runs. "all" tests RENVEFEN first and then SSNG, one after
        /// the other. Names that match none of the three run no test. The global enableSpeedTesting
        /// flag brackets the whole call.
        /// </summary>
        public async Task DoTest(string protocol, List<string> addresses)
        {
            HttpService.enableSpeedTesting = true;
            // Compares against the lowercase enum name, so the page must send lowercase protocol
            // strings.
            if (protocol.Equals(Protocol.SSNG.ToString().ToLower()))
            {
                await HttpService.DownloadTest(CommonPref.SSNG, addresses);
            }
            else
            if (protocol.Equals(Protocol.RENVEFEN.ToString().ToLower()))
            {
                await HttpService.DownloadTest(CommonPref.RENVEFEN, addresses);
            }
            else
            if (protocol.Equals(Protocol.ALL.ToString().ToLower()))
            {
                await HttpService.DownloadTest(CommonPref.RENVEFEN, addresses);
                await HttpService.DownloadTest(CommonPref.SSNG, addresses);
            }
            HttpService.enableSpeedTesting = false;
        }

        /// <summary>
        /// Builds a new-subscription payload from the positive form fields only, so a zero or
        /// negative field is left unset. forShow requests a quote, and otherwise a purchase is
        /// created.
        /// </summary>
        public async Task NewSubCustom(WebForm form, bool forShow)
        {
            PayloadRenvefen payload = new PayloadRenvefen();
            if (form.subLevel > 0)
            {
                payload.levelNew = form.subLevel;
            }
            if (form.durationBandwidthGB > 0)
            {
                // Converts GB to bytes with decimal units and long arithmetic. For example, 5 GB
                // becomes 5,000,000,000.
                payload.durationBandwidth = form.durationBandwidthGB * 1000L * 1000L * 1000L;
            }
            if (form.durationDays > 0)
            {
                // Converts days to milliseconds. For example, 30 days is 30 * TIME_ONE_DAY_MS.
                payload.bandwidthDurationMs = form.durationDays * UtilAio.TIME_ONE_DAY_MS;
            }
            if (form.extendTimeTs > 0)
            {
                payload.extendToTimeTs = form.extendTimeTs;
            }

            CommonPref pref = await CouchDB.GetPref();
            if (forShow)
            {
                PayloadRenvefen res = await HttpService.NewSubForShow(pref.user, payload);
                if (res != null)
                {
                    sendToWebJson("newSubCustomPayloadRes", res);
                    // Builds a preview subscription from the quote, ending timeToExtendMs from
                    // now, for the page to display.
                    RenvefenUserSub sub = new RenvefenUserSub();
                    sub.level = res.levelNew;
                    sub.endTs = UtilAio.GetCurrentTs() + res.timeToExtendMs;
                    sub.durationBandwidth = res.durationBandwidth;
                    sendToWebJson("newSubCustomRes", sub);
                }
            }
            else
            {
                BuyRes res = await HttpService.NewSubToBuy(pref.user, payload);
                if (res == null)
                {
                    return;
                }
                // A nonzero code carries a server message, shown as an info prompt instead of
                // opening the payment window.
                if (res.code != 0)
                {
                    SendMsgPromptInfo(res.desc);
                    return;
                }
                OpenBuyWeb(res);
            }
        }

        /// <summary>
        /// Same flow as NewSubCustom but for an existing subscription. The quote in preview mode is
        /// applied to a local copy of sub, which is sent back to the page and is not saved.
        /// </summary>
        public async Task UpgradeSub(WebForm form, RenvefenUserSub sub, bool forShow)
        {
            PayloadRenvefen payload = new PayloadRenvefen();
            if (form.subLevel > 0)
            {
                payload.levelNew = form.subLevel;
            }
            if (form.extendBandwidthGB > 0)
            {
                payload.bandwidthToExtend = form.extendBandwidthGB * 1000L * 1000L * 1000L;
            }
            if (form.extendTimeTs > 0)
            {
                payload.extendToTimeTs = form.extendTimeTs;
            }
            if (form.addtionalBandwidthGB > 0)
            {
                // Additional bandwidth is converted to bytes the same way as the extension
                // bandwidth, 1 GB = 10^9.
                payload.addtionalBandwidth = form.addtionalBandwidthGB * 1000L * 1000L * 1000L;
            }

            CommonPref pref = await CouchDB.GetPref();
            if (forShow)
            {
                PayloadRenvefen res = await HttpService.UpgradeSubForShow(pref.user, sub, payload);
                if (res != null)
                {
                    sendToWebJson("upgradeSubPayloadRes", res);
                    //处理payload
                    sub.level = Math.Max(sub.level, res.levelNew);
                    // The preview end adds the quoted extension to the existing end time. For
                    // example, an endTs of now plus 10 days with a 30-day extension becomes now
                    // plus 40 days.
                    sub.endTs += res.timeToExtendMs;
                    sub.durationBandwidth += res.bandwidthToExtend;
                    sendToWebJson("upgradeSubRes", sub);
                }
            }
            else
            {
                BuyRes res = await HttpService.UpgradeSubToBuy(pref.user, sub, payload);
                if (res == null)
                {
                    return;
                }
                if (res.code != 0)
                {
                    SendMsgPromptInfo(res.desc);
                    return;
                }
                OpenBuyWeb(res);
            }
        }

        /// <summary>
        /// Trims the name and password, encodes the password as Base64, and on success logs the
        /// user in straight away.
        /// </summary>
        public async Task StartRegister(WebForm form)
        {
            User user = new User();
            user.userName = form.userName.Trim();
            user.userPass = UtilAio.Base64Encode(form.password.Trim());
            AioResult res = await HttpService.registerUser(user);
            Logger.log.Info("register res " + UtilAio.toJson(res));
            if (res != null && res.isSuccess())
            {
                await successLogin(user);
                SendMsgPrompt("注册成功");
            }
            else
            if (res != null && !res.isSuccess())
            {
                // Any non-success result is reported as an existing user. A null result shows no
                // prompt.
                SendMsgPromptError("用户已存在");
            }
        }

        /// <summary>
        /// Persists the user and tells the page to switch to its logged-in view with the user data.
        /// Login, registration, password change and the startup check all end here.
        /// </summary>
        public async Task successLogin(User user)
        {
            CommonPref pref = await CouchDB.GetPref();
            pref.user = user;
            await CouchDB.SavePref(pref);
            sendToWebJson("successLogin", "");
            sendToWebJson("loadUser", user);
        }

        /// <summary>
        /// Only error codes 212 and 213 produce a prompt. Other failures and null results stay
        /// silent.
        /// </summary>
        public async Task StartLogin(WebForm form)
        {
            User user = new User();
            user.userName = form.userName.Trim();
            user.userPass = UtilAio.Base64Encode(form.password.Trim());
            AioResult res = await HttpService.login(user);
            Logger.log.Info("login res " + UtilAio.toJson(res));
            if (res != null && res.isSuccess())
            {
                await successLogin(user);
            }
            else
            if (res != null && (res.errCode == 212 ||
                res.errCode == 213))
            {
                SendMsgPrompt("用户不存在或密码错误");
            }
        }
        public async Task InitWeb()
        {
            await InitializeWebAsync();
        }

        /// <summary>
        /// Runs once the page reports webCreated. It sends the root URL, then starts the preference
        /// load, server refresh and login check without awaiting them (all are async void), and
        /// finally continues HTTP service setup off the UI context.
        /// </summary>
        public async Task LoadWeb()
        {
            PlatformCfg platformCfg = new PlatformCfg();
            platformCfg.rootUrl = HttpService.rootUrl;
            SendPlatformCfg(platformCfg);
            LoadPref();
            RefreshServers();
            CheckLoginAsync();
            await HttpService.InitContinue().ConfigureAwait(false);
        }


        public async Task BuySubPlan(RenvefenSubPlan plan)
        {
            // Reads the stored user inline and passes it with the chosen plan to the purchase
            // request.
            BuyRes res = await HttpService.BuyPlan(await CouchDB.GetUser(), plan);
            if (res == null)
            {
                return;
            }
            if (res.code != 0)
            {
                SendMsgPromptInfo(res.desc);
                return;
            }
            OpenBuyWeb(res);
        }

        /// <summary>
        /// Opens a new centered payment window for each call, loaded with the purchase result.
        /// </summary>
        public void OpenBuyWeb(BuyRes buyRes)
        {
            WindowBuyWeb buyWeb = new WindowBuyWeb();
            buyWeb.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            buyWeb.LoadBuy(buyRes);
            buyWeb.Show();
        }

        public async Task LoadUserPayloads()
        {
            PayloadAiongs payloads = await HttpService.RefreshUserPayloads();
            // A null result or an empty list sends nothing, so the page keeps what it had.
            if (payloads == null || payloads.payloads.Count == 0)
            {
                return;
            }
            PayloadAiongs newPayloads = new PayloadAiongs();
            PayloadAiongs oldPayloads = new PayloadAiongs();
            long now = UtilAio.GetCurrentTs();
            foreach (PayloadRenvefen payload in payloads.payloads)
            {
                Logger.log.Info("payload " + payload);
                // Splits by age with a strict comparison. A payload created 3 days ago goes to the
                // new list, and one created exactly 7 or more days ago goes to the old list.
                if (now - payload.createDate < UtilAio.TIME_ONE_DAY_MS * 7)
                {
                    newPayloads.payloads.Add(payload);
                }
                else
                {
                    oldPayloads.payloads.Add(payload);
                }
            }
            sendToWebJson("loadPayloads", newPayloads);
            sendToWebJson("loadOldPayloads", oldPayloads);
        }

        public async Task LoadUserSubs()
        {
            RenvefenUserSubs subs = await HttpService.RefreshUserSubs();
            if (subs == null || subs.subs.Count == 0)
            {
                return;
            }
            foreach (RenvefenUserSub sub in subs.subs)
            {
                // Remaining bytes are the plan bandwidth plus extra bandwidth minus usage on both
                // protocols. For example, 100 GB + 10 GB - 30 GB - 20 GB leaves 60 GB.
                sub.bandwidthLeft = sub.durationBandwidth + sub.addtionalBandwidth - sub.bandwidthCurrentRenvefen - sub.bandwidthCurrentSsng;
                // The R-suffixed fields hold readable size strings filled in for display only.
                sub.bandwidthLeftR = UtilAio.getReadableSize(sub.bandwidthLeft);
                sub.bandwidthCurrentR = UtilAio.getReadableSize(sub.bandwidthCurrentRenvefen + sub.bandwidthCurrentSsng);
                sub.durationBandwidthR = UtilAio.getReadableSize(sub.durationBandwidth);
            }
            sendToWebJson("loadUserSubs", subs);
        }

        public async Task LoadSubPlans()
        {
            RenvefenSubPlans plans = await HttpService.RefreshSubPlans();
            if (plans == null || plans.plans.Count == 0)
            {
                return;
            }
            foreach (RenvefenSubPlan plan in plans.plans)
            {
                plan.durationBandwidthR = UtilAio.getReadableSize(plan.durationBandwidth);
            }
            sendToWebJson("loadSubPlans", plans);
        }

        /// <summary>
        /// Shows a stored user as logged in immediately, then checks the credentials with the
        /// server in the background. Without a stored user it shows the login form and marks the
        /// remote check as done.
        /// </summary>
        public async void CheckLoginAsync()
        {
            Logger.log.Info("CheckLogin now");
            CommonPref pref = await CouchDB.GetPref();
            if (pref.user==null)
            {
                sendToWebJson("showLogin", "");
                sendToWebJson("loginRemoteChecked", "");
            }
            else
            {
                await successLogin(pref.user);
                // ConfigureAwait(false) lets the remote check continue off the UI thread. Its
                // later sends still post to the WebView.
                await CheckLocalAuthShadow(pref.user).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// A non-null response marks the remote check done, and a failed one also sends the page
        /// back to login. A null response sends neither message.
        /// </summary>
        public async Task CheckLocalAuthShadow(User user)
        {
            AioResult res = await HttpService.login(user);
            if (res != null)
            {
                sendToWebJson("loginRemoteChecked", "");
            }
            if (res != null && !res.isSuccess())
            {
                sendToWebJson("showLogin", "");
            }
        }

        /// <summary>
        /// Kills earlier client processes that would clash with pd. These are recorded processes
        /// with the same protocol and bench flag, or ones that share any of pd's ports. Passing
        /// null does nothing.
        /// </summary>
        public static async Task KillClientByPorts(ProcessData pd)
        {
            if (pd == null)
            {
                return;
            }
            CommonPref pref = await CouchDB.GetPref();
            string protocol = pd.protocol;
            Dictionary<int, string> pidsToKill = new Dictionary<int, string>();
            foreach (var pdPref in pref.processDatas.Values)
            {
                if (pdPref == null)
                {
                    continue;
                }
                // The same protocol and bench flag count as a clash even without a shared port, so
                // a second connect replaces the first.
                if (pd.forBench == pdPref.forBench && pdPref.protocol.Equals(protocol))
                {
                    pidsToKill.Add(pdPref.pid, pdPref.exeName);
                    continue;
                }
                foreach (var p in pd.ports)
                {
                    if (pdPref.ports.Contains(p))
                    {
                        pidsToKill.Add(pdPref.pid, pdPref.exeName);
                        break;
                    }
                }
            }
            foreach (var pairPidAndName in pidsToKill)
            {
                int pid = pairPidAndName.Key;
                string exeName = pairPidAndName.Value;
                try
                {
                    // Throws when no process has this pid. The exception is caught and logged
                    // below, and the loop continues.
                    Process processToKill = System.Diagnostics.Process.GetProcessById(pid);
                    if (processToKill == null || processToKill.HasExited)
                    {
                        continue;
                    }
                    // The name check skips a pid now held by a program other than the recorded
                    // executable.
                    if (!processToKill.ProcessName.Contains(exeName))
                    {
                        continue;
                    }
                    Logger.Debug("killing client process " + pid);
                    processToKill.Kill();
                }
                catch (System.Exception ex)
                {
                    Logger.log.Error(ex);
                }
            }
        }

        public void SendServerCfg(RenvefenServerCfg cfg)
        {
            sendToWebJson("loadServerCfg", cfg);
        }

        public void SendFaqUrl()
        {
            var uri = UtilAio.GetUri(MainCfg.Main.profile.faqUrl, MainCfg.Main.profile.faqUrlScheme);
            sendToWebJson("faqUrl", uri.ToString());
        }

        /// <summary>
        /// Stamps the "servers" fetch time before fetching, pushes the list to the page, then pings
        /// each server and streams per-server results.
        /// </summary>
        public async void RefreshServers()
        {
            serverFetchTimes["servers"] = UtilAio.GetCurrentTs();
            ShadowSocksServers servers = await HttpService.RefreshServers();
            // Empty or missing server lists return before any push or ping.
            if (servers == null || servers.servers == null || servers.servers.Count == 0)
            {
                return;
            }
            sendToWebJson("loadServers", servers);
            // Runs after the list is sent, so the page shows servers first and then updates each
            // one as its ping finishes.
            await PingServers(servers).ConfigureAwait(false);
        }

        public void SendUpdateInfo(UpdateCfg cfg)
        {
            // Copies the computed version into updateVersion so the serialized payload carries it.
            cfg.updateVersion = cfg.getVersion();
            sendToWebJson("updateInfo", cfg);
        }

        /// <summary>
        /// Pings servers one at a time. Each gets up to four attempts with a 1500 ms timeout. The
        /// first success stores the round-trip time, and if every attempt fails the stored value is
        /// 999. Each server is pushed to the page as soon as its result is known.
        /// </summary>
        public async Task PingServers(ShadowSocksServers clientCfg)
        {
            foreach (ShadowSocksServer server in clientCfg.servers)
            {
                var succ = false;
                for (int i = 0; i < 4; i++)
                {
                    using Ping pingSender = new Ping();
                    PingReply reply;
                    try
                    {
                        reply = await pingSender.SendPingAsync(server.address, 1500);
                    }
                    catch (PingException)
                    {
                        // A ping exception, such as an unresolvable host, uses up an attempt and
                        // moves to the next one.
                        continue;
                    }
                    if (reply.Status == IPStatus.Success)
                    {
                        succ = true;
                        await UpdatePingToDb(server, reply.RoundtripTime);
                        sendToWebJson("loadSingleServer", server);
                        break;
                    }
                }
                if (!succ)
                {
                    await UpdatePingToDb(server, 999);
                    sendToWebJson("loadSingleServer", server);
                }
            }
        }

        /// <summary>
        /// Writes the ping both onto the server object sent to the page and into the stored stats,
        /// keyed by the server's groupId under the PING protocol.
        /// </summary>
        public async Task UpdatePingToDb(ShadowSocksServer server, long p)
        {
            server.benchStats[CommonPref.PING] = new ServerStat { ping = p };
            ServerStats serverStats = await CouchDB.GetServerStatsDict();
            if (!serverStats.protocolStats.ContainsKey(CommonPref.PING))
            {
                // Creates the PING section the first time, so the indexer write below has a
                // target.
                serverStats.protocolStats[CommonPref.PING] = new ServerStatProtocol();
            }
            serverStats.protocolStats[CommonPref.PING].servers[server.groupId] = new ServerStat { ping = p };
            await CouchDB.SaveServerStats(serverStats);
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted Windows command-line argument.
        /// Backslashes before a quote are doubled and the quote is escaped. For example, a\"b
        /// becomes a\\\"b.
        /// </summary>
        static string EscapeQuotedArg(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            string escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            // Doubles trailing backslashes so they do not escape the closing quote. For example,
            // dir\ becomes dir\\.
            return Regex.Replace(escaped, @"(\\+)$", "$1$1");
        }

        /// <summary>
        /// Asks the server for connection settings, then starts the matching local client with
        /// them. It kills clashing clients first, records the new process, and also starts an HTTP
        /// bridge for non-bench connections when enabled. A null or nonzero-code reply returns
        /// early without starting anything.
        /// </summary>
        public async Task<RenvefenConnCfg> ConnectServer(ShadowSocksServer server, bool forBench, string protocol)
        {
            CommonPref pref = await CouchDB.GetPref();
            bool isSs = protocol.Equals(CommonPref.SSNG);
            bool isRenvefen = protocol.Equals(CommonPref.RENVEFEN);
            RenvefenConnCfg cc = await HttpService.connRenvefen(pref.user, server.address, forBench, protocol);
            if (cc == null)
            {
                return cc;
            }
            if (cc.code != 0)
            {
                SendMsgPrompt(cc.desc);
                return cc;
            }
            bool useLocalServer = MainCfg.Main.profile.useLocalServer;
            // UDP is enabled only when the server allows it and the user turned it on.
            bool enableUdp = cc.udpValid && pref.enableUdp;
            if (useLocalServer)
            {
                // The local-server profile overrides the target address. This also changes the
                // address passed to the client and used in the extra data below.
                server.address = "127.0.0.1";
            }

            // Connection extras that are serialized to JSON, Base64-encoded, and passed to the
            // client as --userextra.
            ConnExtraToQuicServer extra = new ConnExtraToQuicServer();
            extra.conn_ts = cc.connTs;
            extra.root_server = HttpService.rootUrl;
            extra.node_addr = server.address;
            foreach (RenvefenConnCfgServerTuple tuple in cc.serverTuples)
            {
                RenvefenConnCfgServerTupleClient serverTuple = new RenvefenConnCfgServerTupleClient();
                serverTuple.server_port = (ushort)tuple.port;  //需要和内网穿透server已经配置的值对应
                serverTuple.server_host = tuple.address;
                serverTuple.server_index = (ushort)tuple.serverIndex;
                serverTuple.quic_port = (ushort)tuple.quicPort;
                if (useLocalServer)
                {
                    serverTuple.server_host = "127.0.0.1";
                    // In local mode every tuple points to the same local port, whatever the server
                    // returned.
                    serverTuple.server_port = 27018; //to local
                }
                extra.server_tuples.Add(serverTuple);
            }
            extra.is_for_speed_test = forBench;
            int socksPort = 0;
            if (forBench)
            {
                extra.speed_test_dst_host = cc.downloadTestHostname;
            }
            // Bench connections use the separate test ports, so a speed test can run beside a
            // normal connection. The port stays 0 for any protocol other than RENVEFEN or SSNG.
            if (isRenvefen)
            {
                socksPort = forBench ? pref.socksPortTest : pref.socksPort;
            }
            else
           if (isSs)
            {
                socksPort = forBench ? pref.socksPortTestSs : pref.socksPortSs;
            }
            ProcessData proSocks = null;
            string serverName = server.city;
            if (isRenvefen)
            {
                // The pid is 0 until the process starts. The recorded ports list is what
                // KillClientByPorts compares for clashes.
                proSocks = new ProcessData(0,
                    protocol, forBench,
                    CommonPref.CLIENT_RENVEFEN, socksPort, serverName, new int[] { socksPort });
            }
            else
            if (isSs)
            {
                proSocks = new ProcessData(0,
                    protocol, forBench,
                    CommonPref.CLIENT_SSNG, socksPort, serverName, new int[] { socksPort });
            }
            else
            {
                // The fallback protocol always uses the normal socks port, even for bench
                // connections.
                proSocks = new ProcessData(0,
                    protocol, forBench,
                    "sslocal", pref.socksPort, serverName, new int[] { pref.socksPort });
            }
            // Clashing clients are killed before the new one starts, so the port is free.
            await KillClientByPorts(proSocks);
            Logger.Debug("ConnectServer start");
            ProcessStartInfo startInfo = new ProcessStartInfo();
            string logLevel = MainCfg.Main.profile.clientLogLevel;
            if (isRenvefen)
            {
                startInfo.FileName = getClientFileName(CommonPref.CLIENT_RENVEFEN);
                // The user name and server address go through EscapeQuotedArg. The password is
                // passed in its stored Base64 form.
                startInfo.Arguments = $" --username \"{EscapeQuotedArg(pref.user.userName)}\" --userpass \"{pref.user.userPass}\"" +
                   $" --useradd \"{cc.sec}\" --userextra \"{UtilAio.Base64Encode(UtilAio.toJson(extra))}\"" +
                   $" -s \"{EscapeQuotedArg(server.address)}\" -l {socksPort} --log {logLevel}" +
                   $" -u {enableUdp.ToString().ToLower()}";
            }
            else
            if (isSs)
            {
                startInfo.FileName = getClientFileName(CommonPref.CLIENT_SSNG);
                startInfo.Arguments = $" --username \"{EscapeQuotedArg(pref.user.userName)}\" --userpass \"{pref.user.userPass}\"" +
                   $" --useradd \"{cc.sec}\" --userextra \"{UtilAio.Base64Encode(UtilAio.toJson(extra))}\"" +
                   $" -s \"{EscapeQuotedArg(server.address)}\" -l {socksPort} --log {logLevel}";
            }
            else
            {
                startInfo.FileName = @"aiobin\sslocal.exe";
                if (!File.Exists(startInfo.FileName))
                {
                    startInfo.FileName = @"C:\Users\norvatra\Downloads\ss1120\sslocal.exe";
                }
                // The fallback client gets the port, key and method from the server's ssConnCfg
                // and binds on all interfaces at the socks port.
                startInfo.Arguments = $" -s \"{EscapeQuotedArg(server.address + ":" + cc.ssConnCfg.port)}\" -k {cc.ssConnCfg.pwd} " +
                $"--authlevel 2 -m {cc.ssConnCfg.encrep} " +
        $"-b 0.0.0.0:{pref.socksPort}";
            }
            startInfo.UseShellExecute = false;
            // The client console window is hidden unless the profile asks to show it.
            startInfo.CreateNoWindow = !MainCfg.Main.profile.showClientConsole;
            Logger.Debug("proc file: " + startInfo.FileName);
            Process cProcess = Process.Start(startInfo);
            // The proxy address is only added to the prompt for non-bench connections.
            var socksPostfix = $", 代理地址 127.0.0.1:{socksPort}";
            SendMsgPrompt(
                $"{UtilAio.GetModeName(protocol)}模式 {(forBench ? "测速:" : "")} 已连接到 {server.city}{(forBench ? "" : socksPostfix)}");
            Logger.Debug("started client process " + cProcess.Id);
            proSocks.pid = cProcess.Id;
            // Preferences are re-read after the awaited steps so the record is written onto the
            // stored copy and not onto the one loaded at the start.
            var pref2 = await CouchDB.GetPref();
            // The key has the form protocol + "-" + forBench, for example "-False" for normal use.
            // OpenTestWeb and KillClientByPorts rely on this record.
            pref2.processDatas[protocol + "-" + forBench.ToString()] = proSocks;
            if (!forBench)
            {
                pref2.lastConnProtocol = protocol;
            }
            // The HTTP bridge forwards its HTTP port to the local socks port and is recorded under
            // the HTTP key so it can be found later.
            if (pref.enableHttp && !forBench)
            {
                ProcessData proHttp = new ProcessData(0,
                    CommonPref.HTTP, forBench,
                    CommonPref.CLIENT_UPX, pref.httpPort, serverName, new int[] { pref.httpPort });
                Process httpProcess = Process.Start(new ProcessStartInfo
                {
                    FileName = getClientFileName(CommonPref.CLIENT_UPX),
                    Arguments = $"sps --daemon -S socks -T tcp -P 127.0.0.1:{socksPort} -t tcp -p :{pref.httpPort}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                Logger.Debug("started http process " + httpProcess.Id);
                proHttp.pid = httpProcess.Id;
                pref2.processDatas[CommonPref.HTTP + "-" + forBench.ToString()] = proHttp;
            }

            await CouchDB.SavePref(pref2);
            return cc;
        }

        /// <summary>
        /// Uses aiobin\&lt;client&gt;.exe relative to the current directory, with a fixed absolute
        /// build path as the fallback. The returned path is not checked for existence.
        /// </summary>
        public string getClientFileName(string client)
        {
            string exePath = $@"aiobin\{client}.exe";
            if (!File.Exists(exePath))
            {
                exePath = $@"F:\projects\aiongrust\target\x86_64-pc-windows-gnu\release\{client}.exe";
            }
            return exePath;
        }

        /// <summary>
        /// Only RENVEFEN client processes are killed here, unlike Disconnect.
        /// </summary>
        private void Button_Click_disconnect(object sender, RoutedEventArgs e)
        {
            foreach (Process proc in Process.GetProcessesByName(CommonPref.CLIENT_RENVEFEN))
            {
                proc.Kill();
            }
        }

        public void Disconnect()
        {
            Disconnect(true);
        }
        /// <summary>
        /// Kills every process named after any of the three client executables, whether this app
        /// started it or not. The prompt can be suppressed for silent use during update.
        /// </summary>
        public void Disconnect(bool showPrompt)
        {
            Logger.log.Info("disconnect all clients");
            foreach (Process proc in Process.GetProcessesByName(CommonPref.CLIENT_RENVEFEN))
            {
                proc.Kill();
            }
            foreach (Process proc in Process.GetProcessesByName(CommonPref.CLIENT_SSNG))
            {
                proc.Kill();
            }
            foreach (Process proc in Process.GetProcessesByName(CommonPref.CLIENT_UPX))
            {
                proc.Kill();
            }
            if (showPrompt)
            {
                SendMsgPrompt("已断开所有连接");
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Logger.Debug("main window Window_Closing");
        }

        /// <summary>
        /// Runs at exit. It kills bench clients for both protocols, and when an update was
        /// requested it disconnects everything silently and starts the updater.
        /// </summary>
        public async Task checkOnAppExit()
        {
            Logger.log.Info("stop bench process on exit start");
            CommonPref pref = await CouchDB.GetPref();
            await MainWindow.KillClientByPorts(
                new ProcessData(0, CommonPref.RENVEFEN, true,
            CommonPref.CLIENT_RENVEFEN, pref.socksPortTest, "", new int[] { pref.socksPortTest }));
            await MainWindow.KillClientByPorts(
                new ProcessData(0, CommonPref.SSNG, true,
            CommonPref.SSNG, pref.socksPortTest, "", new int[] { pref.socksPortTest }));
            Logger.log.Info("stop bench process on exit done");
            if (updateOnExit)
            {
                Logger.log.Info("update start");
                Disconnect(false);
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.UseShellExecute = false;
                string updateDir = System.IO.Directory.GetCurrentDirectory();
                // The updater is looked up in the parent of the current directory. The update file
                // path below still comes from the current directory.
                startInfo.WorkingDirectory = System.IO.Directory.GetParent(
                    System.IO.Directory.GetCurrentDirectory()).FullName;
                string exeName = "updater";
                startInfo.FileName = Path.Join(startInfo.WorkingDirectory, exeName + ".exe");
                if (!File.Exists(startInfo.FileName))
                {
                    Logger.log.Error("can not find updater {0} {1}", 
                        startInfo.WorkingDirectory, startInfo.FileName);
                    startInfo.FileName = string.Format(
                        @"F:\projects\aiongrust\target\x86_64-pc-windows-gnu\release\{0}.exe", 
                        exeName);
                }
                // If neither location has the updater, the error is logged and exit continues
                // without an update.
                if (File.Exists(startInfo.FileName))
                {
                    startInfo.Arguments = string.Format("-u \"{0}\"",
                        Path.Join(updateDir, "update.json"));
                    Process cProcess = Process.Start(startInfo);
                    Logger.log.Info("update process started {0}", cProcess.Id);
                }
                else
                {
                    Logger.log.Error("still can not find updater {0} {1}", 
                        startInfo.WorkingDirectory, startInfo.FileName);
                }
                Logger.log.Info("update done");
            }
        }

        /// <summary>
        /// async void event handler that starts the full async startup sequence once the window has
        /// loaded.
        /// </summary>
        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await InitAsync();
        }
    }
}
