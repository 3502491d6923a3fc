using System.IO;
using System.Text;
using System.Windows;
using Newtonsoft.Json;
using YamlDotNet.Serialization;

namespace ZenvaRex.src
{
    public static class UtilAio
    {
        /// <summary>
        /// 86,400,000.
        /// </summary>
        public const long TIME_ONE_DAY_MS = 24L * 3600 * 1000;

        public static string Base64Encode(string plain)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));
        }

        public static string Base64Decode(string encoded)
        {
            // Throws FormatException on text that is not Base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        public static string toJson(object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        public static T FromJson<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        // path is relative to the program's folder; a missing file gives null
        public static T ReadFromYaml<T>(string path) where T : class
        {
            string fullPath = Path.Combine(AppContext.BaseDirectory, path);
            if (!File.Exists(fullPath))
            {
                return null;
            }
            // The default deserializer needs YAML keys that match member names exactly, and it
            // throws on a key with no matching member.
            return new DeserializerBuilder().Build().Deserialize<T>(File.ReadAllText(fullPath));
        }

        public static void ResizeWindow(Window window, double width, double height)
        {
            // Clamped to the work area so the window fits on screen. CenterWindow relies on these
            // values, since the default NaN would make Left and Top NaN.
            window.Width = Math.Min(width, SystemParameters.WorkArea.Width);
            window.Height = Math.Min(height, SystemParameters.WorkArea.Height);
        }

        public static void CenterWindow(Window window)
        {
            // For example, a work area 1920 wide from 0 and a window 1000 wide give Left 460.
            window.Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - window.Width) / 2;
            window.Top = SystemParameters.WorkArea.Top + (SystemParameters.WorkArea.Height - window.Height) / 2;
        }

        // scheme "file": url is a path relative to the program's folder
        public static Uri GetUri(string url, string scheme)
        {
            if (scheme == "file")
            {
                // An absolute path gives a file URI.
                return new Uri(Path.Combine(AppContext.BaseDirectory, url));
            }
            return new Uri(scheme + "://" + url);
        }

        public static Task Sleep(int ms)
        {
            return Task.Delay(ms);
        }

        public static long GetCurrentTs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        // decimal units, as the GB factors of 1000^3 elsewhere
        public static string getReadableSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB" };
            double size = bytes;
            int unit = 0;
            // Math.Abs lets negative sizes scale too. Scaling stops at PB, so larger values show
            // as many PB.
            while (Math.Abs(size) >= 1000 && unit < units.Length - 1)
            {
                size /= 1000;
                unit++;
            }
            // Invariant culture keeps "." as the decimal point on every locale. For example,
            // 1,500,000 gives "1.5 MB" and 999 gives "999 B".
            return size.ToString(unit == 0 ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture) + " " + units[unit];
        }

        public static string GetModeName(string protocol)
        {
            if (protocol == CommonPref.RENVEFEN)
            {
                return "Renvefen";
            }
            if (protocol == CommonPref.SSNG)
            {
                return "SSNG";
            }
            // Any other protocol string is shown unchanged.
            return protocol;
        }
    }
}
