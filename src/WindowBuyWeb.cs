using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using ZenvaRex.src;

namespace ZenvaRex
{
    // shows the purchase page that a BuyRes names
    public class WindowBuyWeb : Window
    {
        readonly WebView2 webView = new WebView2();

        public WindowBuyWeb()
        {
            Title = "购买";
            Content = webView;
            UtilAio.ResizeWindow(this, 1000, 800);
        }

        public void LoadBuy(BuyRes buyRes)
        {
            // new Uri throws on a null or relative url, so pass only a BuyRes that carries a page.
            webView.Source = new Uri(buyRes.url);
        }
    }
}
