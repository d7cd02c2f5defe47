using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;

namespace Gateway
{
    public class WebApiApplication : HttpApplication
    {
        /// <summary>Web API's routes go first, so that the MVC area routes (api/Admin/..., api/Walls/...) do not shadow them.</summary>
        protected void Application_Start()
        {
            log4net.Config.XmlConfigurator.Configure();
            GlobalConfiguration.Configure(WebApiConfig.Register);
            AreaRegistration.RegisterAllAreas();
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }
}
