/*
 * Handles schedules under api/Schedule. It covers queries by schedule or timeline request, by
 * machine and by date, plus create, bulk create for a list of monitors, turning on and off, update
 * and removal. Every action forwards to IScheduleService. Reads return the service result, and
 * writes return 200 with no body. The two request-based queries use POST so their parameter
 * objects can travel in the body.
 */
using Gateway.Filters;
using Maw.Domain.Core.ViewModels.ScheduleViewModels;
using Maw.Services.Interfaces;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace Gateway.Controllers.ApiControllers
{
    [CustomAuthorize]
    [RoutePrefix("api/Schedule")]
    public class ScheduleController : ApiController
    {
        /// <summary>
        /// The schedule service is the dependency every action calls.
        /// </summary>
        private readonly IScheduleService _scheduleService;
        private readonly ICurrentUserDataService _currentUserDataService;

        public ScheduleController(IScheduleService scheduleService, ICurrentUserDataService currentUserDataService)
        {
            _scheduleService = scheduleService;
            _currentUserDataService = currentUserDataService;
        }

        public string OptionsPlaylist()
        {
            return null;
        }

        [HttpPost]
        [Route("GetByScheduleRequest")]
        public async Task<IHttpActionResult> GetByScheduleRequest([FromBody] ScheduleRequestParameters parameters)
        {
            // Filtering parameters come from the body, which is why this read is a POST route.
            var schedule = await _scheduleService.GetScheduleByScheduleRequestAsync(parameters);

            return Ok(schedule);
        }

        [HttpPost]
        [Route("GetByTimelineRequest")]
        public async Task<IHttpActionResult> GetByTimelineRequest([FromBody] TimelineRequestParameters parameters)
        {
            var schedule = await _scheduleService.GetByTimelineRequestAsync(parameters);

            return Ok(schedule);
        }

        [HttpGet]
        [Route("GetByMachine")]
        public async Task<IHttpActionResult> GetByMachine(string physicalAddress, bool onlyActive = true)
        {
            // The flag is inverted before the call, so the service's second parameter has the
            // opposite sense of onlyActive. With the default onlyActive = true, false is passed; a
            // request with onlyActive=false passes true.
            var model = await _scheduleService.GetSchedulesByMachineAsync(physicalAddress, !onlyActive);

            return Ok(model);
        }

        [HttpGet]
        [Route("GetAllByDate")]
        public async Task<IHttpActionResult> GetAllByDate(DateTime? date = null)
        {
            // A missing date query value leaves date null, and null is passed on unchanged, so any
            // default date is chosen by the service.
            var model = await _scheduleService.GetAllSchedulesByDateAsync(date);

            return Ok(model);
        }

        [HttpGet]
        public async Task<IHttpActionResult> Get(int id)
        {
            // id is a simple int, so it binds from route data or the query string.
            var schedule = await _scheduleService.GetScheduleByIdAsync(id);

            return Ok(schedule);
        }
        
        [HttpPost]
        public async Task<IHttpActionResult> Post(CreateScheduleDTO model)
        {
            await _scheduleService.AddScheduleAsync(model);

            return Ok();
        }

        [HttpPost]
        [Route("AddScheduleForListOfMonitors")]
        public async Task<IHttpActionResult> AddScheduleForListOfMonitors(CreateScheduleForListOfMonitorDTO model)
        {
            // Creates schedules for several monitors from one body object in a single service
            // call.
            await _scheduleService.AddScheduleForListOfMonitorsAsync(model);

            return Ok();
        }

        [HttpPost]
        [Route("TurnOnSchedule/{id}")]
        public async Task<IHttpActionResult> TurnOnSchedule(int id)
        {
            // Turning on and off use separate POST routes with the id in the path; no body is
            // read.
            await _scheduleService.TurnOnScheduleAsync(id);

            return Ok();
        }

        [HttpPost]
        [Route("TurnOffSchedule/{id}")]
        public async Task<IHttpActionResult> TurnOffSchedule(int id)
        {
            await _scheduleService.TurnOffScheduleAsync(id);

            return Ok();
        }

        [HttpPut]
        [Route("UpdateSchedule")]
        public async Task<IHttpActionResult> UpdateSchedule(UpdateScheduleDTO model)
        {
            // Unlike TurnOn, TurnOff and RemoveSchedule, this action identifies the schedule only
            // through the body model.
            await _scheduleService.UpdateScheduleAsync(model);

            return Ok();
        }

        [HttpDelete]
        [Route("RemoveSchedule/{id}")]
        public async Task<IHttpActionResult> RemoveSchedule(int id)
        {
            // Removal returns 200 only after the awaited service call completes; an exception from
            // the service propagates instead.
            await _scheduleService.RemoveScheduleAsync(id);

            return Ok();
        }
    }
}
