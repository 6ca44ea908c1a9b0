namespace Brilevan.Web.Mvc
{
    using System.Web;
    using System.Web.Routing;

    /// <summary>
    /// The application class of an MVC site. The site's own subclass sets the views that the
    /// authorization filters send users to.
    /// </summary>
    public class MvcApplication : HttpApplication
    {
        public static MvcView DefaultHomeView { get; set; }

        public static MvcView DefaultLogOnView { get; set; }

        public static MvcView DefaultLogOffView { get; set; }
    }

    /// <summary>
    /// A controller action that a route leads to.
    /// </summary>
    public class MvcView
    {
        public MvcView(string controllerName, string actionName)
        {
            ControllerName = controllerName;
            ActionName = actionName;
        }

        public string ControllerName { get; private set; }

        public string ActionName { get; private set; }

        /// <summary>
        /// The URL that the application's routes give for this controller and action, or null
        /// when no route matches.
        /// </summary>
        public string GetVirtualUrl(HttpContextBase httpContext)
        {
            var path = RouteTable.Routes.GetVirtualPath(
                new RequestContext(httpContext, new RouteData()),
                new RouteValueDictionary { { "controller", ControllerName }, { "action", ActionName } });

            return path == null ? null : path.VirtualPath;
        }
    }
}
