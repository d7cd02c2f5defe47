/*
 * Applies a monitor's edited title, start options and assigned playlist to the live screen whose
 * ScreenID equals the monitor handler, shows the new name on its splash, and saves the profile
 * through a new unit of work.
 */
using Maw.Domain.Core.Constants.Desktop;
using Maw.Domain.Core.Entities;
using Maw.Infrastructure.Interfaces.RealTimeInteraction;
using AldeLix.Services.Singletones;
using AldeLix.Services.UIworkers;
using AldeLix.DraroLio.Info_classes;
using AldeLix.DraroLio.ScreenManager;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace AldeLix.CommandPackageEntities
{
    public class ChangeScreenCommandPackage : AbstractCommandPackage
    {
        public Monitor Screen { get; set; }

        public override bool Action()
        {
            var result = true;
            // When no screen matches, nothing is changed or saved and Action returns false.
            var screenInfo = ScreenManager.ScreenInfoList.FirstOrDefault(s => s.ScreenID == Screen.MonitorHandler);

            if (screenInfo != null)
            {
                screenInfo.Name = Screen.MonitorTitle;
                screenInfo.StartOptions = Screen.StartOptions;
                screenInfo.AssignedPlaylist = Screen.AssignedPlaylist;
                screenInfo.UpdateNameOnSplash(Screen.MonitorTitle);

                var uow = new AldeLix.DraroLio.Data_management.UnitOfWork();
                uow.ScreensRepository.UpdateScreenProfile(screenInfo);
            }
            else
            {
                result = false;
            }

            return result;
        }
    }
}
