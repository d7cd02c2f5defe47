using System.Drawing;
using System.Windows.Forms;

namespace AldeLix.Forms
{
    /// <summary>Shown while the agent loads its screens: the agent's version and the step in progress.</summary>
    public class LoadingSplash : Form
    {
        private readonly Label lblVersion = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Label lblStep = new Label { Dock = DockStyle.Top, Height = 30, TextAlign = ContentAlignment.MiddleCenter };
        private readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom, Maximum = 5 };

        public LoadingSplash()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            Size = new Size(360, 100);
            Controls.Add(progress);
            Controls.Add(lblStep);
            Controls.Add(lblVersion);
        }

        public void AdvanceVersion()
        {
            lblVersion.Text = string.Format(Maw.Domain.Core.Constants.Desktop.DesktopConstants.DesktopClientNameWithVersion,
                Services.ClientControl.ClientService.GetClientVersion());
            Step();
        }

        public void AdvanceStep(string step)
        {
            lblStep.Text = step;
            Step();
        }

        private void Step()
        {
            if (progress.Value < progress.Maximum) progress.Value++;
        }
    }
}
