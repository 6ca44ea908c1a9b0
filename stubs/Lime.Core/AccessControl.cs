// Replacement for the Lime.Core access-control library, which no registry serves. It holds only
// the members that Brilevan.Web.Mvc.Attributes calls, and computes them from the application's
// own list of action patterns.
namespace Lime.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>The kind of access an action needs.</summary>
    public enum AccessType : byte
    {
        None = 0,
        Read = 1,
        Write = 2
    }

    /// <summary>A permission of a role (null for every role) on a controller group and action.</summary>
    public class Permission
    {
        public Guid? RoleId { get; set; }
        public string GroupName { get; set; }
        public string ActionName { get; set; }
        public byte? ActionType { get; set; }
        public bool IsGrant { get; set; }
    }

    /// <summary>Action names matching Pattern need AccessType and belong to ActionGroupName.</summary>
    public class ActionTypePattern
    {
        public ActionTypePattern(string pattern, AccessType accessType, string actionGroupName)
        {
            Pattern = new Regex(pattern, RegexOptions.IgnoreCase);
            AccessType = accessType;
            ActionGroupName = actionGroupName;
        }

        public Regex Pattern { get; private set; }
        public AccessType AccessType { get; private set; }
        public string ActionGroupName { get; private set; }
    }

    public class ActionInfo
    {
        public string ActionGroupName { get; set; }
    }

    public static class AccessControl
    {
        private static List<ActionTypePattern> _patterns = new List<ActionTypePattern>();

        /// <summary>The application's patterns, tried in order.</summary>
        public static List<ActionTypePattern> Patterns
        {
            get { return _patterns; }
            set { _patterns = value; }
        }

        /// <summary>The action's group, from the first matching pattern; null where none matches.</summary>
        public static ActionInfo GetActionInfo(string actionName)
        {
            ActionTypePattern pattern;
            GetAccessType(actionName, out pattern);
            return new ActionInfo { ActionGroupName = pattern == null ? null : pattern.ActionGroupName };
        }

        /// <summary>The access type of the first pattern matching the action; None where none matches.</summary>
        public static AccessType GetAccessType(string actionName, out ActionTypePattern pattern)
        {
            pattern = Patterns.FirstOrDefault(p => actionName != null && p.Pattern.IsMatch(actionName));
            return pattern == null ? AccessType.None : pattern.AccessType;
        }
    }
}
