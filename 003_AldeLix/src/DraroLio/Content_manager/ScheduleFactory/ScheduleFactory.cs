using System;
using Maw.Domain.Core.Entities;
using Maw.Domain.Core.Enumerations;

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

    /// <summary>The trigger factory of a schedule's recurrence: once, each day or each week.</summary>
    public static class ScheduleFactory
    {
        public static IScheduleTriggerFactory Create(Schedule schedule)
        {
            switch (schedule.Recurrence)
            {
                case ScheduleRecurrence.Daily:
                    return new RecurringTriggerFactory(TimeSpan.FromDays(1));
                case ScheduleRecurrence.Weekly:
                    return new RecurringTriggerFactory(TimeSpan.FromDays(7));
                default:
                    return new RecurringTriggerFactory(TimeSpan.Zero);
            }
        }

        /// <summary>Occurrences from Start to End, repeated every period (none when zero) until RecurrenceEnd.</summary>
        public class RecurringTriggerFactory : IScheduleTriggerFactory
        {
            private readonly TimeSpan period;

            public RecurringTriggerFactory(TimeSpan period)
            {
                this.period = period;
            }

            public Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule schedule)
            {
                return CreateNextTriggers(schedule, DateTime.Now);
            }

            /// <summary>
            /// The first occurrence not over at <paramref name="now"/>. A start already passed fires
            /// at the next tick, so an occurrence under way starts at once.
            /// </summary>
            public Tuple<ScheduleTrigger, ScheduleTrigger> CreateNextTriggers(Schedule schedule, DateTime now)
            {
                var start = schedule.Start;
                var end = schedule.End;
                if (end <= start) return null;
                if (end <= now && period > TimeSpan.Zero)
                {
                    var skipped = (long)Math.Ceiling((now - end).Ticks / (double)period.Ticks);
                    if (end + TimeSpan.FromTicks(skipped * period.Ticks) <= now) skipped++;
                    start += TimeSpan.FromTicks(skipped * period.Ticks);
                    end += TimeSpan.FromTicks(skipped * period.Ticks);
                }
                if (end <= now || (schedule.RecurrenceEnd.HasValue && start > schedule.RecurrenceEnd.Value)) return null;
                return Tuple.Create(
                    new ScheduleTrigger { TriggerTime = start, TokenEvent = TokenEvent.Start, Schedule = schedule },
                    new ScheduleTrigger { TriggerTime = end, TokenEvent = TokenEvent.Stop, Schedule = schedule });
            }
        }
    }
}
