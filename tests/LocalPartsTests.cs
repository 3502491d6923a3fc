/*
 * Tests parts that work without the server: CouchDB keeping CommonPref in ./data/CommonPref.db,
 * reading cfg.yaml into a MainCfg, size formatting and URI resolution. The assembly attribute
 * turns off parallel execution for every test class, because these tests and HttpServiceTests
 * share the ./data folder and the static HttpService.rootUrl.
 */
using ZenvaRex;
using ZenvaRex.src;

// the tests share ./data and HttpService.rootUrl
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenvaRex.Tests
{
    public class LocalPartsTests
    {
        [Fact]
        public async Task CouchDBKeepsPrefThroughItsFile()
        {
            // Removing ./data makes GetPref start with no file, showing that it returns defaults
            // and creates the file.
            if (Directory.Exists("./data"))
            {
                Directory.Delete("./data", true);
            }
            CommonPref fresh = await CouchDB.GetPref();
            Assert.Null(fresh.user);
            Assert.Empty(fresh.processDatas);
            Assert.True(File.Exists("./data/CommonPref.db"));

            fresh.user = new User { userName = "ann", userPass = UtilAio.Base64Encode("pw") };
            fresh.processDatas["renvefen-False"] = new ProcessData(42, CommonPref.RENVEFEN, false, CommonPref.CLIENT_RENVEFEN, 1080, "City", new[] { 1080, 1081 });
            await CouchDB.SavePref(fresh);

            CommonPref back = await CouchDB.GetPref();
            Assert.Equal("ann", back.user.userName);
            ProcessData pd = back.processDatas["renvefen-False"];
            Assert.Equal(42, pd.pid);
            Assert.Equal(CommonPref.CLIENT_RENVEFEN, pd.exeName);
            Assert.Equal(new[] { 1080, 1081 }, pd.ports);
            Assert.Equal("City", pd.serverName);
            Assert.Equal(1080, pd.socksPort);
        }

        [Fact]
        public void ShippedCfgGivesItsNamedProfile()
        {
            MainCfg cfg = UtilAio.ReadFromYaml<MainCfg>("cfg.yaml");
            CfgProfile profile = cfg.profiles[cfg.profileName];
            Assert.Equal("web/index.html", profile.mainUrl);
            Assert.Equal("file", profile.mainUrlScheme);
            Assert.StartsWith("http://127.0.0.1:", profile.rootUrl);
            // A missing yaml file yields null instead of an exception.
            Assert.Null(UtilAio.ReadFromYaml<MainCfg>("cfg.debug.missing.yaml"));
        }

        [Fact]
        public void ReadableSizeUsesDecimalUnits()
        {
            Assert.Equal("999 B", UtilAio.getReadableSize(999));
            // Units step by 1000, so 1,500,000,000 bytes is "1.5 GB", and a negative size keeps
            // its sign.
            Assert.Equal("1.5 GB", UtilAio.getReadableSize(1500L * 1000 * 1000));
            Assert.Equal("-2 MB", UtilAio.getReadableSize(-2000L * 1000));
        }

        [Fact]
        public void GetUriResolvesFilesBesideTheProgram()
        {
            Uri file = UtilAio.GetUri("web/index.html", "file");
            Assert.True(file.IsFile);
            // A relative path with the file scheme is resolved against AppContext.BaseDirectory,
            // not the working directory.
            Assert.Equal(Path.Combine(AppContext.BaseDirectory, "web", "index.html"), file.LocalPath);
            Assert.Equal("https://example.com/faq", UtilAio.GetUri("example.com/faq", "https").ToString());
        }
    }
}
