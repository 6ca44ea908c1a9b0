namespace Brilevan.Core.Helpers
{
    using System.Text;

    public static class StringHelper
    {
        public static string Eval(string format, params object[] args)
        {
            return string.Format(format, args);
        }

        public static void Add(StringBuilder sb)
        {
            sb.AppendLine();
        }

        /// <summary>
        /// Appends one line. Text without arguments is appended as it stands, so "{" and "}"
        /// need no escaping.
        /// </summary>
        public static void Add(StringBuilder sb, string format, params object[] args)
        {
            sb.AppendLine(args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
