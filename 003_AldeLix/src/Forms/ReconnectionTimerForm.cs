using System;
using System.Drawing;
using System.Windows.Forms;

namespace AldeLix.Forms
{
    /// <summary>
    /// Shown from the tray while the gateway is unreachable: the time left until the next attempt.
    /// OK tries now, No keeps waiting, Abort ends the agent.
    /// </summary>
    public class ReconnectionTimerForm : Form
    {
        private readonly Label lblTime = new Label { AutoSize = false, TextAlign = ContentAlignment.MiddleCenter };
        private readonly Timer timer = new Timer { Interval = 1000 };
        private TimeSpan left;

        public ReconnectionTimerForm(TimeSpan timeLeft)
        {
            Text = "The gateway is not reachable";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(360, 120);
            left = timeLeft;
            lblTime.SetBounds(10, 10, 340, 50);
            var now = new Button { Text = "Reconnect now", DialogResult = DialogResult.OK };
            var wait = new Button { Text = "Wait", DialogResult = DialogResult.No };
            var exit = new Button { Text = "Exit", DialogResult = DialogResult.Abort };
            now.SetBounds(10, 75, 110, 28);
            wait.SetBounds(125, 75, 110, 28);
            exit.SetBounds(240, 75, 110, 28);
            Controls.AddRange(new Control[] { lblTime, now, wait, exit });
            AcceptButton = now;
            CancelButton = wait;
            ShowTime();
            timer.Tick += (s, e) =>
            {
                left = left > TimeSpan.FromSeconds(1) ? left - TimeSpan.FromSeconds(1) : TimeSpan.Zero;
                ShowTime();
            };
            timer.Start();
            FormClosed += (s, e) => timer.Dispose();
        }

        private void ShowTime()
        {
            lblTime.Text = $"Next attempt to reach the gateway in {(int)left.TotalMinutes:00}:{left.Seconds:00}";
        }

        public static DialogResult? Show(TimeSpan timeLeft)
        {
            using (var form = new ReconnectionTimerForm(timeLeft))
            {
                return form.ShowDialog();
            }
        }
    }
}
