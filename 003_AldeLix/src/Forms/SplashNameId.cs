using System.Drawing;
using System.Windows.Forms;

namespace AldeLix.Forms
{
    /// <summary>
    /// Shown on a screen while screens are being identified: the screen's name and its number,
    /// large, at the given place inside the screen's bounds.
    /// </summary>
    public class SplashNameId : Form
    {
        private readonly Label lblName = new Label { AutoSize = true, ForeColor = Color.White, Font = new Font(FontFamily.GenericSansSerif, 28F) };
        private readonly Label lblIndex = new Label { AutoSize = true, ForeColor = Color.White, Font = new Font(FontFamily.GenericSansSerif, 96F, FontStyle.Bold) };

        public SplashNameId(string name, string index, Point location, Rectangle bounds)
        {
            Name = "SplashNameId";
            Text = "SplashNameId";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Color.FromArgb(30, 30, 30);
            lblName.Text = name;
            lblIndex.Text = index;
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, BackColor = BackColor };
            panel.Controls.Add(lblIndex);
            panel.Controls.Add(lblName);
            Controls.Add(panel);
            panel.PerformLayout();
            Size = new Size(System.Math.Max(200, panel.PreferredSize.Width + 20), panel.PreferredSize.Height + 20);
            // The location is relative to the screen, whose bounds place it on the desktop.
            Location = new Point(bounds.X + location.X, bounds.Y + location.Y);
        }

        public void UpdateName(string name)
        {
            lblName.Text = name;
        }
    }
}
