using System;
using Maw.Domain.Core.Entities;

namespace AldeLix.DraroLio.Content_manager.ScheduleFactory
{
    public enum TokenEvent
    {
        Start,
        Stop
    }

    /// <summary>A moment a schedule's playlist starts or stops on its screen.</summary>
    public class ScheduleTrigger
    {
        public DateTime TriggerTime { get; set; }

        public TokenEvent TokenEvent { get; set; }

        public Schedule Schedule { get; set; }
    }

    public interface IScheduleTriggerFactory
    {
        /// <summary>The next start and stop of the schedule (either may be null); null when it has no future occurrence.</summary>
        Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule schedule);
    }

    /// <summary>
    /// The trigger factory for a schedule. A schedule runs from its start to its end; the shared
    /// layer's Schedule carries no start or end yet, so such a schedule has no occurrence and
    /// the screen drops it.
    /// </summary>
    public static class ScheduleFactory
    {
        public static IScheduleTriggerFactory Create(Schedule schedule)
        {
            return new OneTimeScheduleTriggerFactory();
        }

        private class OneTimeScheduleTriggerFactory : IScheduleTriggerFactory
        {
            public Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule schedule)
            {
                return CreateTriggers(schedule, null, null, DateTime.Now);
            }
        }

        /// <summary>
        /// The triggers of one occurrence from <paramref name="start"/> to <paramref name="end"/>
        /// seen at <paramref name="now"/>: a start already passed fires at the next tick, so a
        /// running occurrence starts at once; none once it is over or when it has no times.
        /// </summary>
        public static Tuple<ScheduleTrigger, ScheduleTrigger> CreateTriggers(Schedule schedule, DateTime? start, DateTime? end, DateTime now)
        {
            if (start == null || end == null || end <= start || end <= now) return null;
            var stop = new ScheduleTrigger { TriggerTime = end.Value, TokenEvent = TokenEvent.Stop, Schedule = schedule };
            var begin = new ScheduleTrigger { TriggerTime = start.Value, TokenEvent = TokenEvent.Start, Schedule = schedule };
            return Tuple.Create(begin, stop);
        }
    }
}
