namespace Maw.Domain.Core.ViewModels.MachineViewModels
{
    // Request bodies read by the machine and client services.

    public class MachineShowPrimaryFlagViewModel
    {
    }

    public class UpdateUserLocationViewModel
    {
    }

    public class MachineData
    {
    }

    public class MachineScheduleViewModel
    {
    }
}
