using System.Configuration;
using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Web.Hosting;
using Microsoft.AspNet.Identity;

namespace Maw.Services
{
    /// <summary>
    /// Sends Identity's e-mails (password reset, confirmation) through the SMTP server named by the appSettings
    /// "SmtpHost"/"SmtpPort"/"SmtpFrom"; with no server set, each message is written as a .eml file into "MailFolder"
    /// (by default ~/App_Data/Mail).
    /// </summary>
    public class EmailService : IIdentityMessageService
    {
        public async Task SendAsync(IdentityMessage message)
        {
            var settings = ConfigurationManager.AppSettings;
            using (var mail = new MailMessage(settings["SmtpFrom"] ?? "noreply@localhost", message.Destination, message.Subject, message.Body))
            using (var client = new SmtpClient())
            {
                if (!string.IsNullOrEmpty(settings["SmtpHost"]))
                {
                    client.Host = settings["SmtpHost"];
                    client.Port = int.TryParse(settings["SmtpPort"], out int port) ? port : 25;
                }
                else
                {
                    string folder = settings["MailFolder"] ?? Path.Combine(HostingEnvironment.ApplicationPhysicalPath ?? Path.GetTempPath(), "App_Data", "Mail");
                    Directory.CreateDirectory(folder);
                    client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                    client.PickupDirectoryLocation = folder;
                }
                await client.SendMailAsync(mail);
            }
        }
    }
}
