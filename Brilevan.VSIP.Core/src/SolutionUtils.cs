/*
 * Adds extension helpers over the DTE automation model. They find a project by name or by regex
 * through solution folders, collect every VSProject2 in the solution, and locate project items by
 * full file path. They also remove empty project folders. The public lookups each delegate to a
 * private recursive walker that checks a node and then descends into its items and sub-projects.
 * DeleteEmptyFolder relies on FindItem and on folder paths ending with a separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VSLangProj80;
using EnvDTE80;
using System.Text.RegularExpressions;
using EnvDTE;

namespace Brilevan.VSIP.Core
{
    public static class SolutionUtils
    {
        public static Project GetProject(this DTE2 vsShell, String projectName)
        {
            // GetVsProject returns null when nothing matches, and so does this.
            return vsShell.GetVsProject(projectName)?.Project;
        }

        public static Project GetProject(this DTE2 vsShell, Regex r)
        {
            return vsShell.GetVsProject(r)?.Project;
        }

        public static VSProject2 GetVsProject(this DTE2 vsShell, String projectName)
        {
            // Returns the first hit in solution order, searching each top-level project's whole
            // subtree before moving on to the next.
            return vsShell.Solution.Projects
                .Cast<Project>()
                .Select(p => GetVsProject(p, projectName, null))
                .FirstOrDefault(result => result != null);
        }

        public static VSProject2 GetVsProject(this DTE2 vsShell, Regex r)
        {
            return vsShell.Solution.Projects
                .Cast<Project>()
                .Select(p => GetVsProject(p, null, r))
                .FirstOrDefault(result => result != null);
        }

        private static VSProject2 GetVsProject(Project p, String projectName, Regex r)
        {
            // A node matches when neither a name nor a regex is given, or when its name equals
            // projectName ignoring case, or when r matches its name. For example, name "Web"
            // matches a project named "web". A matching node counts only if its Object is a
            // VSProject2; otherwise the search goes on into its children.
            if (!((r != null
                || !String.IsNullOrEmpty(projectName))
                && (String.IsNullOrEmpty(projectName)
                   || !p.Name.Equals(projectName, StringComparison.CurrentCultureIgnoreCase))
                && (r == null || !r.IsMatch(p.Name))))
            {
                if (p.Object is VSProject2)
                {
                    return p.Object as VSProject2;
                }
            }

            // ProjectItems is 1-based, and null for an unloaded project. Solution folders expose
            // nested projects through SubProject.
            for (int i = 1; p.ProjectItems != null && i <= p.ProjectItems.Count; ++i)
            {
                if (p.ProjectItems.Item(i) is Project)
                {
                    VSProject2 result = GetVsProject(
                        p.ProjectItems.Item(i) as Project,
                        projectName,
                        r);

                    if (result != null)
                    {
                        return result;
                    }
                }
                else
                {
                    if (p.ProjectItems.Item(i).SubProject != null)
                    {
                        VSProject2 result = GetVsProject(
                            p.ProjectItems.Item(i).SubProject,
                            projectName,
                            r);

                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
            }

            return null;
        }

        public static List<Project> GetAllProjects(this DTE2 vsShell)
        {
            // Maps each collected VSProject2 back to its owning Project, keeping the same order.
            var resultList = GetAllVsProjects(vsShell);

            return resultList.Select(p => p.Project).ToList();
        }

        public static List<VSProject2> GetAllVsProjects(this DTE2 vsShell)
        {
            var resultList = new List<VSProject2>();

            var vsProjects = vsShell.Solution.Projects
                .Cast<Project>()
                .Select(GetAllVsProjects)
                .Where(temp => temp.Count > 0);

            foreach (var temp in vsProjects)
            {
                resultList.AddRange(temp.ToArray());
            }

            return resultList;
        }

        public static List<VSProject2> GetAllVsProjects(Project p)
        {
            var resultList = new List<VSProject2>();

            // A VSProject2 is returned alone, without scanning its items, so only solution folders
            // and other containers are searched further.
            if (p.Object is VSProject2)
            {
                resultList.Add(p.Object as VSProject2);
                return resultList;
            }

            if (p.ProjectItems != null)
            {
                for (int i = 1; i <= p.ProjectItems.Count; ++i)
                {
                    if (p.ProjectItems.Item(i) is Project)
                    {
                        var temp = GetAllVsProjects(
                            p.ProjectItems.Item(i) as Project);

                        if (temp.Count > 0)
                        {
                            resultList.AddRange(temp.ToArray());
                        }
                    }
                    else
                    {
                        if (p.ProjectItems.Item(i).SubProject != null)
                        {
                            var temp = GetAllVsProjects(p.ProjectItems.Item(i).SubProject);

                            if (temp.Count > 0)
                            {
                                resultList.AddRange(temp.ToArray());
                            }
                        }
                    }
                }
            }

            return resultList;
        }

        public static ProjectItem FindItem(this Project project, string itemName)
        {
            return FindItem(project.ProjectItems, itemName);
        }

        private static ProjectItem FindItem(ProjectItems pi, string itemName)
        {
            foreach (ProjectItem item in pi)
            {
                // Compares the item's first full file name with itemName, ordinal and ignoring
                // case, so itemName must be a full path. Folder items end with a separator. The
                // search is depth-first and returns the first hit.
                if (item.FileNames[0].Equals(itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }

                ProjectItem result = FindItem(item.ProjectItems, itemName);

                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public static List<ProjectItem> FindAllItems(this Project project, String itemName)
        {
            return FindAllItems(project.ProjectItems, itemName);
        }

        private static List<ProjectItem> FindAllItems(ProjectItems pi, String itemName)
        {
            List<ProjectItem> resultList = new List<ProjectItem>();

            foreach (ProjectItem item in pi)
            {
                // Physical files are matched on a case-sensitive substring of their full path.
                // Other items, such as folders, are only searched and never added themselves.
                if (item.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFile)
                {
                    if (item.FileNames[0].Contains(itemName))
                    {
                        resultList.Add(item);
                    }
                }
                else
                {
                    var temp = FindAllItems(item.ProjectItems, itemName);

                    if (temp.Count > 0)
                    {
                        resultList.AddRange(temp.ToArray());
                    }
                }
            }

            return resultList;
        }

        public static string GetProjectDirectory(this Document doc)
        {
            // Returns the folder that holds the project file of the project containing this
            // document.
            return Path.GetDirectoryName(doc.ProjectItem.ContainingProject.FullName);
        }

        public static string GetProjectDirectory(this ProjectItem pi)
        {
            return Path.GetDirectoryName(pi.ContainingProject.FullName);
        }

        public static void DeleteEmptyFolder(this Project p, string filePath)
        {
            // Starts at the folder that holds filePath and climbs upward. It stops at the first
            // folder that isn't a project item, still has items, or isn't a physical folder.
            DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(filePath));

            while (true)
            {
                ProjectItem pi;

                // FindItem runs first, so a null result ends the checks before pi is dereferenced.
                // The separator is appended because folder items' file names end with one.
                if ((pi = p.FindItem(di.FullName + Path.DirectorySeparatorChar)) != null
                    && pi.ProjectItems.Count == 0
                    && pi.Kind == EnvDTE.Constants.vsProjectItemKindPhysicalFolder)
                {
                    // ProjectItem.Delete removes the folder from the project and from disk. The
                    // parent is then checked the same way, so a chain of newly emptied folders is
                    // removed bottom-up.
                    pi.Delete();
                    di = di.Parent;
                }
                else
                {
                    break;
                }
            }
        }
    }
}
