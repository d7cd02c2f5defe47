/*
 * Carries a machine's physical address with its title and snapshot interval, filled either by the
 * three-argument constructor or property by property.
 */
namespace Maw.Domain.Core.ViewModels.MachineViewModels
{
    /// <summary>The title and snapshot interval that a machine reports.</summary>
    public class MachineTitleReportViewModel
    {
        /// <summary>
        /// The empty constructor lets code that sets properties after creation, such as a
        /// deserializer, build the object.
        /// </summary>
        public MachineTitleReportViewModel()
        {
        }

        public MachineTitleReportViewModel(string physicalAddress, string title, int snapshotInterval)
        {
            PhysicalAddress = physicalAddress;
            Title = title;
            SnapshotInterval = snapshotInterval;
        }

        public string PhysicalAddress { get; set; }

        public string Title { get; set; }

        public int SnapshotInterval { get; set; }
    }
}
