/*
 * How often a schedule recurs; Once is the zero value and therefore the default.
 */
namespace Maw.Domain.Core.Enumerations
{
    public enum ScheduleRecurrence
    {
        Once,
        Daily,
        Weekly
    }
}
