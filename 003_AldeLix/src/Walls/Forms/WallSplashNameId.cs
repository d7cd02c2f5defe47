/*
 * Shows a borderless, topmost overlay with a client IP and a large ID, covering a given screen
 * rectangle. The constructor builds the controls, fills in the texts, sizes the form and then
 * centers the ID panel. The form's back color equals its TransparencyKey, so its own background is
 * see-through.
 */
using log4net;

using AldeLix.Walls.Helpers;

using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace AldeLix.Walls.Forms
{
    public class WallSplashNameId : System.Windows.Forms.Form
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private IContainer components;
        private Label ClientIp;
        private Label lblWindowsID;
        private Panel panel1;
        private PictureBox picLogo;
        private System.Windows.Forms.Timer timer1;
        private TableLayoutPanel tableLayoutPanel1;

        public WallSplashNameId()
        {
        }

        public WallSplashNameId(string clientIp, string id, Rectangle bounds)
        {
            // This call has to come first because it creates the controls that the following lines
            // assign.
            InitializeComponent();

            ClientIp.Text = clientIp;
            lblWindowsID.Text = id;
            Location = bounds.Location;

            SetFontSize();
            // SetBounds must run before SetPanelBounds, which reads the form's final Size and the
            // size of the fill-docked panel.
            SetBounds(bounds);
            SetPanelBounds();

            lblWindowsID.TextAlign = ContentAlignment.MiddleCenter;
        }
        
        private void SetFontSize()
        {
            // Replaces the bold 65-point font set in InitializeComponent with a regular font of
            // the same size.
            ClientIp.Font = new System.Drawing.Font("Microsoft Sans Serif", 65F);
        }

        private void SetPanelBounds()
        {
            // Centers the table inside the panel. With the designer sizes this gives (1612 - 976)
            // / 2 = 318 pixels from the left.
            tableLayoutPanel1.Left = (panel1.Width - tableLayoutPanel1.Width) / 2;
            tableLayoutPanel1.Top = (panel1.Height - tableLayoutPanel1.Height) / 2;

            // Places the logo 60 pixels from the left and 225 pixels above the form's bottom edge.
            picLogo.Location = new Point(60, Size.Height - 225);
        }

        private void SetBounds(Rectangle bounds)
        {
            Width = bounds.Width;
            Height = bounds.Height;
        }

        private void panel1_Paint(object sender, PaintEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(WallSplashNameId));
            ClientIp = new Label();
            lblWindowsID = new Label();
            panel1 = new Panel();
            picLogo = new PictureBox();
            tableLayoutPanel1 = new TableLayoutPanel();
            timer1 = new System.Windows.Forms.Timer(components);
            panel1.SuspendLayout();
            ((ISupportInitialize)picLogo).BeginInit();
            tableLayoutPanel1.SuspendLayout();
            SuspendLayout();

            ClientIp.AutoSize = true;
            ClientIp.BackColor = Color.Transparent;
            ClientIp.Font = new System.Drawing.Font("Microsoft Sans Serif", 65F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(177)));
            ClientIp.ForeColor = Color.LightSkyBlue;
            ClientIp.Location = new Point(0, 0);
            ClientIp.Margin = new Padding(4, 0, 4, 0);
            ClientIp.Name = "ClientIp";
            ClientIp.Size = new Size(491, 124);
            ClientIp.TabIndex = 0;
            ClientIp.Text = "Client Ip:";
            ClientIp.TextAlign = ContentAlignment.MiddleCenter;

            lblWindowsID.BackColor = Color.LightSkyBlue;
            lblWindowsID.Dock = DockStyle.Fill;
            lblWindowsID.Font = new System.Drawing.Font("Microsoft Sans Serif", 249.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(177)));
            lblWindowsID.Location = new Point(4, 0);
            lblWindowsID.Margin = new Padding(4, 0, 4, 0);
            lblWindowsID.Name = "lblWindowsID";
            tableLayoutPanel1.SetRowSpan(lblWindowsID, 2);
            lblWindowsID.Size = new Size(968, 636);
            lblWindowsID.TabIndex = 1;
            lblWindowsID.Text = "1";
            lblWindowsID.TextAlign = ContentAlignment.MiddleCenter;

            panel1.AutoSize = true;
            panel1.Controls.Add(picLogo);
            panel1.Controls.Add(tableLayoutPanel1);
            panel1.Dock = DockStyle.Fill;
            panel1.Location = new Point(0, 0);
            panel1.Margin = new Padding(4);
            panel1.Name = "panel1";
            panel1.Size = new Size(1612, 970);
            panel1.TabIndex = 4;
            panel1.Paint += new PaintEventHandler(panel1_Paint);

            picLogo.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            picLogo.BackColor = Color.Transparent;
            picLogo.BackgroundImage = (Image)resources.GetObject("picLogo.BackgroundImage");
            picLogo.Location = new Point(4, 762);
            picLogo.Margin = new Padding(4);
            picLogo.Name = "picLogo";
            picLogo.Size = new Size(640, 166);
            picLogo.SizeMode = PictureBoxSizeMode.AutoSize;
            picLogo.TabIndex = 2;
            picLogo.TabStop = false;

            tableLayoutPanel1.BackColor = Color.LightSkyBlue;
            tableLayoutPanel1.ColumnCount = 1;
            tableLayoutPanel1.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tableLayoutPanel1.Controls.Add(lblWindowsID, 0, 0);
            tableLayoutPanel1.Location = new Point(289, 39);
            tableLayoutPanel1.Margin = new Padding(4);
            tableLayoutPanel1.Name = "tableLayoutPanel1";
            tableLayoutPanel1.RowCount = 2;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 80F));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 20F));
            tableLayoutPanel1.Size = new Size(976, 636);
            tableLayoutPanel1.TabIndex = 0;

            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.FromArgb(0, 192, 0);
            ClientSize = new Size(1612, 970);
            Controls.Add(ClientIp);
            Controls.Add(panel1);
            ForeColor = Color.White;
            FormBorderStyle = FormBorderStyle.None;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Margin = new Padding(4);
            Name = "SplashNameId";
            ShowInTaskbar = false;
            SizeGripStyle = SizeGripStyle.Hide;
            StartPosition = FormStartPosition.Manual;
            Text = "SplashNameId";
            TopMost = true;
            TransparencyKey = Color.FromArgb(0, 192, 0);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ((ISupportInitialize)picLogo).EndInit();
            tableLayoutPanel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
