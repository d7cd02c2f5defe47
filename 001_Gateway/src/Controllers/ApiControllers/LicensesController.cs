/*
 * Handles license operations over Web API. Status, activation by key or by file, license request
 * generation and the allowed-features list go to ILicenseService. The OSBase endpoints go to
 * IOSBaseLicenseService, and downloads read from the folder given by PathHelper. Most actions just
 * relay a service result as 200. GenerateLicenseRequest turns the service's XML content into a
 * downloadable attachment. In the OSBase file flow, GenerateOSBaseKeysFileAsync produces a file
 * name, and download-osbase-file later serves that file.
 */
using Gateway.Filters;
using Maw.Domain.Core.Constants.Web;
using Maw.Domain.Core.ViewModels.LicenseViewModels;
using Maw.Domain.Core.ViewModels.WallsViewModels.OSBaseViewModels;
using Maw.Services;
using Maw.Services.Helpers;
using Maw.Services.Interfaces;
using Maw.Services.Interfaces.Walls;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml;


namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/licenses")]
    public class LicensesController : ApiController
    {
        private readonly ILicenseService _licenseService;
        private readonly IOSBaseLicenseService _osBaseLicenseService;
        public LicensesController(
			ILicenseService licenseService, 
			IOSBaseLicenseService osBaseLicenseService)
        {
            _licenseService = licenseService;
            _osBaseLicenseService = osBaseLicenseService;
        }

        [HttpGet]
        [Route("status")]
        public async Task<IHttpActionResult> GetLicenseStatusAsync()
        {
            LicenseStatusViewModel result = await _licenseService.GetLicenseStatusAsync(true);

            return Ok(result);
        }

        [HttpPost]
        [Route("activate")]
        public async Task<IHttpActionResult> ActivateByKeyAsync(string licenseKey)
        {
            bool result = await _licenseService.ActivateLicenseByKeyAsync(licenseKey);

            return Ok(result);
        }

        /// <summary>
        /// This action is marked AllowAnonymous, and it passes nothing from the request to the
        /// service.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [Route("activate-file")]
        public IHttpActionResult UploadJsonFile()
        {
            bool result = _licenseService.ActivateLicenseByFile();

            return Ok(result);
        }

        [HttpPost]
        [Route("request")]
        public HttpResponseMessage GenerateLicenseRequest(
			[FromBody]CreateLicenseRequestViewModel requestModel)
        {
            var licenceContent = _licenseService.GenerateLicenseRequest(requestModel);

            using (var licenseXmlContent = new MemoryStream())
            {
                // The XML is written with no declaration, indented, and as UTF-8 without a
                // byte-order mark, because UTF8Encoding(false) suppresses the mark.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    OmitXmlDeclaration = true,
                    Indent = true,
                    Encoding = new UTF8Encoding(false)
                };
                // Disposing the writer flushes it into the memory stream before ToArray reads the
                // bytes. The memory stream stays open because, by default, the writer doesn't own
                // it.
                using (XmlWriter xmlWriter = XmlWriter.Create(licenseXmlContent, settings))
                {
                    licenceContent.WriteTo(xmlWriter);
                }
                // ToArray copies the bytes, so the content stays valid after the memory stream is
                // disposed at the end of the using block.
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK)
                {
                    Content = new ByteArrayContent(licenseXmlContent.ToArray())
                };
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = "LicenseRequest.xml"
                };
                // The request is served as a generic binary attachment named LicenseRequest.xml.
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                return result;
            }
        }

        [HttpGet]
        [Route("info")]
        public IHttpActionResult GetLicenseInfo()
        {
            var result = _licenseService.GetLicenseInfo();

            return Ok(result);
        }

        [HttpGet]
        [Route("allowed-features")]
        public IHttpActionResult GetLicenseAllowedFeatures()
        {
            List<string> result = _licenseService.GetAllowedFeatures();

            return Ok(result);
        }

		#region OSBase API
		/// <summary>
		/// The physical address comes from the route. The action replies 200 with no body once the
		/// service call completes.
		/// </summary>
		[HttpGet]
		[Route("generate-osbase-license-keys/{physicalAddress}")]
		public async Task<IHttpActionResult> GenerateOSBaseLicenseKeys(
			[Required] string physicalAddress)
		{
			await _osBaseLicenseService.GenerateOsBaseKeysAsync(physicalAddress);
			return Ok();
		}

        [HttpPost]
        [Route("generate-osbase-license-keys-file")]
        public async Task<IHttpActionResult> GenerateOSBaseKeysFileAsync(
            [Required] GenerateOSBaseLicenseFileViewModel generateOsBaseLicenseFileViewModel)
        {
            // The file is generated first, and then its name is handed to the front end, which
            // fetches it through download-osbase-file. If the calls were swapped, the front end
            // would be pointed at a file that hasn't been written yet.
            string fileName = await _osBaseLicenseService.GenerateOsBaseLicenseFileAsync(generateOsBaseLicenseFileViewModel);
            await _osBaseLicenseService.CallFrontEndToDownloadLicenseFileAsync(fileName);

            return Ok();
        }

        [HttpPost]
        [Route("activate-osbase-license/{physicalAddress}")]
        public async Task<IHttpActionResult> ActivateOSBaseLicenseFileAsync(
            [Required] string physicalAddress)
        {
            await _osBaseLicenseService.ActivateLicenseFileAsync(physicalAddress);
            return Ok();
        }
		#endregion

		#region OSBase File Download API
		[HttpGet]
        [Route("download-osbase-file")]
        public async Task<HttpResponseMessage> DownloadOSBaseLicenseFileAsync(string fileName)
        {
            // Path.GetFileName keeps only the last segment of the requested name. For example,
            // "a/b/key.txt" opens key.txt in the OSBase folder.
            string pathToFile = Path.Combine(PathHelper.GetPathToOSBaseFolder(), Path.GetFileName(fileName));

            // The FileStream is opened with no try around it, so a missing file raises
            // FileNotFoundException out of the action. Once opened, the stream belongs to the
            // StreamContent and is closed with the response.
            var result = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StreamContent(new FileStream(
                    pathToFile,
                    FileMode.Open,
                    FileAccess.Read))
            };
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue(WebConstants.ContentDispositionHeaderValue)
            {
                FileName = fileName
            };
            // The header name and value come from WebConstants and are added to the content
            // headers, not the response headers.
            result.Content.Headers.Add(WebConstants.AccessControlHeaderName, WebConstants.AccessControlHeaderValue);
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(WebConstants.PlainTextContentHeader);

            return result;
        }
        #endregion
    }
}
