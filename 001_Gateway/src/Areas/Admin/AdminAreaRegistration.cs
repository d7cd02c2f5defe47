/*
 * Registers the MVC area named Admin with one conventional route under api/Admin, whose id segment
 * is optional.
 */
using System.Web.Mvc;

namespace Gateway.Areas.Admin
{
    public class AdminAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Admin";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            // Controller lookup is limited to the Gateway.Areas.Admin.Controllers namespace; for
            // example, api/Admin/Launchers/SetLauncher/5 yields controller Launchers, action
            // SetLauncher and id 5.
            context.MapRoute(
                "Admin_default",
                "api/Admin/{controller}/{action}/{id}",
                new { id = UrlParameter.Optional },
                new[] {"Gateway.Areas.Admin.Controllers"}
            );
        }
    }
}
