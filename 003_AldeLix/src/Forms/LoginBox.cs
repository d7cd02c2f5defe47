using System;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AldeLix.Services.Auth;
using AldeLix.Services.Singletones.SettingsService;

namespace AldeLix.Forms
{
    /// <summary>
    /// The login box: the gateway's address and this machine's location name, then the user's
    /// e-mail and password. A successful login stores the token (auth.json) and closes with OK;
    /// an account can also be registered from here.
    /// </summary>
    public class LoginBox : Form
    {
        private readonly TextBox txtGatewayIp = new TextBox();
        private readonly NumericUpDown numGatewayPort = new NumericUpDown { Minimum = 0, Maximum = 65535 };
        private readonly CheckBox chkHttps = new CheckBox { Text = "HTTPS" };
        private readonly TextBox txtLocation = new TextBox();
        private readonly TextBox txtEmail = new TextBox();
        private readonly TextBox txtPassword = new TextBox { UseSystemPasswordChar = true };
        private readonly Button btnLogin = new Button { Text = "Log in" };
        private readonly Button btnRegister = new Button { Text = "Register" };
        private readonly Button btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        private readonly Label lblError = new Label { ForeColor = Color.Firebrick, AutoSize = false };

        public LoginBox()
        {
            Text = Maw.Domain.Core.Constants.Desktop.DesktopConstants.DesktopClientName + " - log in";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 300);
            AcceptButton = btnLogin;
            CancelButton = btnCancel;

            var config = SettingsService.Instance.Config;
            txtGatewayIp.Text = config.GatewayIp;
            numGatewayPort.Value = Math.Max(0, Math.Min(65535, config.GatewayPort));
            chkHttps.Checked = config.UseHttpsConnection;
            txtLocation.Text = config.LocationName;

            var top = 15;
            AddRow("Gateway address", txtGatewayIp, ref top);
            AddRow("Gateway port", numGatewayPort, ref top);
            chkHttps.Location = new Point(130, top - 5);
            Controls.Add(chkHttps);
            top += 25;
            AddRow("Location name", txtLocation, ref top);
            AddRow("E-mail", txtEmail, ref top);
            AddRow("Password", txtPassword, ref top);
            lblError.SetBounds(15, top, 350, 40);
            Controls.Add(lblError);
            top += 45;
            btnLogin.SetBounds(15, top, 110, 28);
            btnRegister.SetBounds(135, top, 110, 28);
            btnCancel.SetBounds(255, top, 110, 28);
            Controls.AddRange(new Control[] { btnLogin, btnRegister, btnCancel });

            btnLogin.Click += async (s, e) => await LoginAsync();
            btnRegister.Click += async (s, e) => await RegisterAsync();
        }

        private void AddRow(string caption, Control input, ref int top)
        {
            Controls.Add(new Label { Text = caption, Location = new Point(15, top + 3), AutoSize = true });
            input.SetBounds(130, top, 235, 23);
            Controls.Add(input);
            top += 32;
        }

        /// <summary>Shows the box modally; OK once a token is stored.</summary>
        public static new DialogResult? Show()
        {
            using (var box = new LoginBox())
            {
                return box.ShowDialog();
            }
        }

        /// <summary>Saves the address and location when they changed and are valid; shows the problems otherwise.</summary>
        private bool SaveSettings()
        {
            var current = SettingsService.Instance.Config;
            var config = current.Clone();
            config.GatewayIp = txtGatewayIp.Text.Trim();
            config.GatewayPort = (int)numGatewayPort.Value;
            config.UseHttpsConnection = chkHttps.Checked;
            config.LocationName = txtLocation.Text.Trim();
            var errors = config.Validate(new ValidationContext(config)).ToList();
            if (errors.Any())
            {
                lblError.Text = string.Join(" ", errors.Select(r => r.ErrorMessage));
                return false;
            }
            if (config.GatewayIp != current.GatewayIp || config.GatewayPort != current.GatewayPort
                || config.UseHttpsConnection != current.UseHttpsConnection || config.LocationName != current.LocationName)
            {
                SettingsService.ReWriteConfig(config);
            }
            return true;
        }

        private async System.Threading.Tasks.Task LoginAsync()
        {
            lblError.Text = string.Empty;
            if (!SaveSettings()) return;
            SetBusy(true);
            try
            {
                var result = await AuthenticationManager.Login(txtEmail.Text.Trim(), txtPassword.Text);
                if (result.Success)
                {
                    new TokenManager().RefreshToken(result.Token);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                lblError.Text = result.Error;
            }
            catch (Exception ex)
            {
                lblError.Text = ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private async System.Threading.Tasks.Task RegisterAsync()
        {
            lblError.Text = string.Empty;
            if (!SaveSettings()) return;
            SetBusy(true);
            try
            {
                var result = await AuthenticationManager.Register(txtEmail.Text.Trim(), txtPassword.Text, txtPassword.Text);
                lblError.Text = result.Success ? "The account is registered: log in once an administrator has given it a role." : result.Error;
            }
            catch (Exception ex)
            {
                lblError.Text = ex.Message;
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void SetBusy(bool busy)
        {
            if (IsDisposed) return;
            btnLogin.Enabled = btnRegister.Enabled = !busy;
            UseWaitCursor = busy;
        }
    }
}
