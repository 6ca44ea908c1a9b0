// Example of the MVC attribute library: an application that sets its home, log-on and log-off
// views and the default route, then runs both filters on a few requests and prints what each
// decided, and asks IsAuthorizedRole of a small permission list.
namespace MvcAttributes
{
    using System;
    using System.Collections.Generic;
    using System.Security.Principal;
    using System.Web;
    using System.Web.Mvc;
    using System.Web.Routing;
    using Brilevan.Web.Mvc;
    using Brilevan.Web.Mvc.Attributes;
    using Lime.Core;

    /// <summary>
    /// Start must run before any filter is tried. The three views and the route table are static
    /// state that MvcView.GetVirtualUrl reads through RouteTable.Routes.
    /// </summary>
    public class ShopApplication : MvcApplication
    {
        public static void Start()
        {
            DefaultHomeView = new MvcView("Home", "Index");
            DefaultLogOnView = new MvcView("Account", "LogOn");
            DefaultLogOffView = new MvcView("Account", "LogOff");
            // RouteCollection refuses a second route with the same name, so clearing first lets
            // Start run more than once.
            RouteTable.Routes.Clear();
            // With these defaults, Account/LogOn maps to "/Account/LogOn", and Home/Index maps to
            // "/" because every trailing segment equals its default.
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Home", action = "Index", id = UrlParameter.Optional });
        }
    }

    /// <summary>
    /// The actions never run. They only have to exist so that For can find them by name, and each
    /// controller needs a parameterless constructor for Activator.
    /// </summary>
    public class HomeController : Controller { public ActionResult Index() { return null; } }
    public class AccountController : Controller { public ActionResult LogOn() { return null; } }
    public class ProductsController : Controller { public ActionResult Edit() { return null; } }

    /// <summary>A request for a path at the application root "/", by a user or anonymous.</summary>
    public class FakeContext : HttpContextBase
    {
        private readonly FakeRequest _request;
        private readonly FakeResponse _response = new FakeResponse();

        /// <summary>
        /// A null userName gives an identity with an empty name, which GenericIdentity reports as
        /// not authenticated. The empty role array makes IsInRole false for any role.
        /// </summary>
        public FakeContext(string path, string userName)
        {
            _request = new FakeRequest(path);
            User = new GenericPrincipal(new GenericIdentity(userName ?? ""), new string[0]);
        }

        /// <summary>
        /// HttpContextBase's own members throw NotImplementedException, so each member that MVC or
        /// the routes read is overridden here.
        /// </summary>
        public override IPrincipal User { get; set; }
        public override HttpRequestBase Request { get { return _request; } }
        public override HttpResponseBase Response { get { return _response; } }
        /// <summary>
        /// Each context gets its own Items, so nothing stored during one request is seen by the
        /// next.
        /// </summary>
        public override System.Collections.IDictionary Items { get; } = new Dictionary<object, object>();

        /// <summary>The filter's context for the controller's action, as MVC makes it.</summary>
        public AuthorizationContext For(Type controllerType, string actionName)
        {
            var controller = (ControllerBase)Activator.CreateInstance(controllerType);
            // The empty RouteData carries no controller or action values; the filter learns the
            // action only from the descriptor.
            var controllerContext = new ControllerContext(this, new RouteData(), controller);
            // GetMethod finds the public action by name, and an overloaded name would throw
            // AmbiguousMatchException.
            var action = new ReflectedActionDescriptor(controllerType.GetMethod(actionName), actionName,
                new ReflectedControllerDescriptor(controllerType));
            return new AuthorizationContext(controllerContext, action);
        }
    }

    public class FakeRequest : HttpRequestBase
    {
        private readonly string _path;
        public FakeRequest(string path) { _path = path; }
        public override string Path { get { return _path; } }
        public override string RawUrl { get { return _path; } }
        /// <summary>
        /// RouteCollection.GetVirtualPath prefixes URLs with ApplicationPath and then passes them
        /// through ApplyAppPathModifier. Root "/" here and the identity modifier below keep the
        /// route's URL unchanged.
        /// </summary>
        public override string ApplicationPath { get { return "/"; } }
    }

    public class FakeResponse : HttpResponseBase
    {
        private readonly HttpCachePolicyBase _cache = new FakeCachePolicy();
        public override HttpCachePolicyBase Cache { get { return _cache; } }
        public override string ApplyAppPathModifier(string virtualPath) { return virtualPath; }
    }

