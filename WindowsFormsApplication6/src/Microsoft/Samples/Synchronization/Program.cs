/*
 * Starts the Windows Forms app, copying the MainServer and RemoteServer connection strings from
 * the app settings into the static Settings before Form1 runs.
 */
using System.Windows.Forms;
using Sync.Library;
using System.Configuration;

namespace Microsoft.Samples.Synchronization
{
    static class Program
    {
        static void Main(string[] args)
        {
          
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These must be set before Application.Run, because later database code reads
            // Settings.ConnStringMain.
            Settings.ConnStringMain = ConfigurationManager.AppSettings["MainServer"];
            Settings.ConnStringRemote = ConfigurationManager.AppSettings["RemoteServer"];

            Application.Run(new WindowsFormsApplication6.Form1());
        }
    }
}
