// Stands in for the product's root server, which this repo does not hold: accounts, servers, plans,
// orders, subscriptions and connection configs, kept in memory, over JSON on HTTP (HttpListener).
// As a billing stand-in it takes no payments: every order stays unpaid, and only a test's own call
// to MarkPaid marks one paid.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using ZenvaRex.src;

namespace ZenvaRex.Stubs
{
    public class RootServer
    {
        const long DAY = 24L * 3600 * 1000;
        const long GB = 1000L * 1000 * 1000;
        // the period that a sub's bandwidth is counted for
        const long PERIOD = 30 * DAY;
        // the price of one GB a period at level 1
        const double UNIT_PRICE = 0.1;

        class Account
        {
            public string pass;
            public List<RenvefenUserSub> subs = new List<RenvefenUserSub>();
            public List<PayloadRenvefen> orders = new List<PayloadRenvefen>();
        }

        class Data
        {
            public List<ShadowSocksServer> servers;
            public List<RenvefenSubPlan> plans;
            public RenvefenServerCfg serverCfg;
            public UpdateCfg update;
        }

        public readonly string baseUrl;
        readonly HttpListener listener = new HttpListener();
        readonly Data data;
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly object sync = new object();

        public RootServer(string address, int port)
        {
            baseUrl = $"http://{address}:{port}";
            listener.Prefixes.Add(baseUrl + "/");
            data = JsonConvert.DeserializeObject<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Serve);
        }

        public void Stop()
        {
            listener.Close();
        }

        // Only a test calls this: the order is paid, and the user gets the sub that it describes.
        public void MarkPaid(string orderId)
        {
            lock (sync)
            {
                foreach (Account acc in accounts.Values)
                {
                    PayloadRenvefen order = acc.orders.Find(o => o.id == orderId);
                    if (order == null || order.paid)
                    {
                        continue;
                    }
                    order.paid = true;
                    RenvefenUserSub sub = acc.subs.Find(s => s.id == order.subId);
                    if (sub == null)
                    {
                        sub = new RenvefenUserSub { id = order.id, endTs = Now(), durationBandwidth = order.durationBandwidth, bandwidthDurationMs = order.bandwidthDurationMs };
                        acc.subs.Add(sub);
                    }
                    sub.level = Math.Max(sub.level, order.levelNew);
                    sub.endTs += order.timeToExtendMs;
                    sub.durationBandwidth += order.bandwidthToExtend;
                    sub.addtionalBandwidth += order.addtionalBandwidth;
                }
            }
        }

