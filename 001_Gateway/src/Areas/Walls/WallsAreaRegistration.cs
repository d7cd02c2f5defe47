/*
 * Registers an MVC area named Walls with a single conventional route whose id segment is optional
 * and whose controller lookup is limited to the Gateway.Areas.Walls.Controllers namespace.
 */
using System.Web.Mvc;

namespace Gateway.Areas.Walls
{
    public class WallsAreaRegistration : AreaRegistration 
    {
        public override string AreaName 
        {
            get 
            {
                return "Walls";
            }
        }

        public override void RegisterArea(AreaRegistrationContext context) 
        {
            context.MapRoute(
                "Walls",
                "api/Walls/{controller}/{action}/{id}",
                new { id = UrlParameter.Optional },
                new[] { "Gateway.Areas.Walls.Controllers" }
            );
        }
    }
}
