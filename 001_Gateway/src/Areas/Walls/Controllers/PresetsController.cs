/*
 * Exposes preset operations over HTTP under api/walls/presets. Each action passes its route, query
 * or body values straight to the injected preset service and answers 200 OK, with the service's
 * result as the body where one is returned. Machine-scoped actions take the address as a route
 * segment annotated for exactly twelve hex digits, while stored presets are addressed by a
 * non-negative integer id. GET, PUT and DELETE on a single segment share the same URL shape and
 * are told apart only by verb. The controller holds no state beyond the service reference set in
 * the constructor.
 */
using Gateway.Filters;
using Maw.Domain.Core.ViewModels.WallsViewModels.PresetViewModels;
using Maw.Services.Interfaces.Walls;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Areas.Walls.Controllers
{
    [CustomAuthorize]
    [RoutePrefix("api/walls/presets")]
    public class PresetsController : ApiController
    {
        #region Fields
        private readonly IPresetService _presetService;

        #endregion

        #region Constructors
        public PresetsController(
            IPresetService presetService)
        {
            _presetService = presetService;
        }
        #endregion

        [HttpGet]
        [Route("start-creation/{physicalAddress}")]
        public async Task<IHttpActionResult> StartPresetPackageCreationAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{12}$")]
            string physicalAddress)
        {
            await _presetService.StartPresetPackageCreationAsync(physicalAddress);
            return Ok();
        }

        [HttpGet]
        [Route("refresh-preset/{physicalAddress}")]
        public async Task<IHttpActionResult> RefreshPresetAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{12}$")]
            string physicalAddress)
        {
            await _presetService.RefreshPresetAsync(physicalAddress);
            return Ok();
        }

        [HttpPost]
        [Route("notify-user-with-preset/{userId}")]
        public async Task<IHttpActionResult> NotifyUserWithPresetAsync(
            [Required]
            string userId,
            [Required]
            PresetViewModel preset)
        {
            await _presetService.NotifyUserWithPresetAsync(userId, preset);
            return Ok();
        }

        [HttpPost]
        [Route("apply/{physicalAddress}")]
        public async Task<IHttpActionResult> ApplyPresetAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{12}$")]
            string physicalAddress,
            [Required]
            PresetViewModel preset)
        {
            await _presetService.ApplyPresetAsync(physicalAddress,preset);
            return Ok();
        }

        /// <summary>
        /// The route attribute has no template, so this action binds to the bare prefix and a POST
        /// to api/walls/presets lands here.
        /// </summary>
        [HttpPost]
        [Route]
        public async Task<IHttpActionResult> CreatePresetAsync(
            [Required]
            [FromBody]
            CreatePresetViewModel createPresetViewModel)
        {
            var preset = await _presetService.CreatePresetAsync(createPresetViewModel);
            return Ok(preset);
        }

        [HttpPost]
        [Route("save-presets")]
        public async Task<IHttpActionResult> CreatePresetsAsync(
            [Required]
            [FromBody]
            IEnumerable<CreatePresetViewModel> createPresetViewModels)
        {
            // Returns whatever the batch call yields, despite the singular variable name; a
            // non-null but empty sequence is forwarded to the service as is.
            var preset = await _presetService.CreatePresetsAsync(createPresetViewModels);
            return Ok(preset);
        }

        [HttpGet]
        [Route("single/{id}")]
        public async Task<IHttpActionResult> GetPresetByIdAsync(
            [Required]
            [Range(0, int.MaxValue)]
            int id)
        {
            var preset = await _presetService.GetPresetById(id);
            return Ok(preset);
        }

        /// <summary>
        /// This single-segment template takes any GET not matched by a longer route; single/{id}
        /// has two segments, so the two never compete.
        /// </summary>
        [HttpGet]
        [Route("{physicalAddress}")]
        public async Task<IHttpActionResult> GetPresetsByMachineAsync(
            [Required]
            [RegularExpression("^[a-fA-F0-9]{12}$")]
            string physicalAddress)
        {
            var presets = await _presetService.GetPresetsByMachine(physicalAddress);
            return Ok(presets);
        }

        [HttpDelete]
        [Route("{id}")]
        public async Task<IHttpActionResult> DeletePresetByIdAsync(
            [Required]
            [Range(0,int.MaxValue)]
            int id)
        {
            await _presetService.DeletePresetByIdAsync(id);
            return Ok();
        }

        [HttpPut]
        [Route("{id}")]
        public async Task<IHttpActionResult> UpdatePresetTitleAsync(
            [Required]
            [Range(0, int.MaxValue)]
            int id,
            [Required]
            [StringLength(50)]
            [FromUri]
            string title)
        {
            await _presetService.UpdatePresetTitleAsync(id, title);
            return Ok();
        }
     }
}
