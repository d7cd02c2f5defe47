/*
 * Serves PDF assigner requests under api/pdf-assigner, restricted at class level to the PDF
 * Assigner and Administrator roles. Each action hands route, query or body values to
 * IPdfAssignerService and returns its result. These cover monitors grouped by tags, recent files,
 * the caller's PDF playlists, file titles, location names, the SAP download call, and reading or
 * saving settings. Only two actions add logic of their own. CallSAPApi turns any exception into a
 * 400 carrying just the message. UpdateSettings tests the submitted SAP credentials before
 * anything is stored. Playlist create, update, delete and recreate are plain pass-throughs.
 */
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Gateway.Filters;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.ViewModels.MonitorViewModels;
using Maw.Domain.Core.ViewModels.PdfPlaylistViewModels;
using Maw.Services.Interfaces;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize(Roles = "PDF Assigner,Administrator")]
    [RoutePrefix("api/pdf-assigner")]
    public class PdfAssignerController : ApiController
    {
        #region Fields

        /// <summary>
        /// Injected once through the constructor; the controller holds no other state between
        /// requests.
        /// </summary>
        private readonly IPdfAssignerService _pdfAssignerService;

        #endregion Fields

        #region Constructor

        public PdfAssignerController(IPdfAssignerService pdfAssignerService)
        {
            _pdfAssignerService = pdfAssignerService;
        }

        #endregion Constructor

        #region Get

        [HttpGet]
        [Route("")]
        public async Task<IHttpActionResult> GetMonitorsGroupedByTags()
        {
            var response = await _pdfAssignerService.GetMonitorsGroupedByTagsAsync();

            return Ok(response);
        }

        [HttpGet]
        [Route("recent-pdf")]
        public async Task<IHttpActionResult> GetRecentPdfFilesAsync()
        {
            var recentfilesDtos = await _pdfAssignerService.GetRecentPdfFilesAsync();

            return Ok(recentfilesDtos);
        }

        [HttpGet]
        [Route("pdf-playlists-by-current-user")]
        public async Task<IHttpActionResult> GetAllPlaylistsByCurrentUserAsync()
        {
            var dataForCurrentUser = await _pdfAssignerService.GetAllPdfPlaylistsByCurrentUserAsync();

            return Ok(dataForCurrentUser);
        }

        [HttpGet]
        [Route("file-title/{id}")]
        public async Task<IHttpActionResult> GetFileTitleByFileIdAsync(string id)
        {
            var filetitle = await _pdfAssignerService.GetFileTitleByFileIdAsync(id);

            return Ok(filetitle);
        }
        
        [HttpGet]
        [Route("machine/location-name/{physicalAddress}")]
        public async Task<IHttpActionResult> GetLocationNameByPhysicalAddressAsync(string physicalAddress)
        {
            var locationName = await _pdfAssignerService.GetLocationNameByPhysicalAddressAsync(physicalAddress);

            return Ok(locationName);
        }

        [HttpGet]
        [Route("call-sap-api")]
        public async Task<IHttpActionResult> CallSAPApi(string material, string cell, string physicalAddress)
        {
            try
            {
                string downloadingPath = await _pdfAssignerService.SAPApiDownloadFile(material, cell, physicalAddress);

                // On success the response body is the path string the service returns.
                return Ok(downloadingPath);
            }
            catch (System.Exception e)
            {
                // Only the message is sent, not the exception with its stack trace.
                return Content(HttpStatusCode.BadRequest, new
                {
                    Message = e.Message
                });
            }
        }

        [HttpGet]
        [Route("get-settings")]
        public async Task<IHttpActionResult> GetSettings()
        {
            var pdfAssignerSettings = await _pdfAssignerService.GetSettings();

            return Ok(pdfAssignerSettings);
        }


        #endregion Get

        #region Post Upload

        [HttpPost]
        [Route("upload-file")]
        public async Task<IHttpActionResult> UploadPdfFileAsync()
        {
            // No parameters are bound and nothing is passed to the service, so reading the
            // uploaded content from the request is left to the service.
            var uploadedFile = await _pdfAssignerService.UploadPdfFileAsync();

            return Ok(uploadedFile);
        }

        [HttpPost]
        [Route("update-settings")]
        public async Task<IHttpActionResult> UpdateSettings(PdfAssignerSettings settings)
        {
            // The credentials are tested before the save, so a failed test returns early and
            // leaves the stored settings untouched; swapping these two awaits would save
            // credentials that were never checked.
            var isConnect = await _pdfAssignerService.TestSAPConnection(settings.Username, settings.Password);

            if (!isConnect)
            {
                // This 400 carries a plain string body, while CallSAPApi sends an object with a
                // Message property, so clients of this controller see two error shapes.
                return Content(HttpStatusCode.BadRequest, "Username\\Password is invalid!");
            }

            await _pdfAssignerService.UpdateSettings(settings);

            return Ok();
        }

        #endregion Post Upload
        
        #region Put Delete

        [HttpPut]
        [Route("recreate-playlists")]
        public async Task<IHttpActionResult> RecreatePlaylistsAsync([FromBody] UpdateMonitorsPlaylistViewModel updateMonitorsPlaylistViewModel)
        {
            // The collection the service returns is sent back unchanged in the 200 body.
            var missedMonitors = await _pdfAssignerService.RecreatePlaylistsForTagsAsync(updateMonitorsPlaylistViewModel);

            return Ok(missedMonitors);
        }

        [HttpPost]
        [Route("create-pdf-playlist")]
        public async Task<IHttpActionResult> CreatePdfPlaylistAsync(CreatePdfPlaylistViewModel createPdfPlaylistViewModel)
        {
            var pdfPlaylist = await _pdfAssignerService.CreatePdfPlaylistAsync(createPdfPlaylistViewModel);

            return Ok(pdfPlaylist);
        }

        [HttpPut]
        [Route("pdf-playlist/{id}")]
        public async Task<IHttpActionResult> UpdatePdfPlaylistPathAsync(int id, UpdatePdfPlaylistViewModel updatePdfPlaylistViewModel)
        {
            // id comes from the route, and the view model comes from the request body because
            // complex types bind from the body by default.
            var pdfPlaylist = await _pdfAssignerService.UpdatePdfPlaylistAsync(id, updatePdfPlaylistViewModel);

            return Ok(pdfPlaylist);
        }

        [HttpDelete]
        [Route("pdf-playlist/{id}")]
        public async Task<IHttpActionResult> DeletePdfPlaylistByIdAsync(int id)
        {
            await _pdfAssignerService.DeletePdfPlaylistAsync(id);

            return Ok();
        }

        #endregion Put Delete
    }
}
