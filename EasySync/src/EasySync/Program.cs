using System.Configuration;
using System.Windows.Forms;
using Sync.Library;

namespace EasySync
{
    static class Program
    {
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Settings must be filled before the form runs.
            Settings.ConnStringMain = ConfigurationManager.AppSettings["MainServer"];
            Settings.ConnStringRemote = ConfigurationManager.AppSettings["RemoteServer"];

            Application.Run(new SyncForm());
        }
    }
}