    public class FakeCachePolicy : HttpCachePolicyBase
    {
        public override void SetProxyMaxAge(TimeSpan delta) { }
        /// <summary>
        /// AuthorizeAttribute.OnAuthorization calls these two members on a request it lets through.
        /// The empty bodies let that happen without a real output cache.
        /// </summary>
        public override void AddValidationCallback(HttpCacheValidateHandler handler, object data) { }
    }

    public static class Program
    {
        public static void Main()
        {
            ShopApplication.Start();
            Decide(new AuthorizedUserAttribute(), "/Account/LogOn", null, typeof(AccountController), "LogOn");
            Decide(new AuthorizedUserAttribute(), "/Products/Edit/7", null, typeof(ProductsController), "Edit");
            Decide(new AuthorizedUserAttribute(), "/Products/Edit/7", "ann", typeof(ProductsController), "Edit");
            Decide(new AuthenticatedAttribute(), "/", null, typeof(HomeController), "Index");
            Decide(new AuthenticatedAttribute(), "/Home/Index", "ann", typeof(HomeController), "Index");
            Decide(new AuthenticatedAttribute(), "/Account/LogOn", null, typeof(AccountController), "LogOn");
            Decide(new ManagerOnlyAttribute(), "/Products/Edit/7", "ann", typeof(ProductsController), "Edit");

            // Patterns are tried in order: "Edit" matches this one first and gets Write and group
            // "Change". "Index" falls to ".*" and gets Read and "View". Swapping the two lines
            // would put Edit in "View".
            AccessControl.Patterns.Add(new ActionTypePattern("^(Edit|Create)", AccessType.Write, "Change"));
            AccessControl.Patterns.Add(new ActionTypePattern(".*", AccessType.Read, "View"));
            // The role id is new on each run, so only the list below ties permissions to it.
            var manager = Guid.NewGuid();
            // Both entries name the manager role. The first uses "*" for every group and action,
            // and the second refuses the Orders group's "Change" actions, the group the Edit
            // pattern yields.
            AuthenticatedAttribute.Permission = new List<Permission>
            {
                new Permission { RoleId = manager, GroupName = "*", ActionName = "*", IsGrant = true },
                new Permission { RoleId = manager, GroupName = "Orders", ActionName = "Change", IsGrant = false },
            };
            foreach (var controller in new[] { "ProductsController", "OrdersController" })
            {
                // The filter is set up through properties alone, with no request context, so
                // IsAuthorizedRole works only from ControllerName, ActionName and the static
                // Permission list.
                var filter = new AuthenticatedAttribute { ControllerName = controller, ActionName = "Edit" };
                Console.WriteLine("IsAuthorizedRole(manager) on {0}.Edit: {1}", controller, filter.IsAuthorizedRole(manager));
            }
        }

        /// <summary>
        /// Prints the filter, path and user, then the verdict on the same line. The verdict is
        /// "passed" when Result stays null, the target controller/action for a route redirect, or
        /// else the result's type name.
        /// </summary>
        private static void Decide(AuthorizeAttribute filter, string path, string userName, Type controller, string action)
        {
            var context = new FakeContext(path, userName).For(controller, action);
            Console.Write("{0} {1} by {2}: ", filter.GetType().Name, path, userName ?? "anonymous");
            try
            {
                filter.OnAuthorization(context);
                var redirect = context.Result as RedirectToRouteResult;
                Console.WriteLine(context.Result == null ? "passed"
                    : redirect != null ? "redirect to " + redirect.RouteValues["controller"] + "/" + redirect.RouteValues["action"]
                    : context.Result.GetType().Name);
            }
            catch (Exception e)
            {
                // A throwing filter prints only the exception's type, so the remaining cases still
                // run.
                Console.WriteLine(e.GetType().Name);
            }
        }
    }

    /// <summary>An application's own rule: signed-in users who are not managers are refused.</summary>
    public class ManagerOnlyAttribute : AuthenticatedAttribute
    {
        /// <summary>
        /// Returns false for every request, whatever its user.
        /// </summary>
        protected override bool IsValidUser(HttpContextBase httpContext)
        {
            return false;
        }
    }
}
