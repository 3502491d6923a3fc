/*
 * Stores one object per type as a file under ./data, named by the type's Name plus ".db", holding
 * the object's JSON encoded in Base64. SaveCommonOdb replaces that file and GetCommonOdb reads it
 * back, returning the default value when no file exists. The static getters build on this: they
 * load a settings or stats object, and on a miss they create a new instance and save it at once,
 * so later reads find the file. Access goes through one lazily created shared instance.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using ZenvaRex.src;
using static ZenvaRex.src.UtilAio;

namespace ZenvaRex
{
    class CouchDB
    {
        private static CouchDB cdb;

        /// <summary>
        /// Returns the shared instance, creating it on the first call.
        /// </summary>
        public static CouchDB GetCouchDB()
        {
            if (cdb == null) { cdb = new CouchDB(); }
            return cdb;
        }

        // CDB is a market place for all saved stuff
        public async Task SaveCommonOdb<T>(T obj)
        {
            // Only the short type name is used, so types sharing a Name, such as List<int> and
            // List<string> (both List`1), map to the same file.
            var key = typeof(T).Name;
            string filePath = "./data/" + key + ".db";

            string directoryPath = Path.GetDirectoryName(filePath);

            // make sure the directory exists
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            var strObj = Base64Encode(toJson(obj));

            // Both branches leave the file holding exactly strObj, so an existing file is
            // replaced, not appended to.
            if (!File.Exists(filePath))
            {
                using StreamWriter sw = File.CreateText(filePath);
                await sw.WriteAsync(strObj);
            } else
            {
                await File.WriteAllTextAsync(filePath, strObj);
            }

        }

        public async Task<T> GetCommonOdb<T>()
        {
            var key = typeof(T).Name;
            string filePath = "./data/" + key + ".db";

            if (File.Exists(filePath))
            {
                return FromJson<T>(Base64Decode(await File.ReadAllTextAsync(filePath)));
            }
            // For reference types this is null, which the getters below test to decide whether to
            // create a default.
            return default(T);            
        }

        public static async Task<CommonPref> GetPref()
        {
            var cdb = GetCouchDB();
            var cp = await cdb.GetCommonOdb<CommonPref>();
            if (null == cp)
            {
                cp = new CommonPref();
                await cdb.SaveCommonOdb(cp);
            }
            return cp;
        }

        public static async Task SavePref(CommonPref cp)
        {           
            await GetCouchDB().SaveCommonOdb(cp);
        }

        public static async Task<User> GetUser()
        {
            var cp = await GetPref();
            return cp.user;
        }

        public static async Task<RenvefenServerCfg> GetServerCfg()
        {
            var cdb = GetCouchDB();
            var cp = await cdb.GetCommonOdb<RenvefenServerCfg>();
            if (null == cp)
            {
                cp = new RenvefenServerCfg();
                await cdb.SaveCommonOdb(cp);
            }
            return cp;
        }

        public static async Task<ServerStats> GetServerStatsDict()
        {
            var cp = await GetCouchDB().GetCommonOdb<ServerStats>();
            if (null == cp)
            {
                cp = new ServerStats();
                // Saving the fresh instance right away means the next read loads it instead of
                // creating another.
                await SaveServerStats(cp);
            }
            return cp;
        }

        public static async Task SaveServerStats(ServerStats s)
        {
            await GetCouchDB().SaveCommonOdb(s);
        }

    }
}
