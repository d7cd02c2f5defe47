using System;
using System.Windows.Forms;

namespace AldeLix.Helpers
{
    /// <summary>The tray icon's menu: log out and exit.</summary>
    public class ContextMenus
    {
        public event EventHandler LogOutClicked;

        public event EventHandler ExitClicked;

        public ContextMenuStrip Create()
        {
            var menu = new ContextMenuStrip();
            var logOut = new ToolStripMenuItem("Log out");
            logOut.Click += (s, e) => LogOutClicked?.Invoke(s, e);
            var exit = new ToolStripMenuItem("Exit");
            exit.Click += (s, e) => ExitClicked?.Invoke(s, e);
            menu.Items.Add(logOut);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit);
            return menu;
        }
    }
}
