namespace Brilevan.Web.Utils
{
    using System.IO;

    public static class IOUtils
    {
        /// <summary>
        /// Resolves path against basePath: "~/Scripts" is relative to the application at basePath,
        /// "../x.js" is relative to basePath, and an absolute path stays as it is. The result is
        /// normalized.
        /// </summary>
        public static string GetFullPath(string basePath, string path)
        {
            if (path.StartsWith("~/"))
            {
                path = path.Substring(2);
            }

            return Path.GetFullPath(Path.Combine(basePath, path));
        }
    }
}
