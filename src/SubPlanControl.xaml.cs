/*
 * A WPF control whose buy click gets the current user, sends it with the assigned plan to
 * HttpService.BuyPlan, and shows the result in a new WindowBuyWeb.
 */
using ZenvaRex.src;
using System;
using System.Windows.Controls;

namespace ZenvaRex
{
    /// <summary>
    /// Interaction logic for SubPlanControl.xaml
    /// </summary>
    public partial class SubPlanControl : UserControl
    {
        /// <summary>
        /// Set by the code that creates the control; the buy handler passes it to BuyPlan
        /// unchanged.
        /// </summary>
        public RenvefenSubPlan plan;

        public SubPlanControl()
        {
            InitializeComponent();
        }

        private async void Button_Click_buy(object sender, System.Windows.RoutedEventArgs e)
        {
            var user = await CouchDB.GetUser();
            BuyRes r = await HttpService.BuyPlan(user, plan);
            // A null result opens no window.
            if (r == null)
            {
                return;
            }
            WindowBuyWeb w = new WindowBuyWeb();
            w.Show();
            w.LoadBuy(r);
        }
    }
}
