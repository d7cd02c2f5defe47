/*
 * Serves the MVC home page view with its title set, answers OPTIONS with no body, and returns the
 * current user's name as text.
 */
using System.Web.Mvc;

namespace Gateway.Controllers
{
    [System.Web.Http.AllowAnonymous]
    public class HomeController : Controller
    {
        [HttpOptions]
        public string OptionsPlaylist() { return null; }

        public ActionResult Index()
        {
            ViewBag.Title = "Home Page";

            return View();
        }

        [HttpGet]
        public string GetUser()
        {
            return User.Identity.Name;
        }
    }
}
