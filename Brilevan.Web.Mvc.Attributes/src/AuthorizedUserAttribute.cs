using System;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;

namespace Brilevan.Web.Mvc.Attributes
{
    public class AuthorizedUserAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Filter Context of this authorization
        /// </summary>
        protected AuthorizationContext FilterContext
        {
            // MVC shares one filter instance among all requests: each thread keeps its own context.
            get { return _filterContext.Value; }
            set { _filterContext.Value = value; }
        }

        private readonly ThreadLocal<AuthorizationContext> _filterContext = new ThreadLocal<AuthorizationContext>();

        public AuthorizedUserAttribute()
        {
            // Int32.MaxValue makes this filter run after every other authorization filter that
            // sets a lower Order.
            Order = Int32.MaxValue;
        }

        public override void OnAuthorization(AuthorizationContext filterContext)
        {
            // Kept so derived classes can read the context during AuthorizeCore, which receives
            // only the HttpContext.
            FilterContext = filterContext;
            base.OnAuthorization(filterContext);
        }

        /// <summary>
        /// Anonymous requests pass only when a login view is configured and the path is that login
        /// URL, otherwise login would redirect to itself.
        /// </summary>
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            //In the login page is it defined a RawUrl (with extension) 
            //that is accessed only by unauthenticated users.
            return httpContext.User.Identity.IsAuthenticated
                || (MvcApplication.DefaultLogOnView != null
                    && IsLogOnRequest(httpContext.Request.Path, MvcApplication.DefaultLogOnView.GetVirtualUrl(httpContext)));
        }

        private static bool IsLogOnRequest(string path, string logOnUrl)
        {
            if (String.IsNullOrEmpty(path) || String.IsNullOrEmpty(logOnUrl)) return false;
            if (!path.StartsWith(logOnUrl, StringComparison.OrdinalIgnoreCase)) return false;
            // Prefix match must end on a segment boundary, so "/Account/LogOn/x" counts but
            // "/Account/LogOnX" does not; a login URL ending in "/" already marks the boundary.
            return path.Length == logOnUrl.Length
                || logOnUrl.EndsWith("/")
                || path[logOnUrl.Length] == '/';
        }

        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            if (MvcApplication.DefaultLogOnView == null)
                base.HandleUnauthorizedRequest(filterContext);
            else
            {
                //parameters
                string url = filterContext.HttpContext.Request.RawUrl;
                // Trailing slash is dropped, here and from ApplicationPath, and both are compared
                // case folded so a request for the application root gets no returnUrl.
                if (url.EndsWith("/")) url = url.Substring(0, url.Length - 1);

                //redirect alla generica login page
                filterContext.Result = new RedirectToRouteResult(new RouteValueDictionary {
                    { "controller", MvcApplication.DefaultLogOnView.ControllerName },
                    { "action", MvcApplication.DefaultLogOnView.ActionName +
                        (url.ToUpper() == filterContext.HttpContext.Request.ApplicationPath.TrimEnd('/').ToUpper()
                            ? ""
                            : "/returnUrl/" + url) }
                });
            }
        }
    }
}
