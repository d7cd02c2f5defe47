/*
 * A single installer custom action that records the current date through LicenseManager for
 * SoftwareTypes.Maw. It returns Success, or on any exception the result of LogAndSetErrorMessage.
 */
using System;
using Maw.Common.Domain.Enums.Licensing;
using Maw.Common.Licensing;
using MAWWEB.CustomAction.Extensions;
using Microsoft.Deployment.WindowsInstaller;

namespace MAWWEB.CustomAction.CustomActions
{
    public class LicenseCustomActions
    {
        [CustomAction]
        public static ActionResult SetTrialPeriodStartDate(Session session)
        {
            try
            {
                LicenseManager.SetCurrentDate(SoftwareTypes.Maw);
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                return session.LogAndSetErrorMessage(ex);
            }
        }

    }
}
