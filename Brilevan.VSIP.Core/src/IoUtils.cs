/*
 * Gives file and path helpers for the package. Reads and writes text files while other processes
 * hold them open, and creates any missing folders before writing. Also turns absolute paths into
 * "~/" logical paths or into "../" relative paths, and filters path lists. WriteFileContent
 * compares against ReadFileContent before writing, and both report failures through ErrorUtils
 * instead of throwing.
 */
namespace Brilevan.VSIP.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Text;
    using Brilevan.Core.Helpers;

    public static class IoUtils
    {
        /// <summary>
        /// Opens with FileShare.ReadWrite so a file that another writer holds open can still be
        /// read. A missing file shows a message and yields null; other exceptions reach the caller.
        /// </summary>
        public static string ReadFileContent(string filePath)
        {
            try
            {
                using (StreamReader sr = new StreamReader(
                    new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.ReadWrite)))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (FileNotFoundException ex)
            {
                return ErrorUtils.ShowError(ex, StringHelper.Eval(Resources.FileNotFoundException, ex.FileName));
            }
        }

        public static void WriteFileContent(string filePath, string fileContent)
        {
            // A missing file gets its folders and an empty file first, so the FileMode.Open below
            // always has something to open.
            if (!File.Exists(filePath))
            {
                CreateDirectory(Path.GetDirectoryName(filePath));
                File.Create(filePath).Close();
            }
            else if (fileContent == ReadFileContent(filePath))
            {
                // Same text already on disk: nothing is written, so the file and its timestamp
                // stay as they were.
                return;
            }

            try
            {
                using (StreamWriter sw = new StreamWriter(
                    new FileStream(
                        filePath,
                        FileMode.Open,
                        FileAccess.Write,
                        FileShare.Read),
                    Encoding.UTF8))
                {
                    sw.Write(fileContent);
                    // Cuts off what is left of a longer old file, after the last byte written.
                    sw.Flush();
                    sw.BaseStream.SetLength(sw.BaseStream.Position);
                }
            }
            catch (Exception ex)
            {
                // Write failures are shown to the user and never rethrown, so callers can't tell
                // that a write failed.
                ErrorUtils.ShowError(ex);
            }
        }

        public static string GetFileName(FileInfo fi)
        {
            // Returns the text before the first dot, so "a.min.js" gives "a". A name with no dot
            // makes IndexOf return -1, and Substring then throws ArgumentOutOfRangeException.
            return fi.Name.Substring(0, fi.Name.IndexOf("."));
        }

        public static void CreateDirectory(string directoryPath)
        {
            DirectoryInfo di = new DirectoryInfo(directoryPath);

            List<string> directoryPaths = new List<string>();

            // Walks up to the nearest existing ancestor and inserts each missing folder at the
            // front, so the folders are created outermost first. With C:\a existing, C:\a\b\c
            // gives [C:\a\b, C:\a\b\c].
            while (!di.Exists)
            {
                directoryPaths.Insert(0, di.FullName);

                di = di.Parent;
            }

            foreach (string path in directoryPaths)
            {
                Directory.CreateDirectory(path);
            }
        }

        public static string GetLogicalPath(string baseDirectory, string filePath)
        {
            // Removes every occurrence of baseDirectory, turns backslashes into slashes and drops
            // the leading separator. Base C:\site and file C:\site\Scripts\a.js give
            // "~/Scripts/a.js".
            return "~/"
                 + filePath.Replace(baseDirectory, "").Replace("\\", "/").Substring(1);
        }

        public static string GetRelativePath(string currentDirectory, string filePath)
        {
            // currentDirectory's last segment is dropped here, so passing a file path compares
            // from that file's folder.
            string baseDirectory = Path.GetDirectoryName(currentDirectory);
            string[] baseDirectoryParts = baseDirectory.Split(Path.DirectorySeparatorChar);
            string[] filePathParts = filePath.Split(Path.DirectorySeparatorChar);
            string relativePath = "";
            if (baseDirectoryParts.Length > 0 && filePathParts.Length > 0)
            {
                int i = 0;
                // Base segments equal to filePath's segment at position i advance i, up to the first
                // that differs; from there each adds "../". Base C:\a\b and file C:\a\c\x.js give
                // "../c/x.js".
                foreach (string path in baseDirectoryParts)
                {
                    if (relativePath == "" && path == filePathParts[i])
                    {
                        i++;
                    }
                    else
                    {
                        relativePath += "../";
                    }
                }
                for (int j = i; j < filePathParts.Length; j++)
                {
                    relativePath = relativePath + filePathParts[j] + "/";
                }
                // Drops the "/" that the loop appends after the final segment.
                return relativePath.Substring(0, relativePath.Length - 1);
            }
            return filePath;
        }

        public static string[] FilterByPath(this string[] files, string path)
        {
            // Keeps the entries that do not start with path and drops the ones that do, in their
            // original order.
            return files.Where(s => !s.StartsWith(path)).ToArray();
        }
    }
}
