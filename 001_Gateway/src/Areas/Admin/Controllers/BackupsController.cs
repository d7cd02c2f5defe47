/*
 * Lets administrators export, import and clear data backups under api/Admin/backups. Export asks
 * the backup service to build an archive, resolves the archive's full path from the returned file
 * name, and streams that file back as a download. Import and clear only forward to the service.
 * Export and import both read the archive password from the posted form field named password.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Gateway.Filters;
using log4net;
using Maw.Domain.Core.Constants.Web;
using Maw.Services.Interfaces;

namespace Gateway.Areas.Admin.Controllers
{
    [CustomAuthorize(Roles = "Administrator")]
    [RoutePrefix("api/Admin/backups")]
    public class BackupsController : ApiController
    {
        private readonly IBackupService _backupService;
        private readonly ILog _log;

        public BackupsController(IBackupService backupService, ILog log)
        {
            _backupService = backupService;
            _log = log;
        }

        /// <summary>The archive's password comes in the posted form, never in the address.</summary>
        [HttpPost]
        [Route]
        public async Task<HttpResponseMessage> GetBackupFileAsync([FromUri]bool isMediaIncluded)
        {
            // Any failure, from archive creation to header setup, is logged with the full
            // exception text and rethrown with a bare throw, so the original stack trace is kept.
            try
            {
                string fileName = await _backupService.CreateDataArchiveAsync(isMediaIncluded, HttpContext.Current.Request.Form["password"]);

                // The stream is not disposed here: StreamContent takes it over, and it is released
                // when the response content is disposed after sending.
                var fileStream = new FileStream(
                    await _backupService.GetFullPathToBackupExportFileAsync(fileName), 
                    FileMode.Open, 
                    FileAccess.Read);

                var response = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new StreamContent(fileStream)
                };

                response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(WebConstants.ContentDispositionHeaderValue) { FileName = fileName };
                response.Content.Headers.Add(WebConstants.AccessControlHeaderName, WebConstants.AccessControlHeaderValue);
                response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                // The length is read from the opened file, so the header matches the bytes the
                // stream will send.
                response.Content.Headers.ContentLength = fileStream.Length;

                return response;
            }
            catch (Exception exp)
            {
                _log.Error($@"Backup error: {exp}");

                throw;
            }
        }

        [HttpPost]
        [Route("import-backup")]
        public async Task<IHttpActionResult> ImportDataFromBackupFile()
        {
            // The import takes no file argument here; only the password from the form is passed to
            // the service.
            await _backupService.ImportDataFromBackupFile(HttpContext.Current.Request.Form["password"]);

            return Ok();
        }

        [HttpDelete]
        [Route]
        public async Task<IHttpActionResult> ClearExportDirectory()
        {
            await _backupService.ClearExportBackupFolder();

            return Ok();
        }
    }
}
