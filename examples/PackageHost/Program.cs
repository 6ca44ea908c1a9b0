// Plays Visual Studio's part for the package: opens a solution in the stand-in host, loads
// CorePackage as Visual Studio does when a solution exists, does one user action, and prints
// each project's items afterwards.
namespace PackageHost
{
    using System;
    using System.IO;
    using EnvDTE;
    using Brilevan.VSIP.MainPackage;
    using VisualStudioHost;

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3 || (args[1] == "rename" && args.Length < 4))
            {
                Console.Error.WriteLine("usage: PackageHost.exe <solution .sln> <open|save|add|rename|remove> <file, relative to the solution's folder> [new name]");
                return 2;
            }

            // A file to add comes onto the disk after the solution is open, so that no project
            // holds it yet.
            var addedFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), args[2]);
            var added = args[1] == "add" ? File.ReadAllBytes(addedFile) : null;
            if (added != null)
                File.Delete(addedFile);

            var host = new VsHost(args[0]);
            Console.WriteLine("CorePackage loaded: " + host.Load(new CorePackage()));

            switch (args[1])
            {
                case "open": host.Open(args[2]); break;
                case "save": host.Save(args[2]); break;
                case "add": File.WriteAllBytes(addedFile, added); host.Add(args[2]); break;
                case "rename": host.Rename(args[2], args[3]); break;
                case "remove": host.Remove(args[2]); break;
                default: Console.Error.WriteLine("unknown action " + args[1]); return 2;
            }

            foreach (Project project in host.Solution.Projects)
            {
                Console.WriteLine(project.Name);
                Print(project.ProjectItems, "  ");
            }

            return 0;
        }

        private static void Print(ProjectItems items, string indent)
        {
            if (items == null)
                return;
            foreach (ProjectItem item in items)
            {
                var customTool = item.Properties.Item("CustomTool");
                Console.WriteLine(indent + item.Name + (customTool == null ? "" : " (CustomTool: " + customTool.Value + ")"));
                Print(item.ProjectItems, indent + "  ");
            }
        }
    }
}
