using System.Drawing;
using System.Windows.Forms;

namespace EasySync
{
    /// <summary>
    /// Shows how far a sync has come and one line for each state and table count it reports.
    /// </summary>
    public class ProgressForm : Form
    {
        private ProgressBar progressBar = new ProgressBar { Name = "progressBar", Dock = DockStyle.Top };
        private ListBox lstStatus = new ListBox { Name = "lstStatus", Dock = DockStyle.Fill, IntegralHeight = false };

        public ProgressForm()
        {
            Controls.Add(lstStatus);
            Controls.Add(progressBar);
            ClientSize = new Size(360, 280);
            Text = "Sync";
        }

        public int ProgressValue
        {
            get { return progressBar.Value; }
            set { progressBar.Value = value; }
        }

        public void AddStatus(string status)
        {
            lstStatus.Items.Add(status);
            lstStatus.TopIndex = lstStatus.Items.Count - 1;
        }
    }
}
