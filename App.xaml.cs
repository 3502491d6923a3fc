using System.Windows;

namespace ZenvaRex
{
    public partial class App : Application
    {
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            // On the thread pool: CouchDB's awaits would otherwise come back to this thread, which waits here.
            Task.Run(() => ZenvaRex.MainWindow.main.checkOnAppExit()).Wait();
        }
    }
}
