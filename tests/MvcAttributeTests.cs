/*
 * Runs the authorization filters through OnAuthorization against fake request contexts, with the
 * example shop application started before each test. Run builds a context from a path, a user name
 * (null meaning anonymous), a controller type and an action, and then returns it. Each test reads
 * the outcome from that context: a null Result means the request passed, a redirect to Account
 * means it was sent to log on, and an exception means it was refused. Dispose clears the static
 * AccessControl.Patterns list, because the next test would otherwise see it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using Brilevan.Web.Mvc;
using Brilevan.Web.Mvc.Attributes;
using Lime.Core;
using MvcAttributes;
using Xunit;

namespace Brilevan.Tests
{
    /// <summary>Runs the filters as MVC does, in the example application (see examples/MvcAttributes).</summary>
    public class MvcAttributeTests : IDisposable
    {
        public MvcAttributeTests()
        {
            // Runs before every test, since xUnit creates a new instance for each one.
            ShopApplication.Start();
        }

        public void Dispose()
        {
            AccessControl.Patterns.Clear();
        }

        private static AuthorizationContext Run(AuthorizeAttribute filter, string path, string userName, Type controller, string action)
        {
            var context = new FakeContext(path, userName).For(controller, action);
            filter.OnAuthorization(context);
            return context;
        }

        private static string RedirectAction(AuthorizationContext context)
        {
            // IsType both checks the type and casts, so RouteValues can be read.
            var redirect = Assert.IsType<RedirectToRouteResult>(context.Result);
            Assert.Equal("Account", redirect.RouteValues["controller"]);
            // The action value includes the return URL after "/returnUrl/" when one is added.
            return (string)redirect.RouteValues["action"];
        }

        [Fact]
        public void AuthorizedUser_PassesUsersAndTheLogOnUrl_AndRedirectsOtherAnonymousRequests()
        {
            var filter = new AuthorizedUserAttribute();
            // A signed-in user passes, and so does an anonymous request for the log-on URL or a
            // path below it.
            Assert.Null(Run(filter, "/Products/Edit/7", "ann", typeof(ProductsController), "Edit").Result);
            Assert.Null(Run(filter, "/Account/LogOn", null, typeof(AccountController), "LogOn").Result);
            Assert.Null(Run(filter, "/Account/LogOn/x", null, typeof(AccountController), "LogOn").Result);
            // "/Account/LogOnX" is redirected even though it names the same controller and action.
            // This shows that the log-on URL is matched by its path segments, not by the action.
            Assert.Equal("LogOn/returnUrl//Account/LogOnX", RedirectAction(Run(filter, "/Account/LogOnX", null, typeof(AccountController), "LogOn")));
            // The trailing slash of the request path is dropped from the return URL.
            Assert.Equal("LogOn/returnUrl//Products/Edit/7", RedirectAction(Run(filter, "/Products/Edit/7/", null, typeof(ProductsController), "Edit")));
        }

        [Fact]
        public void BothFilters_LeaveTheReturnUrlOff_AtTheApplicationRoot()
        {
            Assert.Equal("LogOn", RedirectAction(Run(new AuthorizedUserAttribute(), "/", null, typeof(HomeController), "Index")));
            Assert.Equal("LogOn", RedirectAction(Run(new AuthenticatedAttribute(), "/", null, typeof(HomeController), "Index")));
        }

        [Fact]
        public void BothFilters_WithNoLogOnView_GiveTheBaseUnauthorizedResult()
        {
            // Without a log-on view, even the log-on URL is refused with the base 401 result
            // instead of passing.
            MvcApplication.DefaultLogOnView = null;
            Assert.IsType<HttpUnauthorizedResult>(Run(new AuthorizedUserAttribute(), "/Account/LogOn", null, typeof(AccountController), "LogOn").Result);
            Assert.IsType<HttpUnauthorizedResult>(Run(new AuthenticatedAttribute(), "/Products/Edit/7", null, typeof(ProductsController), "Edit").Result);
        }

        [Fact]
        public void Authenticated_PassesTheLogOnViewAndValidUsers_RefusesOtherUsers_AndRedirectsAnonymous()
        {
            Assert.Null(Run(new AuthenticatedAttribute(), "/Account/LogOn", null, typeof(AccountController), "LogOn").Result);
            Assert.Null(Run(new AuthenticatedAttribute(), "/Products/Edit/7", "ann", typeof(ProductsController), "Edit").Result);
            Assert.Null(Run(new ManagerOnlyAttribute(), "/Home/Index", "ann", typeof(HomeController), "Index").Result);
            // A user who lacks the role's permission is refused by an exception, not by a Result.
            Assert.Throws<UnauthorizedAccessException>(() => Run(new ManagerOnlyAttribute(), "/Products/Edit/7", "ann", typeof(ProductsController), "Edit"));
            Assert.Equal("LogOn/returnUrl//Products/Edit/7", RedirectAction(Run(new AuthenticatedAttribute(), "/Products/Edit/7", null, typeof(ProductsController), "Edit")));
        }

        /// <summary>Waits in IsValidUser until told to go on, then decides on the role's permissions.</summary>
        private class PausingAttribute : AuthenticatedAttribute
        {
            /// <summary>
            /// Paused tells the test that a request has reached IsValidUser, and GoOn holds that
            /// request there until the test sets it.
            /// </summary>
            public readonly ManualResetEventSlim Paused = new ManualResetEventSlim();
            public readonly ManualResetEventSlim GoOn = new ManualResetEventSlim();
            public Guid Role;

            protected override bool IsValidUser(HttpContextBase httpContext)
            {
                Paused.Set();
                GoOn.Wait();
                // IsAuthorizedRole decides from the controller and action held for the request
                // being checked.
                return IsAuthorizedRole(Role);
            }
        }

        [Fact]
        public void Authenticated_SharedByTwoRequestsAtOnce_DecidesEachOnItsOwnAction()
        {
            var clerk = Guid.NewGuid();
            // Permission is static: the clerk role may run any action in the Home group and
            // nothing else.
            AuthenticatedAttribute.Permission = new List<Permission> { new Permission { RoleId = clerk, GroupName = "Home", ActionName = "*", IsGrant = true } };
            var filter = new PausingAttribute { Role = clerk };
            // The first request runs on another thread, so it can block in IsValidUser while the
            // test goes on.
            var edit = Task.Run(() => Run(filter, "/Products/Edit/7", "ann", typeof(ProductsController), "Edit"));
            filter.Paused.Wait();
            // MVC hands the same filter to a second request while the first is deciding.
            Assert.Null(Run(filter, "/Home/Index", "ann", typeof(HomeController), "Index").Result);
            filter.GoOn.Set();
            // GetResult rethrows the task's original exception rather than an AggregateException.
            Assert.Throws<UnauthorizedAccessException>(() => edit.GetAwaiter().GetResult());
        }

        [Fact]
        public void IsAuthorizedRole_MatchesRoleControllerActionGroupAndAccessType_AndADenyWins()
        {
            // "Edit" matches both patterns. The expectations below hold only with the first one
            // winning, so Edit counts as Write under the name "Change", while any other action
            // counts as Read under "View".
            AccessControl.Patterns.Add(new ActionTypePattern("^Edit", AccessType.Write, "Change"));
            AccessControl.Patterns.Add(new ActionTypePattern(".*", AccessType.Read, "View"));
            var manager = Guid.NewGuid();
            var clerk = Guid.NewGuid();
            AuthenticatedAttribute.Permission = new List<Permission>
            {
                new Permission { RoleId = manager, GroupName = "*", ActionName = "*", IsGrant = true },
                new Permission { RoleId = manager, GroupName = "Orders", ActionName = "Change", IsGrant = false },
                new Permission { RoleId = clerk, GroupName = "Products", ActionName = "Edit", ActionType = (byte)AccessType.Read, IsGrant = true },
                new Permission { RoleId = clerk, GroupName = "Orders", ActionName = null, IsGrant = true },
            };
            // Each check uses a new attribute with ControllerName and ActionName set directly,
            // without going through OnAuthorization. The "Controller" suffix is expected to be
            // dropped, so that "OrdersController" matches the group "Orders".
            Func<Guid, string, string, bool> allowed = (role, controller, action) =>
                new AuthenticatedAttribute { ControllerName = controller, ActionName = action }.IsAuthorizedRole(role);

            // The empty role is expected to be allowed everything.
            Assert.True(allowed(Guid.Empty, "OrdersController", "Edit"));
            Assert.True(allowed(manager, "ProductsController", "Edit"));
            // The manager's grant on every group loses to the deny on Orders/Change, because Edit
            // maps to "Change".
            Assert.False(allowed(manager, "OrdersController", "Edit"));
            // Details maps to "View", so the deny does not apply and the manager's grant on every
            // group allows it.
            Assert.True(allowed(manager, "OrdersController", "Details"));
            // The clerk's grant is limited to Read, but Edit is a Write action.
            Assert.False(allowed(clerk, "ProductsController", "Edit"));
            // A null ActionName grants every action in Orders.
            Assert.True(allowed(clerk, "OrdersController", "Edit"));
            // No permission names Customers, so the request is refused.
            Assert.False(allowed(clerk, "CustomersController", "Edit"));
        }
    }
}
