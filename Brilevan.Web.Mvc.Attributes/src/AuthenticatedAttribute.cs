/*
 * An MVC authorization filter that always admits the configured log-on and log-off actions. Any
 * other action must pass the base check and then either be the home action for a signed-in user or
 * pass a permission lookup. OnAuthorization stores the context for the current thread before the
 * base class calls AuthorizeCore, which reads the controller and action names from it.
 * IsAuthorizedRole matches those names against a static permission list that all instances share.
 * A signed-in user who is refused gets an exception, and an anonymous one is sent to the log-on
 * action when it is configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using Lime.Core;

namespace Brilevan.Web.Mvc.Attributes
{
	public class AuthenticatedAttribute : AuthorizeAttribute
	{
		public AuthenticatedAttribute()
		{
			// The highest possible Order runs this filter after filters of the same scope that
			// have lower Order values.
			this.Order = int.MaxValue;
		}

		// MVC shares one filter instance among all requests: each thread keeps its own request's values.
		private readonly ThreadLocal<AuthorizationContext> _filterContext = new ThreadLocal<AuthorizationContext>();
		protected AuthorizationContext FilterContext
		{
			get { return _filterContext.Value; }
			set { _filterContext.Value = value; }
		}

		/// <summary>
		/// Static, so one list serves every instance and thread. It must be assigned before a
		/// non-empty role reaches IsAuthorizedRole, because Where is called on it directly.
		/// </summary>
		private static List<Permission> _permission;
		public static List<Permission> Permission
		{
			get { return _permission; }
			set { _permission = value; }
		}

		private readonly ThreadLocal<string> _controller = new ThreadLocal<string>();
		public string ControllerName
		{
			get { return _controller.Value; }
			set { _controller.Value = value; }
		}

		private readonly ThreadLocal<string> _action = new ThreadLocal<string>();
		public string ActionName
		{
			get { return _action.Value; }
			set { _action.Value = value; }
		}

		public override void OnAuthorization(AuthorizationContext filterContext)
		{
			// This must come before the base call, because AuthorizeCore reads the controller and
			// action names from FilterContext.
			this.FilterContext = filterContext;
			base.OnAuthorization(filterContext);
		}
		
		protected override bool AuthorizeCore(HttpContextBase httpContext)
		{
			this.ControllerName = this.FilterContext.ActionDescriptor.ControllerDescriptor.ControllerName;
			this.ActionName = this.FilterContext.ActionDescriptor.ActionName;

			// The log-on and log-off actions pass without checks, so an anonymous user sent to log
			// on is not refused again at that action.
			if (
				(MvcApplication.DefaultLogOnView != null && this.ControllerName == MvcApplication.DefaultLogOnView.ControllerName && this.ActionName == MvcApplication.DefaultLogOnView.ActionName)
				||
				(MvcApplication.DefaultLogOffView != null && this.ControllerName == MvcApplication.DefaultLogOffView.ControllerName && this.ActionName == MvcApplication.DefaultLogOffView.ActionName)
				)
			{
				return true;
			}
			else
				return
					base.AuthorizeCore(httpContext) 
					&& (
						(httpContext.User.Identity.IsAuthenticated 
						&& MvcApplication.DefaultHomeView != null 
						&& ControllerName == MvcApplication.DefaultHomeView.ControllerName 
						&& ActionName == MvcApplication.DefaultHomeView.ActionName) 
						|| this.IsValidUser(httpContext)
						);
		}

		protected virtual bool IsValidUser(HttpContextBase httpContext)
		{
			// Guid.Empty makes IsAuthorizedRole return true at once, so by default any user who
			// passes the base check is admitted. Subclasses supply a real role.
			return this.IsAuthorizedRole(Guid.Empty);
		}

		public virtual bool IsAuthorizedRole(Guid roleId)
		{
			if (roleId == Guid.Empty) return true;

			// Every occurrence is removed, so "OrdersController" becomes "Orders" to match a
			// permission's GroupName.
			ControllerName = ControllerName.Replace("Controller", "");

			//determine the action group, if any
			string actionGroupName = !String.IsNullOrWhiteSpace(this.ActionName) ? AccessControl.GetActionInfo(this.ActionName).ActionGroupName : null;
			ActionTypePattern actionPattern;
			AccessType actionType = AccessControl.GetAccessType(this.ActionName, out actionPattern);

			// A null RoleId, a "*" GroupName, a null or "*" ActionName, or a null ActionType each
			// match anything for that field.
			var permissions =
				Permission
				.Where(x =>
					(
						(!x.RoleId.HasValue || x.RoleId.Value == roleId)
						//only looking for our controller, or all controllers, our current action specifically or a group it is in or all actions/groups in our specific controller or all controllers
					    && (
							 (x.GroupName == "*" || x.GroupName.Equals(this.ControllerName, StringComparison.CurrentCultureIgnoreCase))
							 && (x.ActionName == null || x.ActionName == "*" || x.ActionName.Equals(actionGroupName, StringComparison.CurrentCultureIgnoreCase) || x.ActionName.Equals(this.ActionName, StringComparison.CurrentCultureIgnoreCase))
							 && (!x.ActionType.HasValue || x.ActionType.Value == (byte)actionType)
							)
					)
				)
				.ToList()
				;

			// A grant scores 1 and a deny scores -1, so a single matching deny brings Min to -1
			// and refuses access. No match at all also refuses.
			return permissions.Count > 0 && permissions.Min(x => x.IsGrant ? 1 : -1) > 0;
		}

		protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
		{
			// A signed-in user who fails the check gets an exception instead of being sent to log
			// on again.
			if (filterContext.HttpContext.User.Identity.IsAuthenticated)
			{
				throw new UnauthorizedAccessException();
			}

			if (MvcApplication.DefaultLogOnView != null)
			{
				string redirectUrl = filterContext.HttpContext.Request.RawUrl;

				// Trimming the trailing slash lets the root request be recognised. For example,
				// "/" becomes "", which equals "/" trimmed, so no returnUrl is appended.
				if (redirectUrl.EndsWith("/"))
					redirectUrl = redirectUrl.Substring(0, redirectUrl.Length - 1);

				filterContext.Result =
					new RedirectToRouteResult(
						//note this assumes that the proper parameters exist and the controller has an index
						new RouteValueDictionary { 
								{ "controller", MvcApplication.DefaultLogOnView.ControllerName }, 
								{ "action", MvcApplication.DefaultLogOnView.ActionName + 
									(
										!redirectUrl.Equals(filterContext.HttpContext.Request.ApplicationPath.TrimEnd('/'), StringComparison.CurrentCultureIgnoreCase) ? "/returnUrl/" + redirectUrl : ""
									)
								} 
						});
			}
			else
			{
				// With no log-on view configured, the base class produces its standard
				// unauthorized result.
				base.HandleUnauthorizedRequest(filterContext);
			}
		}
	}
}
