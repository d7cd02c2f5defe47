using System.Drawing;
using System.Windows.Forms;

namespace AldeLix.Forms
{
    /// <summary>A borderless window behind the content of a screen, showing the screen's background image stretched.</summary>
    public class BackgroundImageForm : Form
    {
        public BackgroundImageForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            BackColor = Color.Black;
            BackgroundImageLayout = ImageLayout.Stretch;
            WindowState = FormWindowState.Maximized;
        }
    }
}
