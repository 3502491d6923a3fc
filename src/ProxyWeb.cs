using System.IO;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;

namespace ZenvaRex
{
    // a browser that goes through the SOCKS5 proxy of a connected client
    public class ProxyWeb : Window
    {
        public ProxyWeb(int socksPort, string homePageUrl)
        {
            WebView2 webView = new WebView2();
            // its own user data folder: a folder's browser arguments are fixed by the first window that uses it
            webView.CreationProperties = new CoreWebView2CreationProperties
            {
                AdditionalBrowserArguments = "--proxy-server=socks5://127.0.0.1:" + socksPort,
                UserDataFolder = Path.GetFullPath("data/proxyweb-" + socksPort)
            };
            webView.Source = new Uri(homePageUrl);
            Content = webView;
        }
    }
}
