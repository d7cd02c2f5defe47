/*
 * Lists the four schedule events: created, edited, disabled and restored.
 */
namespace Maw.Domain.Core.RealtimeInteraction.Enumerations
{
    public enum ScheduleActionType
    {
        ScheduleCreated,
        ScheduleEdited,
        ScheduleDisabled,
        ScheduleRestored
    }
}