        async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        async Task Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            if (path == "/download")
            {
                await Download(ctx.Response);
                return;
            }
            if (path == "/pay" || path == "/faq")
            {
                Send(ctx.Response, "text/html", path == "/pay" ? PayPage(ctx.Request.QueryString["id"]) :
                    "<h1>FAQ</h1><p>This is the stand-in root server. It takes no payments.</p>");
                return;
            }
            string body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ApiReq req = JsonConvert.DeserializeObject<ApiReq>(body) ?? new ApiReq();
            string json;
            lock (sync)
            {
                json = JsonConvert.SerializeObject(Answer(path, req));
            }
            Send(ctx.Response, "application/json", json);
        }

        static void Send(HttpListenerResponse res, string type, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            res.ContentType = type + "; charset=utf-8";
            res.ContentLength64 = bytes.Length;
            res.OutputStream.Write(bytes);
            res.Close();
        }

        // 16 MB for speed tests
        static async Task Download(HttpListenerResponse res)
        {
            byte[] chunk = new byte[65536];
            res.ContentLength64 = chunk.Length * 256L;
            try
            {
                for (int i = 0; i < 256; i++)
                {
                    await res.OutputStream.WriteAsync(chunk);
                }
                res.Close();
            }
            catch (Exception e) when (e is HttpListenerException || e is IOException)
            {
                // the client stopped reading
            }
        }

        string PayPage(string orderId)
        {
            PayloadRenvefen order = accounts.Values.SelectMany(a => a.orders).FirstOrDefault(o => o.id == orderId);
            if (order == null)
            {
                return "<p>No such order.</p>";
            }
            return $"<h1>Order {WebUtility.HtmlEncode(order.desc)}</h1><p>Price: {order.price:0.00}</p>" +
                "<p>Unpaid: this stand-in of the root server takes no payments.</p>";
        }

        object Answer(string path, ApiReq req)
        {
            switch (path)
            {
                case "/user/register":
                    return Register(req.user);
                case "/user/login":
                    return new AioResult { errCode = Check(req.user) };
                case "/user/resetPass":
                    return ResetPass(req.form);
                case "/user/changePass":
                    return ChangePass(req.user, req.form);
                case "/servers":
                    return new ShadowSocksServers { servers = data.servers };
                case "/plans":
                    return new RenvefenSubPlans { plans = data.plans };
                case "/serverCfg":
                    return data.serverCfg;
                case "/update":
                    return data.update;
            }
            int err = Check(req.user);
            Account acc = err == 0 ? accounts[req.user.userName] : null;
            switch (path)
            {
                case "/user/subs":
                    return new RenvefenUserSubs { subs = acc?.subs ?? new List<RenvefenUserSub>() };
                case "/user/payloads":
                    return new PayloadAiongs { payloads = acc?.orders ?? new List<PayloadRenvefen>() };
                case "/show/newSub":
                    return acc == null ? null : PreviewNew(req.payload);
                case "/show/upgradeSub":
                    return acc == null ? null : PreviewUpgrade(acc, req.sub, req.payload);
                case "/conn":
                    return acc == null ? new RenvefenConnCfg { code = err, desc = "Please log in" } : Conn(acc, req.address);
            }
            if (acc == null)
            {
                return new BuyRes { code = err, desc = "Please log in" };
            }
            switch (path)
            {
                case "/buy/plan":
                    return Order(acc, FromPlan(req.plan));
                case "/buy/newSub":
                    return Order(acc, PreviewNew(req.payload));
                case "/buy/upgradeSub":
                    return Order(acc, PreviewUpgrade(acc, req.sub, req.payload));
                case "/buy/payload":
                    return Pay(acc.orders.Find(o => o.id == req.payload?.id));
            }
            return null;
        }

        static long Now()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        AioResult Register(User user)
        {
            if (string.IsNullOrEmpty(user?.userName) || accounts.ContainsKey(user.userName))
            {
                return new AioResult { errCode = 211 };
            }
            accounts[user.userName] = new Account { pass = user.userPass };
            return new AioResult();
        }

        // 212 unknown user, 213 wrong password
        int Check(User user)
        {
            if (user?.userName == null || !accounts.TryGetValue(user.userName, out Account acc))
            {
                return 212;
            }
            return acc.pass == user.userPass ? 0 : 213;
        }

        // the reset mail goes to the console
        AioResult ResetPass(WebForm form)
        {
            if (form?.userName == null || !accounts.TryGetValue(form.userName, out Account acc))
            {
                return new AioResult { errCode = 212 };
            }
            string newPass = Guid.NewGuid().ToString("N").Substring(0, 10);
            acc.pass = Convert.ToBase64String(Encoding.UTF8.GetBytes(newPass));
            Console.WriteLine($"reset mail to {form.userName}: the new password is {newPass}");
            return new AioResult();
        }

        AioResult ChangePass(User user, WebForm form)
        {
            int err = Check(user);
            if (err == 0)
            {
                accounts[user.userName].pass = form.newPass;
            }
            return new AioResult { errCode = err };
        }

        // level x GB a period x periods
        static double Price(int level, long bandwidth, long ms)
        {
            long periods = (ms + PERIOD - 1) / PERIOD;
            return level * Math.Max(1, bandwidth / GB) * periods * UNIT_PRICE;
        }

        PayloadRenvefen FromPlan(RenvefenSubPlan selected)
        {
            RenvefenSubPlan plan = data.plans.Find(p => p.id == selected?.id);
            if (plan == null)
            {
                return null;
            }
            return new PayloadRenvefen
            {
                desc = plan.name, price = plan.price, levelNew = plan.level, durationBandwidth = plan.durationBandwidth,
                bandwidthDurationMs = PERIOD, timeToExtendMs = plan.durationDays * DAY
            };
        }

        // a new sub that runs until extendToTimeTs, or one period
        PayloadRenvefen PreviewNew(PayloadRenvefen payload)
        {
            if (payload == null || payload.durationBandwidth <= 0)
            {
                return null;
            }
            payload.levelNew = Math.Max(1, payload.levelNew);
            if (payload.bandwidthDurationMs <= 0)
            {
                payload.bandwidthDurationMs = PERIOD;
            }
            payload.timeToExtendMs = payload.extendToTimeTs > Now() ? payload.extendToTimeTs - Now() : payload.bandwidthDurationMs;
            payload.price = Price(payload.levelNew, payload.durationBandwidth, payload.timeToExtendMs);
            payload.desc = $"New sub, level {payload.levelNew}";
            return payload;
        }

        // the price of the sub after the upgrade, less what is left of the sub now, plus the additional bandwidth
        PayloadRenvefen PreviewUpgrade(Account acc, RenvefenUserSub selected, PayloadRenvefen payload)
        {
            RenvefenUserSub sub = acc.subs.Find(s => s.id == selected?.id);
            if (sub == null || payload == null)
            {
                return null;
            }
            long left = Math.Max(0, sub.endTs - Now());
            payload.subId = sub.id;
            payload.levelNew = Math.Max(sub.level, payload.levelNew);
            payload.timeToExtendMs = Math.Max(0, payload.extendToTimeTs - Math.Max(sub.endTs, Now()));
            payload.price = Price(payload.levelNew, sub.durationBandwidth + payload.bandwidthToExtend, left + payload.timeToExtendMs)
                - Price(sub.level, sub.durationBandwidth, left)
                + payload.addtionalBandwidth / GB * UNIT_PRICE;
            payload.desc = $"Upgrade of sub {sub.id}";
            return payload;
        }

        BuyRes Order(Account acc, PayloadRenvefen order)
        {
            if (order == null)
            {
                return new BuyRes { code = 1, desc = "Invalid order" };
            }
            order.id = Guid.NewGuid().ToString("N");
            order.createDate = Now();
            order.paid = false;
            acc.orders.Add(order);
            return Pay(order);
        }

        BuyRes Pay(PayloadRenvefen order)
        {
            if (order == null || order.paid)
            {
                return new BuyRes { code = 2, desc = order == null ? "No such order" : "The order is paid already" };
            }
            return new BuyRes { url = $"{baseUrl}/pay?id={order.id}" };
        }

        RenvefenConnCfg Conn(Account acc, string address)
        {
            if (!acc.subs.Exists(s => s.endTs > Now()))
            {
                return new RenvefenConnCfg { code = 3, desc = "No paid subscription" };
            }
            ShadowSocksServer server = data.servers.Find(s => s.address == address);
            if (server == null)
            {
                return new RenvefenConnCfg { code = 4, desc = "Unknown server" };
            }
            RenvefenConnCfg cc = new RenvefenConnCfg
            {
                sec = Guid.NewGuid().ToString("N"), connTs = Now(), udpValid = true, downloadTestHostname = baseUrl + "/download",
                ssConnCfg = new SsConnCfg { port = 8388, pwd = Guid.NewGuid().ToString("N"), encrep = "aes-256-gcm" }
            };
            cc.serverTuples.Add(new RenvefenConnCfgServerTuple { address = server.address, port = 27018, quicPort = 27019 });
            return cc;
        }
    }
}
