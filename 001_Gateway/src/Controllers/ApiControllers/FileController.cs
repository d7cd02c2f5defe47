/*
 * Stores uploaded files under the site's Files folder and serves them back by record id.
 * UploadFile lets the multipart provider write the upload to disk and takes its first file part.
 * It renames that file to a name built from its title and a new Guid, then records a MediaFile
 * through the unit of work. GetFile looks that record up and streams the named file from the same
 * folder. GetRecentFiles only queries the repository for the current user. Both file paths share
 * _root, so a stored FileName is always relative to it.
 */
using Gateway.Filters;
using Maw.Infrastructure.Interfaces;
using Maw.Services.Interfaces;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/File")]
    public class FileController : ApiController
    {
        private readonly ICurrentUserDataService _currentUserDataService;

        private readonly log4net.ILog _log;

        private readonly IUnitOfWork _unitOfWork;

        /// <summary>
        /// This is resolved when the controller is constructed, through the current request's
        /// HttpContext, to the Files folder under the site root.
        /// </summary>
        private readonly string _root = HttpContext.Current.Server.MapPath("~/Files");

        public FileController(IUnitOfWork unitOfWork, log4net.ILog log, ICurrentUserDataService currentUserDataService)
        {
            _unitOfWork = unitOfWork;

            _log = log;

            _currentUserDataService = currentUserDataService;
        }

        [HttpOptions]
        public string OptionsPlaylist()
        {
            return null;
        }

        [Route("UploadFile")]
        [HttpPost]
        public async Task<IHttpActionResult> UploadFile()
        {
            // MultipartFormDataStreamProvider writes file parts into this folder while the body is
            // read, so the folder must exist before reading starts.
            if (!Directory.Exists(_root))
            {
                Directory.CreateDirectory(_root);
            }
            var provider = new MultipartFormDataStreamProvider(_root);
            await Request.Content.ReadAsMultipartAsync(provider);

            // Only the first file part becomes a record. Plain form fields end up in FormData.
            var data = provider.FileData.FirstOrDefault();
            var item = new Maw.Domain.Core.Entities.MediaFile
            {
                Id = Guid.NewGuid().ToString(),
                IsActive = false,
                UserId = _currentUserDataService.UserId.Value
            };
            // If AudioFileDuration is missing or can't be parsed, Duration is left unset. For
            // example, "00:03:25" gives 3 minutes 25 seconds.
            if (provider.FormData["AudioFileDuration"] != null && TimeSpan.TryParse(provider.FormData["AudioFileDuration"], out var audioFileDuration))
            {
                item.Duration = audioFileDuration;
            }
            if (data != null)
            {
                // The header's file name arrives quoted, for example "\"clip.mp4\"", so the quotes
                // are stripped to give the title.
                item.Title = data.Headers.ContentDisposition.FileName.Replace("\"", "");
                // The Guid suffix keeps stored names unique. For example, title clip.mp4 with Id g
                // becomes clip___g.mp4.
                item.FileName = $"{Path.GetFileNameWithoutExtension(item.Title)}___{item.Id}{Path.GetExtension(item.Title)}";


                // The size is stored in kilobytes to two places. For example, 1536 bytes gives 1.5
                // and 1000 bytes gives 0.98.
                item.Size = Math.Round(new FileInfo(data.LocalFileName).Length / 1024.0, 2);
                var fullPath = Path.Combine(_root, item.FileName);

                // The provider's temporary file is moved to its final name before the record is
                // saved, so the saved FileName points at a file that exists.
                File.Move(data.LocalFileName, fullPath);

                await _unitOfWork.FilesRepository.AddAsync(item);

                return Ok(item);
            }

            // This is reached when the request carried no file part.
            throw new ArgumentException("The file was lost");
        }

        [Route("GetRecentFiles")]
        [HttpGet]
        public async Task<IHttpActionResult> GetRecentFiles(int Count)
        {
            var files = await _unitOfWork.FilesRepository.GetRecentFilesByUserAsync(Count, _currentUserDataService.UserId.Value);
            return Ok(files);
        }


        /// <summary>
        /// This action is marked AllowAnonymous, unlike the other actions in this controller.
        /// </summary>
        [Route("GetFile/{id}")]
        [HttpGet]
        [AllowAnonymous]
        public async Task<HttpResponseMessage> GetFile(string id)
        {
            try
            {
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);

                var item = await _unitOfWork.FilesRepository.GetOneAsync(id);
                // A missing record or a record without FileName gives 404. A record whose file is
                // absent on disk also gives 404.
                if (item?.FileName == null)
                {
                    return Request.CreateErrorResponse(HttpStatusCode.NotFound, new ArgumentException("Object not found"));
                }
                var filePath = Path.Combine(_root, item.FileName);
                if (!File.Exists(filePath))
                {
                    return Request.CreateErrorResponse(HttpStatusCode.NotFound, new FileNotFoundException(item.FileName));
                }

                // FileShare.ReadWrite lets the file be read while others hold it open. The stream
                // is handed to StreamContent and is released together with the response.
                FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                result.Content = new StreamContent(stream);
                result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                {
                    FileName = Path.GetFileName(filePath)
                };
                result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                result.Content.Headers.ContentLength = stream.Length;

                return result;
            }
            catch (Exception ex)
            {

                // Any other failure becomes a 500 that carries only the exception message.
                return Request.CreateErrorResponse(HttpStatusCode.InternalServerError, ex.Message);
            }
        }
    }
}
