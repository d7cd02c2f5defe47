/*
 * Receives batches of screen captures from a machine and records each batch in the monitor cache.
 * It then turns each base64 image into a bitmap held by the image cache service and pushes a frame
 * pointing at that image to the SignalR group for the monitor. Browsers fetch the image through
 * Get, which encodes the cached bitmap as JPEG under a process-wide lock. Shared state lives in
 * the image cache and settings singletons, the monitor cache and the static lock.
 * ChangeCachePolicy only forwards an interval to the monitor cache.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Web.Mvc;
using Gateway.Filters;
using Gateway.Hubs;
using log4net;
using Maw.Domain.Core.Common.MonitorKey;
using Maw.Domain.Core.RealtimeInteraction.ReceivedDataModels;
using Maw.Services;
using Maw.Services.Helpers;
using Maw.Services.Interfaces;
using Microsoft.AspNet.SignalR;
using AldeLix.Services.Singletones.SettingsService;

namespace Gateway.Controllers
{
    [CustomAuthorize]
    public class ImageCacheController : Controller
    {
        #region Fields

        /// <summary>
        /// Static, so it is shared by every controller instance and Get requests encode one at a
        /// time; Post does not take it.
        /// </summary>
        private static readonly object LockObject = new object();
        private readonly IHubContext _gatewayHubContext;
        private readonly ILog _log;
        private readonly IMonitorCache _monitorCache;

        #endregion

        #region ctor

        /// <summary>
        /// Only the hub context is injected. The logger and monitor cache are pulled from the Web
        /// API resolver, so both must be registered there.
        /// </summary>
        public ImageCacheController(IHubContext gatewayHubContext)
        {
            var dependencyScope = System.Web.Http.GlobalConfiguration.Configuration.DependencyResolver;
            _log = (ILog)dependencyScope.GetService(typeof(ILog));
            _gatewayHubContext = gatewayHubContext;
            _monitorCache = (IMonitorCache)dependencyScope.GetService(typeof(IMonitorCache));
        }

        #endregion

        #region Commands

        [HttpPost]
        public ActionResult Post(ScreenFramesContainer data)
        {
            var isDecodeFailed = false;
            try
            {

                // A batch with no screens list gets a 200 reply and leaves the caches untouched.
                if (data.Screens == null)
                {
                    return new HttpStatusCodeResult(200);
                }

                // The cache is updated with the whole batch before any image is decoded; a screen
                // whose image does not decode is skipped, the others are still kept.
                _monitorCache.SetAll(data.Screens, data.MachinePhysicalAddress);

                // An exception thrown inside the loop, other than a decode failure, ends the loop,
                // for example one from the caches or the hub. Later screens in the batch are then
                // not sent.
                foreach (var screen in data.Screens)
                {
                    Bitmap bitmap = null;
                    // The stream is not disposed: GDI+ needs it alive for the bitmap's lifetime.
                    try
                    {
                        // Bad base64 makes FromBase64String throw, and non-image bytes make the
                        // Bitmap constructor throw. Either is logged, and only this screen is
                        // skipped.
                        bitmap = new Bitmap(new MemoryStream(Convert.FromBase64String(screen.Image)));
                    }
                    catch (Exception ex)
                    {
                        _log.Error($"ImageCache screen {screen.ScreenId} not decoded", ex);
                        isDecodeFailed = true;
                        continue;
                    }

                    // The returned key names the stored bitmap and is the value Get later looks
                    // up.
                    var imageKey = ImageCacheService.Instance.SetImage(data.MachinePhysicalAddress,
                        screen.ScreenId, screen.ScreenIndex, bitmap);

                    // Ticks changes from frame to frame, so each frame's URL differs and a client
                    // that caches by URL fetches the new image.
                    var imageUrl = $"/ImageCache/Get?key={imageKey}&v={DateTime.Now.Ticks}";

                    // SnapshotInterval is the configured interval unless ToDecreaseSnapshot is
                    // set, in which case it is 1. With a configured 5, false gives 5 and true
                    // gives 1.
                    var screenFrame = new ScreenFrame
                    {
                        SnapshotInterval = !screen.ToDecreaseSnapshot
                    ? SettingsService.Instance.Config.SnapshotInterval
                    : 1,
                        ImageUrl = imageUrl,
                        ScreenContentMode = screen.ScreenContentMode,
                        ScreenContentStatus = screen.ScreenContentStatus,
                        IsPrimary = screen.IsPrimary,
                        IsSplashEnabled = screen.IsSplashEnabled,
                        MachinePhysicalAddress = data.MachinePhysicalAddress,
                        MachineName = data.MachineName,
                        PlaylistId = screen.PlaylistId,
                        PlaylistTitle = screen.PlaylistTitle,
                        ApplicationTitle = screen.ApplicationTitle,
                        ApplicationId = screen.ApplicationId,
                        AppPercentProgress = screen.AppPercentProgress,
                        AppTimeLeft = screen.AppTimeLeft,
                        MonitorHandler = screen.ScreenId
                    };

                    var monitorKey = MonitorKey.CreateFormattedString(data.MachinePhysicalAddress, screen.ScreenId);

                    // Only clients joined to the group named by monitorKey receive the frame;
                    // GetServerUpdate is the client-side method invoked.
                    _gatewayHubContext.Clients.Group(monitorKey).GetServerUpdate(screenFrame);
                }
            }
            catch (Exception)
            {

            }

            // Other errors are swallowed; a screen that did not decode makes the answer 400.
            return new HttpStatusCodeResult(isDecodeFailed ? 400 : 200);
        }

        /// <summary>
        /// Without a verb attribute, this action answers any method. An unknown key or any error
        /// returns null, which MVC turns into an empty 200 response.
        /// </summary>
        public ActionResult Get(string key)
        {
            try
            {
                lock (LockObject)
                {
                    var image = ImageCacheService.Instance.GetImage(key);
                    if (image != null)
                    {
                        FileContentResult result;
                        using (var memoryStream = new MemoryStream())
                        {
                            ImageCodecInfo jpgEncoder = ImageCompressHelper.GetEncoder(ImageFormat.Jpeg);
                            Encoder quality = Encoder.Quality;
                            using (EncoderParameters encoderParameters = new EncoderParameters(1))
                            {
                                long jpegQuality = 0L;
                                // Quality is 100 while the helper's zoom flag is set, and 60
                                // otherwise.
                                if (ImageCompressHelper.HasZoomed)
                                {
                                    jpegQuality = 100L;
                                }
                                else
                                {
                                    jpegQuality = 60L;
                                }
                                EncoderParameter qualityParameter = new EncoderParameter(quality, jpegQuality);
                                encoderParameters.Param[0] = qualityParameter;
                                // Encoding happens inside the lock, so no two Get requests save a
                                // cached bitmap at the same time.
                                image.Save(memoryStream, jpgEncoder, encoderParameters);
                                // ToArray copies the bytes before the stream is disposed; the body
                                // is labelled image/jpg.
                                result = File(memoryStream.ToArray(), "image/jpg");
                            }
                        }
                        return result;
                    }
                    else return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        [HttpPost]
        public ActionResult ChangeCachePolicy(int interval)
        {
            try
            {
                // interval is passed through unchecked. Any error is logged, and the action still
                // returns null, which gives an empty 200.
                _monitorCache.ChangeCachePolicy(interval);
            }
            catch (Exception ex)
            {
                _log.Error("ChangeCachePolicy exception", ex);
            }

            return null;
        }
        #endregion
    }
}
