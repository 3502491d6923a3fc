/*
 * Exercises HttpService calls end to end against a RootServer from the stub alias, listening on a
 * free loopback port. StandInServer is an xUnit class fixture: it is built once for
 * HttpServiceTests, starts the server, points the static HttpService.rootUrl at it, and is
 * disposed after the class's last test. Each test first registers a fresh user through LoggedIn,
 * which also stores that user in the saved CommonPref. Orders count as paid only when a test calls
 * server.MarkPaid with the order id, and the tests never follow the payment url.
 */
extern alias stub;

using System.Net;
using System.Net.Sockets;
using ZenvaRex.src;
using RootServer = stub::ZenvaRex.Stubs.RootServer;

namespace ZenvaRex.Tests
{
    // the stand-in root server on a free loopback port, with HttpService.rootUrl pointed at it
    public class StandInServer : IDisposable
    {
        public readonly RootServer server;

        public StandInServer()
        {
            // Binding port 0 lets the operating system choose an unused port. The listener is
            // stopped right after its port is read so that RootServer can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new RootServer("127.0.0.1", port);
            server.Start();
            // rootUrl is static, so this one assignment redirects every HttpService call in every
            // test that runs while the fixture is alive.
            HttpService.rootUrl = server.baseUrl;
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class HttpServiceTests : IClassFixture<StandInServer>
    {
        readonly RootServer server;

        public HttpServiceTests(StandInServer standIn)
        {
            server = standIn.server;
        }

        // registers a new user and logs it in as successLogin does
        static async Task<User> LoggedIn()
        {
            // A 32-hex-digit Guid name without hyphens keeps each test's registration distinct on
            // the shared server. userPass holds the Base64 form, which is the form every login in
            // these tests sends.
            User user = new User { userName = Guid.NewGuid().ToString("N"), userPass = UtilAio.Base64Encode("secret") };
            Assert.True((await HttpService.registerUser(user)).isSuccess());
            // The user is written into the stored pref as well, because ChangePass below gets only
            // the new password, yet its effect shows on this user's login.
            CommonPref pref = await CouchDB.GetPref();
            pref.user = user;
            await CouchDB.SavePref(pref);
            return user;
        }

        [Fact]
        public async Task RegisterThenLogin()
        {
            User user = await LoggedIn();
            Assert.True((await HttpService.login(user)).isSuccess());
            // After a good login, a wrong password for a real name must give errCode 213, and an
            // unknown name must give 212.
            Assert.Equal(213, (await HttpService.login(new User { userName = user.userName, userPass = UtilAio.Base64Encode("wrong") })).errCode);
            Assert.Equal(212, (await HttpService.login(new User { userName = "nobody", userPass = user.userPass })).errCode);
            Assert.False((await HttpService.registerUser(user)).isSuccess());
            Assert.Equal(212, (await HttpService.SendResetPass(new WebForm { userName = "nobody" })).errCode);
            // A reset for a known user succeeds and invalidates the old password, which the last
            // assertion checks.
            Assert.True((await HttpService.SendResetPass(new WebForm { userName = user.userName })).isSuccess());
            Assert.Equal(213, (await HttpService.login(user)).errCode);
        }

        [Fact]
        public async Task UnreachableServerGivesNull()
        {
            string s = HttpService.rootUrl;
            // Nothing listens on loopback port 1, so the connection fails and login must return
            // null rather than throw. The finally block restores the fixture url for later tests.
            HttpService.rootUrl = "http://127.0.0.1:1";
            try
            {
                Assert.Null(await HttpService.login(new User()));
            }
            finally
            {
                HttpService.rootUrl = s;
            }
        }

        [Fact]
        public async Task ChangePassThenLoginWithTheNewOne()
        {
            User user = await LoggedIn();
            string newPass = UtilAio.Base64Encode("newer");
            Assert.True((await HttpService.ChangePass(new WebForm { newPass = newPass })).isSuccess());
            Assert.Equal(213, (await HttpService.login(user)).errCode);
            Assert.True((await HttpService.login(new User { userName = user.userName, userPass = newPass })).isSuccess());
        }

        [Fact]
        public async Task ServersAndPlansListed()
        {
            await LoggedIn();
            Assert.NotEmpty((await HttpService.RefreshServers()).servers);
            Assert.NotEmpty((await HttpService.RefreshSubPlans()).plans);
        }

        [Fact]
        public async Task BoughtPlanShowsAmongPayloads()
        {
            User user = await LoggedIn();
            RenvefenSubPlan plan = (await HttpService.RefreshSubPlans()).plans[0];
            BuyRes res = await HttpService.BuyPlan(user, plan);
            Assert.Equal(0, res.code);
            Assert.NotNull(res.url);
            // Assert.Single also returns the one element, since a fresh user has exactly the order
            // just bought.
            PayloadRenvefen order = Assert.Single((await HttpService.RefreshUserPayloads()).payloads);
            Assert.Equal(plan.price, order.price);
            Assert.False(order.paid);
            // Paying an unpaid order hands back the same url that BuyPlan returned.
            Assert.Equal(res.url, (await HttpService.PayPayload(order)).url);
            Assert.NotEqual(0, (await HttpService.BuyPlan(new User { userName = "nobody" }, plan)).code);
        }

        [Fact]
        public async Task ConnectionNeedsAPaidSub()
        {
            User user = await LoggedIn();
            string address = (await HttpService.RefreshServers()).servers[0].address;
            // With no paid subscription, the connection is refused with a nonzero code and a
            // description.
            RenvefenConnCfg refused = await HttpService.connRenvefen(user, address, false, CommonPref.RENVEFEN);
            Assert.NotEqual(0, refused.code);
            Assert.NotNull(refused.desc);

            await HttpService.BuyPlan(user, (await HttpService.RefreshSubPlans()).plans[0]);
            PayloadRenvefen order = (await HttpService.RefreshUserPayloads()).payloads[0];
            server.MarkPaid(order.id);

            RenvefenConnCfg cc = await HttpService.connRenvefen(user, address, true, CommonPref.RENVEFEN);
            Assert.Equal(0, cc.code);
            Assert.NotEmpty(cc.serverTuples);
            // The download test host is served from the same root url the tests point at.
            Assert.StartsWith(HttpService.rootUrl, cc.downloadTestHostname);
            RenvefenUserSub sub = Assert.Single((await HttpService.RefreshUserSubs()).subs);
            Assert.Equal(order.durationBandwidth, sub.durationBandwidth);
            Assert.True(sub.endTs > UtilAio.GetCurrentTs());
            // Once the order is paid, paying it again gives a nonzero code.
            Assert.NotEqual(0, (await HttpService.PayPayload(order)).code);
        }

        [Fact]
        public async Task NewSubAndUpgradePreviews()
        {
            User user = await LoggedIn();
            // Decimal gigabyte: 10^9 bytes, so 50 * gb is 50,000,000,000.
            long gb = 1000L * 1000 * 1000;
            PayloadRenvefen wanted = new PayloadRenvefen { levelNew = 2, durationBandwidth = 50 * gb, bandwidthDurationMs = 30 * UtilAio.TIME_ONE_DAY_MS };
            PayloadRenvefen shown = await HttpService.NewSubForShow(user, wanted);
            Assert.Equal(2, shown.levelNew);
            Assert.Equal(30 * UtilAio.TIME_ONE_DAY_MS, shown.timeToExtendMs);
            Assert.True(shown.price > 0);

            Assert.Equal(0, (await HttpService.NewSubToBuy(user, wanted)).code);
            server.MarkPaid((await HttpService.RefreshUserPayloads()).payloads[0].id);
            RenvefenUserSub sub = (await HttpService.RefreshUserSubs()).subs[0];

            // Asking for level 1 while the sub is at level 2 still previews level 2.
            // extendToTimeTs one day past sub.endTs gives a timeToExtendMs of exactly one day.
            PayloadRenvefen more = new PayloadRenvefen { levelNew = 1, bandwidthToExtend = 10 * gb, extendToTimeTs = sub.endTs + UtilAio.TIME_ONE_DAY_MS };
            PayloadRenvefen upgrade = await HttpService.UpgradeSubForShow(user, sub, more);
            Assert.Equal(2, upgrade.levelNew);
            Assert.Equal(UtilAio.TIME_ONE_DAY_MS, upgrade.timeToExtendMs);
            Assert.Equal(10 * gb, upgrade.bandwidthToExtend);
            Assert.True(upgrade.price > 0);
            // An unknown sub id makes the upgrade preview return null.
            Assert.Null(await HttpService.UpgradeSubForShow(user, new RenvefenUserSub { id = "none" }, more));
        }
    }
}
