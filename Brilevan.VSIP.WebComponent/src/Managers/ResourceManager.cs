/*
 * Keeps generated helpers in step with the .resx files of the project named by
 * Config.ViewProjNamespace, driven by Visual Studio document and project-item events that the
 * constructor subscribes to. A resx whose name has one dot is treated as a page's own resource.
 * Saving or adding it writes a C# accessor class into the project named by
 * Config.GlobalProjNamespace, JavaScript stub files into the vsdoc folder, and an Import directive
 * into the page beside it. Renaming or removing it deletes the old class and import. Resx files
 * whose names have more dots are nested under the one-dot file that shares their base name and
 * folder. GenerateResourceFile, DeleteGeneratedResourceFile and GetGeneratedResourcePath derive
 * the class location and namespace by the same logical-path rule, so they must change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using EnvDTE;
using Brilevan.Core.Helpers;
using Brilevan.VSIP.Core;
using Brilevan.VSIP.Core.Interfaces;
using Brilevan.Web.Utils;

namespace Brilevan.VSIP.WebComponent.Managers {
    public class ResourceManager : IComponent, IDisposable {
        private const string ResourceFileExtension = ".resx";
        /// <summary>
        /// Host package, used for the shell (VsShell), the solution and the event sources; it is
        /// set once in the constructor.
        /// </summary>
        private IPackage _package;

        private IPackage Package {
            get { return _package; }
            set { _package = value; }
        }

        /// <summary>
        /// Supplies the two project names, the vsdoc folder, the view folder and the view-page
        /// extensions that every path rule below depends on.
        /// </summary>
        private PackageConfig _config;

        private PackageConfig Config {
            get { return _config; }
            set { _config = value; }
        }

        /// <summary>
        /// Held in a field so the DocumentEvents object stays referenced for as long as the manager
        /// is alive while its handlers are attached.
        /// </summary>
        private DocumentEvents _docEvents;

        private DocumentEvents DocEvents {
            get { return _docEvents; }
            set { _docEvents = value; }
        }

        /// <summary>
        /// Package.Event and Package.ProjectItemsEvents must already be non-null here, because all
        /// five handlers are attached immediately.
        /// </summary>
        public ResourceManager(IPackage package, PackageConfig config) {
            Package = package;
            Config = config;
            DocEvents = Package.Event.DocumentEvents;
            DocEvents.DocumentOpened += DocEventsDocumentOpened;
            DocEvents.DocumentSaved += DocEventsDocumentSaved;
            Package.ProjectItemsEvents.ItemAdded += ProjectItemsEvents_ItemAdded;
            Package.ProjectItemsEvents.ItemRenamed += ProjectItemsEvents_ItemRenamed;
            Package.ProjectItemsEvents.ItemRemoved += ProjectItemsEvents_ItemRemoved;
        }

        /// <summary>
        /// Acts only on resx documents of the view project, and sets their CustomTool property to
        /// null when that property exists.
        /// </summary>
        private void DocEventsDocumentOpened(Document doc) {
            // dirty hack - fix going to resx file message
            if (doc.Name.EndsWith(ResourceFileExtension)) {
                if (Config.ViewProjNamespace == doc.ProjectItem.ContainingProject.Name) {
                    if (doc.ProjectItem.Properties.Item("CustomTool") != null) {
                        doc.ProjectItem.Properties.Item("CustomTool").Value = null;
                    }
                }
            }
        }

        /// <summary>
        /// Only one-dot names pass, so "Index.resx" is regenerated and "Index.x.resx" is ignored.
        /// The project directory is taken from the document here, and the logical path is measured
        /// from it.
        /// </summary>
        private void DocEventsDocumentSaved(Document doc) {
            if (!doc.Name.EndsWith(ResourceFileExtension) || doc.Name.IndexOf('.') != doc.Name.LastIndexOf('.'))
                return;
            if (Config.ViewProjNamespace == doc.ProjectItem.ContainingProject.Name) {
                GenerateResourceFile(SolutionUtils.GetProjectDirectory(doc), doc.FullName, false);
            }
        }

        /// <summary>
        /// A multi-dot resx is not generated itself; it only has to be nested under its one-dot
        /// parent. A one-dot resx gets its class, stubs and import at once.
        /// </summary>
        private void ProjectItemsEvents_ItemAdded(ProjectItem projectItem) {
            // if it is not resource file, skip it
            if (!projectItem.Name.EndsWith(ResourceFileExtension))
                return;

            // filter out resx of other project
            if (Config.ViewProjNamespace != projectItem.ContainingProject.Name)
                return;

            // More than one dot marks a child resx, for example "Index.x.resx" versus
            // "Index.resx".
            if (projectItem.Name.IndexOf('.') != projectItem.Name.LastIndexOf('.')) {
                UpdateResourceHierarchy();
            } else {
                GenerateResourceFile(Path.GetDirectoryName(projectItem.ContainingProject.FullName), projectItem.get_FileNames(0), true);
            }
        }

        /// <summary>
        /// The old name decides whether this was a resx; the new name may already differ.
        /// </summary>
        private void ProjectItemsEvents_ItemRenamed(ProjectItem projectItem, string oldName) {
            // filter results besides resource files
            if (!oldName.EndsWith(ResourceFileExtension, StringComparison.OrdinalIgnoreCase))
                return;

            if (Config.ViewProjNamespace == projectItem.ContainingProject.Name) {
                // generate new .cs file
                if (oldName.IndexOf('.') == oldName.LastIndexOf('.')) {
                    var newPath = projectItem.get_FileNames(0);
                    var parentPath = Path.GetDirectoryName(newPath);
                    // delete old .cs file 
                    DeleteGeneratedResourceFile(SolutionUtils.GetProjectDirectory(projectItem), Path.GetDirectoryName(newPath) + Path.DirectorySeparatorChar + oldName);
                    GenerateResourceFile(Path.GetDirectoryName(projectItem.ContainingProject.FullName), newPath, true);
                    // The loop adds and deletes children, so it walks a copy of the list.
                    foreach (ProjectItem pi in projectItem.ProjectItems.Cast<ProjectItem>().ToList()) {
                        var oldFilePath = pi.get_FileNames(0);
                        // Child paths swap the old base-name prefix for the new one. Renaming
                        // Index.resx to About.resx turns ".../Index.x.resx" into
                        // ".../About.x.resx". The file is copied, the old item deleted, and the
                        // copy added under the renamed parent.
                        var newFilePath = pi.get_FileNames(0)
                                              .Replace(parentPath + Path.DirectorySeparatorChar + oldName.Substring(0, oldName.IndexOf('.')) + ".",
                                                       parentPath + Path.DirectorySeparatorChar + projectItem.Name.Substring(0, projectItem.Name.IndexOf('.')) + ".");
                        File.Copy(oldFilePath, newFilePath);
                        pi.Delete();
                        projectItem.ProjectItems.AddFromFile(newFilePath);
                    }
                }
            }
            // Runs for every renamed resx, including one-dot and multi-dot files and those of
            // other projects, and re-nests the whole view project.
            UpdateResourceHierarchy();
        }

        /// <summary>
        /// Only one-dot resx files have a generated class and import to delete; child resx removals
        /// are ignored.
        /// </summary>
        private void ProjectItemsEvents_ItemRemoved(ProjectItem projectItem) {
            // only view resx files are handled
            if (!projectItem.Name.EndsWith(ResourceFileExtension) || projectItem.Name.IndexOf('.') != projectItem.Name.LastIndexOf('.'))
                return;

            if (Config.ViewProjNamespace == projectItem.ContainingProject.Name) {
                DeleteGeneratedResourceFile(projectItem);
            }
        }


        /// <summary>
        /// Scans every resx in the view project and splits it into one-dot views and multi-dot
        /// templates.
        /// </summary>
        private void UpdateResourceHierarchy() {
            var items = SolutionUtils.FindAllItems(SolutionUtils.GetProject(Package.VsShell, Config.ViewProjNamespace), ResourceFileExtension);
            var views = new List<ProjectItem>();
            var templates = new List<ProjectItem>();
            foreach (ProjectItem item in items) {
                if (item.Name.IndexOf('.') == item.Name.LastIndexOf('.')) {
                    views.Add(item);
                    continue;
                }
                templates.Add(item);
            }
            foreach (ProjectItem view in views) {
                // The lambda below reads pi, a local copy of the current view.
                var pi = view;
                // A template matches when the text before its first dot equals the view's and both
                // files sit in the same folder. Views/Home/Index.resx gets Views/Home/Index.x.resx
                // as a child, but not Views/Other/Index.x.resx.
                foreach (ProjectItem template in templates.Where(otherPi => pi.Name.Substring(0, pi.Name.IndexOf('.')) == otherPi.Name.Substring(0, otherPi.Name.IndexOf('.')) && Path.GetDirectoryName(pi.get_FileNames(0)) == Path.GetDirectoryName(otherPi.get_FileNames(0)))) {
                    view.ProjectItems.AddFromFile(template.get_FileNames(0));
                }
            }
        }

        #region Resource Code Generation
        /// <summary>
        /// Writes the C# class to disk before adding it to the global project, then writes the
        /// JavaScript stubs, then the page import. isCreateFile is accepted but not read in this
        /// body.
        /// </summary>
        public void GenerateResourceFile(string projectPath, string documentPath, bool isCreateFile) {
            var fileInfo = new FileInfo(documentPath);

            // True when a page with the same file name sits beside the resx; it appends "View" to
            // the class and file name.
            bool isResourceOfView = IsResourceOfView(fileInfo);

            var logicalPath = IoUtils.GetLogicalPath(projectPath, documentPath);
            // The location is the logical path up to its last "/". Its first two characters are
            // dropped and slashes become dots. A remaining part "Views/Home" gives the namespace
            // <GlobalProjNamespace>.Views.Home.
            var resourceLocation = logicalPath.Substring(0, logicalPath.LastIndexOf("/"));
            var resourceNamespace = Config.GlobalProjNamespace + "." + resourceLocation.Substring(2).Replace("/", ".");

            XPathDocument doc = new XPathDocument(documentPath);
            XPathNavigator nav = doc.CreateNavigator();
            // Each <data> element under <root> becomes one static property of the generated class.
            var iter = nav.Select("/root/data");

            StringBuilder sb = new StringBuilder();
            StringHelper.Add(sb, "using System.Collections.Generic;");
            StringHelper.Add(sb, "using System.Xml.Linq;");
            StringHelper.Add(sb, "using Brilevan.Core.Attributes;");
            StringHelper.Add(sb, "using Brilevan.Web.Mvc;");
            StringHelper.Add(sb);
            StringHelper.Add(sb, "//This class is generated by " + ReflectionHelper.GetProductName(Assembly.GetExecutingAssembly()) + " when resource file is saved.");
            StringHelper.Add(sb, "namespace {0}", resourceNamespace);
            StringHelper.Add(sb, "{");
            StringHelper.Add(sb, "    [AutoGenerated]");
            StringHelper.Add(sb, "    [ResourceLocation(\"{0}\")]", resourceLocation);
            // Index.resx beside Index.aspx yields class IndexView; without a page it yields class
            // Index.
            StringHelper.Add(sb, "    public class {0}{1}", IoUtils.GetFileName(fileInfo), isResourceOfView ? "View" : "");
            StringHelper.Add(sb, "    {");
            // Each data element's name attribute is written as an identifier, with each character
            // that cannot stand in one, such as a dot or a space, made "_". The generated getter
            // looks the unchanged key up at run time.
            while (iter.MoveNext()) {
                StringHelper.Add(sb, "        public static string {0}", Regex.Replace(iter.Current.GetAttribute("name", ""), @"\W", "_"));
                StringHelper.Add(sb, "        {");
                StringHelper.Add(sb, "            get");
                StringHelper.Add(sb, "            {");
                StringHelper.Add(sb, "                return resource.GetString(\"{0}\");", iter.Current.GetAttribute("name", ""));
                StringHelper.Add(sb, "            }");
                StringHelper.Add(sb, "        }");
                StringHelper.Add(sb);
            }
            StringHelper.Add(sb, "        public static void LoadResource()");
            StringHelper.Add(sb, "        {");
            StringHelper.Add(sb, "            resource.LoadResource();");
            StringHelper.Add(sb, "        }");
            StringHelper.Add(sb);
            // The getters and LoadResource above all call through this one static dictionary field
            // of the generated class.
            StringHelper.Add(sb, "        private static IDictionary<string, XDocument> resource = new Dictionary<string, XDocument>();");
            StringHelper.Add(sb, "    }");
            StringHelper.Add(sb, "}");

            // The class file goes under <solution folder>/<GlobalProjNamespace>/ plus the same
            // location, so with "Views/Home" and a page it lands at .../Views/Home/IndexView.cs.
            var generatedResourceFolder = Path.GetDirectoryName(Package.VsShell.Solution.FullName) + Path.DirectorySeparatorChar + Config.GlobalProjNamespace + Path.DirectorySeparatorChar +
                                          resourceLocation.Substring(2).Replace('/', Path.DirectorySeparatorChar);

            var codePath = generatedResourceFolder + Path.DirectorySeparatorChar + IoUtils.GetFileName(fileInfo) + (isResourceOfView ? "View" : "") + ".cs";

            IoUtils.WriteFileContent(codePath, sb.ToString());

            // adding this new generated file to project
            try {
                // A failure to add the item is shown to the user rather than thrown, so the stubs
                // and import below are still written.
                SolutionUtils.GetProject(Package.VsShell, Config.GlobalProjNamespace).ProjectItems.AddFromFile(codePath);
            } catch (Exception ex) {
                ErrorUtils.ShowError(ex);
            }

            // generating view doc
            GenerateJavascriptVsDoc(isResourceOfView, projectPath, documentPath);


            // add reference (import) to view page.
            AddReferenceToViewPage(documentPath, resourceNamespace);
        }

        /// <summary>
        /// Returns the paths written in this call: only namespace files that did not exist yet,
        /// plus the resource's own stub, which is always rewritten. All of them are added to the
        /// view project.
        /// </summary>
        public IEnumerable<string> GenerateJavascriptVsDoc(bool isResourceOfView, string projectPath, string documentPath) {
            StringBuilder sb;
            List<string> generatedJsPaths = new List<string>();

            // Namespace is generated in JavaScript 2 parts: (1) path to folder, (2) content. This part is to generate folder path
            string parentJsFile = null;
            var logicalPath = IoUtils.GetLogicalPath(projectPath, documentPath);
            var resourceLocation = logicalPath.Substring(0, logicalPath.LastIndexOf("/"));
            string vsDocRootFolder = IOUtils.GetFullPath(projectPath, Config.JsResourceVsDocPath);
            // Uses the same location rule as the C# class, but without the global project prefix,
            // so "Views/Home" becomes "Views.Home".
            String jsNamespace = resourceLocation.Substring(2).Replace("/", ".");
            String resourceName = Path.GetFileNameWithoutExtension(documentPath) + (isResourceOfView ? "View" : "");

            //creating folder, if not exists
            IoUtils.CreateDirectory(vsDocRootFolder);

            // parentJsFile grows one segment per pass: "Views", then "Views.Home". After the loop
            // it holds the full namespace used by the stub below.
            foreach (string currentNamespace in jsNamespace.Split('.')) {
                if (string.IsNullOrEmpty(parentJsFile))
                    parentJsFile = currentNamespace;
                else
                    parentJsFile += "." + currentNamespace;

                //looping from parent namespace to the current namespace.

                //full path to JS file
                var jsFileInfo = new FileInfo(IOUtils.GetFullPath(projectPath, string.Format("{0}" + Path.DirectorySeparatorChar + "{1}.js", vsDocRootFolder, parentJsFile)));
                if (!jsFileInfo.Exists) { // for example: namespace {Myroot.folder1.folder2} {Page} -> generate Myroot.js, Myroot.folder1.js, Myroot.folder1.folder2.js
                    sb = new StringBuilder();

                    StringHelper.Add(sb, "if (typeof {0} == \"undefined\")", parentJsFile);
                    // Each namespace file only creates its object when it is undefined, so loading
                    // several stubs that share a prefix does not reset it.
                    StringHelper.Add(sb, "    window.{0} = {0} = {1};", parentJsFile, "{}");

                    IoUtils.WriteFileContent(jsFileInfo.FullName, sb.ToString());
                    generatedJsPaths.Add(jsFileInfo.FullName);
                }
            }

            XPathDocument doc = new XPathDocument(documentPath);
            XPathNavigator nav = doc.CreateNavigator();
            var iter = nav.Select("/root/data");

            sb = new StringBuilder();

            //Generating namespace
            StringHelper.Add(sb, "if (typeof {0}.{1} == \"undefined\")", parentJsFile, resourceName);
            // The stub sets window.<namespace>.<resource> only when it is undefined, so an object
            // that already exists is kept.
            StringHelper.Add(sb, "    window.{0}.{1} = {0}.{1} = ", parentJsFile/* = current namespace */, resourceName);
            StringHelper.Add(sb, "        {");

            while (iter.MoveNext()) {
                // CurrentPosition is 1-based. With three keys, positions 1 and 2 leave Count minus
                // position at 2 and 1 and get a trailing comma, while position 3 leaves 0 and gets
                // none.
                StringHelper.Add(sb, iter.Count - iter.CurrentPosition >= 1 ? "            \"{0}\": \"\"," : "            \"{0}\": \"\"", iter.Current.GetAttribute("name", ""));
            }

            StringHelper.Add(sb, "        };");
            StringHelper.Add(sb);
            // Also exposes the object under the bare resource name, for example "var IndexView =
            // Views.Home.IndexView;".
            StringHelper.Add(sb, "var {1} = {0}.{1};", parentJsFile/* = current namespace */, resourceName);

            // The stub is named <namespace>.<resource>.js, for example Views.Home.IndexView.js,
            // inside the vsdoc folder.
            var docPath = string.Format("{0}" + Path.DirectorySeparatorChar + "{1}.{2}.js", vsDocRootFolder, parentJsFile/* = current namespace */, resourceName);
            IoUtils.WriteFileContent(docPath, sb.ToString());
            generatedJsPaths.Add(docPath);

            //Including the new files into the project.
            try {
                var project = SolutionUtils.GetProject(Package.VsShell, Config.ViewProjNamespace);
                foreach (var path in generatedJsPaths) {
                    project.ProjectItems.AddFromFile(path);
                }
            } catch (Exception ex) {
                ErrorUtils.ShowError(ex);
            }
            return generatedJsPaths;
        }

        private void DeleteGeneratedResourceFile(ProjectItem projectItem) {
            // Resolves the project directory from the item itself, then defers to the path-based
            // overload.
            DeleteGeneratedResourceFile(SolutionUtils.GetProjectDirectory(projectItem), projectItem.get_FileNames(0));
        }

        /// <summary>
        /// Any step that throws, such as a missing item, is shown to the user and skips every later
        /// step, including removing the import.
        /// </summary>
        private void DeleteGeneratedResourceFile(string projectPath, string resourcePath) {
            try {
                var codeFile = GetGeneratedResourcePath(projectPath, resourcePath);
                var project = SolutionUtils.GetProject(Package.VsShell, Config.GlobalProjNamespace);
                var projItem = SolutionUtils.FindItem(project, codeFile);
                projItem.Delete();
                // After the class item is deleted, DeleteEmptyFolder is given the class file path
                // so it can act on the folders left behind.
                SolutionUtils.DeleteEmptyFolder(project, codeFile);
                // removing reference (import) from view page.  
                var logicalPath = IoUtils.GetLogicalPath(projectPath, resourcePath);
                var resourceLocation = logicalPath.Substring(0, logicalPath.LastIndexOf("/"));
                // The namespace is rebuilt exactly as in GenerateResourceFile, so the Import
                // directive being removed matches the one that was added.
                var resourceNamespace = Config.GlobalProjNamespace + "." + resourceLocation.Substring(2).Replace("/", ".");
                RemoveReferenceInViewPage(resourcePath, resourceNamespace);
            } catch (Exception ex) {
                ErrorUtils.ShowError(ex);
            }
        }

        /// <summary>
        /// Adds the Import directive only when no directive for this namespace is present, then
        /// writes the page back in every case.
        /// </summary>
        private void AddReferenceToViewPage(string resourcePath, string resourceNamespace) {
            var viewPage = GetViewPage(resourcePath);

            if (viewPage == null)
                return;

            var content = IoUtils.ReadFileContent(viewPage);

            Regex importRegex = new Regex(@"<%@[\s]+Import[\s\S]+Namespace[\s]*=[\s]*\""" + resourceNamespace + @""""
                                            + @"[\s\S]*?%>");

            var importMatch = importRegex.Match(content);

            if (importMatch != null && !importMatch.Success) {
                // Finds the leading run of <% %> blocks, starting at the top. The import goes
                // right after that run, or at index 0 when there is none.
                var leadingBlocks = Regex.Match(content, @"([\r\n ]*(\<%)([\s\S])*?(%\>))+");
                int startingIndex = 0;

                if (leadingBlocks != null && leadingBlocks.Success) {
                    startingIndex = leadingBlocks.Index + leadingBlocks.Length;
                }

                // A page that opens with "<%@ Page ... %>" ends up with the new directive on the
                // line after it.
                content = content.Insert(startingIndex, string.Format("\r\n<%@ Import Namespace=\"{0}\" %>", resourceNamespace));
            }

            IoUtils.WriteFileContent(viewPage, content);
        }

        /// <summary>
        /// Removes the page's Import directive, trims script tags in the page's last "if (false)"
        /// block, and drops the page's own stub from the project unless another stub still depends
        /// on it.
        /// </summary>
        private void RemoveReferenceInViewPage(string resourcePath, string resourceNamespace) {
            var viewPage = GetViewPage(resourcePath);

            if (viewPage == null)
                return;

            // Relative paths of the stub chain for this page, for example "Views.js",
            // "Views.Home.js" and "Views.Home.IndexView.js". The last entry is the page's own
            // stub.
            var jsPaths = GetRequiredJsPath(viewPage);
            var ownStub = jsPaths[jsPaths.Count - 1];

            if (viewPage != null) {
                var content = IoUtils.ReadFileContent(viewPage);

                Regex importRegex = new Regex(@"(%>)([\s]*?)(<%@[\s]*Import[\s]*Namespace[\s]*=[\s]*\""" + resourceNamespace + @""""
                                              + @"[\s\S]*?%>)");

                var importMatch = importRegex.Match(content);

                if (importMatch != null && importMatch.Success) {
                    // Removes groups 2 and 3, the whitespace and the directive, so the preceding
                    // "%>" of group 1 stays in place.
                    content = content.Remove(importMatch.Groups[2].Index, importMatch.Groups[2].Length + importMatch.Groups[3].Length);

                    // remove required script block (not all!)
                    var requiredScripts = Regex.Matches(content, @"([\r\n]{0,2})([\s]*<% [\s]*if[\s]*\(false\))[\s]*\{[\s]*%>"
                                                                 + @"([\s\S]*?)(<%[/s]*[\s]*\}[\s]*%>)[\s]*([\r\n]{0,2})");

                    if (requiredScripts.Count != 0) {
                        // Only the last matching "<% if (false) { %> ... <% } %>" block is edited.
                        var requiredScriptBlock = requiredScripts[requiredScripts.Count - 1];

                        var scriptTags = Regex.Matches(requiredScriptBlock.Value, @"([\r\n]{0,2}[\s]*)<script[\s\S]*?src=\""([\s\S]*?)\""[\s\S]*?>[\s\S]*?</script>");

                        // Scripts that another stub still depends on stay in the page.
                        List<string> usedScripts = GetUsedScripts(scriptTags, jsPaths, viewPage);

                        var removedScriptCount = 0;
                        var markerForRequireScriptBlock = 0;

                        // Loop and remove required js files (one-by-one).
                        foreach (Match scriptTag in scriptTags.Cast<Match>().Where(scriptTag => jsPaths.Contains(scriptTag.Groups[2].Value))) {
                            if (!usedScripts.Contains(scriptTag.Groups[2].Value)) {
                                // Match indexes refer to the text as it was before any removal.
                                // The marker subtracts what has already been cut. For a block at
                                // index 100 with tags at 10 and 60, each 40 long, the first cut
                                // starts at 110 and the second at 100+60-40=120.
                                content = content.Remove(requiredScriptBlock.Index + scriptTag.Index - markerForRequireScriptBlock, scriptTag.Length);
                                removedScriptCount++;
                                markerForRequireScriptBlock += scriptTag.Length;
                            } else {
                                // Taking a kept script out of jsPaths is what lets the check at
                                // the end leave a still-needed own stub in the project.
                                jsPaths.Remove(scriptTag.Groups[2].Value);
                            }
                        }

                        // removing <% if (false) %>, if required script block is empty. 
                        if (removedScriptCount == scriptTags.Count) {
                            content = content.Remove(requiredScriptBlock.Groups[2].Index,
                                                     requiredScriptBlock.Length - requiredScriptBlock.Groups[1].Length - markerForRequireScriptBlock);
                        }
                    }
                    IoUtils.WriteFileContent(viewPage, content);
                }
            }

            var proj = SolutionUtils.GetProject(Package.VsShell, Config.ViewProjNamespace);

            var viewPageDir = Path.GetDirectoryName(viewPage);

            // The last entry was the page's own stub, for example "Views.Home.IndexView.js". Only
            // that file is removed from the project, and only while no other stub still needs it.
            if (jsPaths.Contains(ownStub))
                SolutionUtils.FindItem(proj, IOUtils.GetFullPath(viewPageDir, ownStub)).Remove();
        }

        /// <summary>
        /// Rebuilds the path GenerateResourceFile writes to: &lt;solution
        /// folder&gt;/&lt;GlobalProjNamespace&gt;/&lt;location&gt;/&lt;name&gt;[View].cs.
        /// </summary>
        private string GetGeneratedResourcePath(string projectPath, string resourcePath) {
            var logicalPath = IoUtils.GetLogicalPath(projectPath, resourcePath);
            var resourceLocation = logicalPath.Substring(0, logicalPath.LastIndexOf("/"));

            var generatedResourceFolder = Path.GetDirectoryName(Package.VsShell.Solution.FullName) + Path.DirectorySeparatorChar + Config.GlobalProjNamespace + Path.DirectorySeparatorChar +
                                          resourceLocation.Substring(2).Replace('/', Path.DirectorySeparatorChar);

            var resxFileName = Path.GetFileName(resourcePath);
            // The "View" suffix is added as GenerateResourceFile adds it: where a page sits beside.
            return generatedResourceFolder + Path.DirectorySeparatorChar + resxFileName.Substring(0, resxFileName.IndexOf('.')) + (IsResourceOfView(new FileInfo(resourcePath)) ? "View" : "") + ".cs";
        }

        /// <summary>
        /// Tries the configured extensions in order and returns the first page that exists next to
        /// the resx, or null. For Views/Home/Index.resx it may return Views/Home/Index.aspx.
        /// </summary>
        private string GetViewPage(string resourcePath) {
            return Config.MvcViewPages
                    .Select(extension => Path.ChangeExtension(resourcePath, extension))
                    .FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Get required js Path.  
        /// </summary>
        private List<string> GetRequiredJsPath(string viewPagePath) {
            // Relative paths, measured from the page, of the full stub chain the page's resource
            // needs.
            var moduleProjectPath = Path.GetDirectoryName(SolutionUtils.GetProject(Package.VsShell, Config.ViewProjNamespace).FullName);
            var viewFolder = IOUtils.GetFullPath(moduleProjectPath, Config.ViewFolderPath);
            var viewPagePathWithoutExt = Path.GetDirectoryName(viewPagePath) + Path.DirectorySeparatorChar + Path.GetFileNameWithoutExtension(viewPagePath);
            // The page path is made relative to the view folder and split into segments:
            // <ViewFolder>/Home/Index.aspx gives ["Home", "Index"].
            var viewPageNamespaces = viewPagePathWithoutExt.Replace(viewFolder + Path.DirectorySeparatorChar, "").Split(Path.DirectorySeparatorChar);

            var updatedVsDocsRef = new List<string> { IOUtils.GetFullPath(moduleProjectPath, Config.JsResourceVsDocPath + "/Views.js") };
            var curVsDoc = "Views";

            foreach (var currentNamespace in viewPageNamespaces) {
                curVsDoc = curVsDoc + "." + currentNamespace;
                updatedVsDocsRef.Add(IOUtils.GetFullPath(moduleProjectPath, Config.JsResourceVsDocPath + "/" + curVsDoc + ".js"));
            }
            // The chain becomes Views.js, Views.Home.js, Views.Home.Index.js, and the last entry
            // is renamed to Views.Home.IndexView.js to match the stub name GenerateJavascriptVsDoc
            // writes.
            updatedVsDocsRef[updatedVsDocsRef.Count - 1] = updatedVsDocsRef[updatedVsDocsRef.Count - 1].Replace(".js", "View.js");

            return GetRequiredJsPath(viewPagePath, updatedVsDocsRef);
        }

        /// <summary>
        /// Get required js path as relative path to the viewpage
        /// </summary>
        private static List<string> GetRequiredJsPath(string viewPagePath, IEnumerable<string> updatedVsDocs) {
            return updatedVsDocs.Select(vsDoc => IoUtils.GetRelativePath(viewPagePath, vsDoc)).ToList();
        }

        /// <summary>
        /// Get the javascript that used by resources. 
        /// </summary>
        private List<string> GetUsedScripts(MatchCollection allScripts, List<string> generatedScript, string viewPage) {
            var usedScripts = new List<string>();
            var moduleProjectPath = Path.GetDirectoryName(SolutionUtils.GetProject(Package.VsShell, Config.ViewProjNamespace).FullName);
            var resourcePath = IOUtils.GetFullPath(moduleProjectPath, Config.JsResourceVsDocPath);
            //find matching js file to remove (i.e. script reference with different prefix)
            var matched = (from Match m in allScripts
                           select new { m, scriptPath = IOUtils.GetFullPath(Path.GetDirectoryName(viewPage), m.Groups[2].Value) }
                           into m
                           where m.scriptPath.StartsWith(resourcePath + Path.DirectorySeparatorChar) && !generatedScript.Contains(m.m.Groups[2].Value)
                           select m).ToList();

            foreach (var scriptName in from script in matched
                                       select Path.GetFileNameWithoutExtension(script.scriptPath)) {
                // Every script whose name, followed by a dot, prefixes another stub's name is in
                // use. For another stub Views.Home.AboutView, both Views and Views.Home count as
                // used.
                usedScripts.AddRange(from Match script in allScripts where scriptName.StartsWith(Path.GetFileNameWithoutExtension(script.Groups[2].Value) + ".") select script.Groups[2].Value);
            }

            return usedScripts;
        }

        /// <summary>
        /// Follows the MasterPageFile of the page directive, resolved against the view project
        /// folder. It then returns the ID of the first asp:ContentPlaceHolder in the master's
        /// &lt;head&gt; that follows at least one closing tag. It returns null when any step fails.
        /// </summary>
        public string GetHeadContentIdFromMasterPage(string childPageContent) {
            var pageDirective = new Regex(@"<%@[\s]+Page[\s\S]+MasterPageFile[\s]*=[\s]*\""([\s\S]*?)\""[\s\S]*?%>");

            var pageDirectiveMatch = pageDirective.Match(childPageContent);

            if (pageDirectiveMatch != null && pageDirectiveMatch.Success) {
                var moduleProjectPath = Path.GetDirectoryName(SolutionUtils.GetProject(Package.VsShell, Config.ViewProjNamespace).FullName);

                var masterPage = IOUtils.GetFullPath(moduleProjectPath, pageDirectiveMatch.Groups[1].Value);

                if (File.Exists(masterPage)) {
                    var content = IoUtils.ReadFileContent(masterPage);

                    var headOnly = Regex.Match(content, @"(<head[\s\S]*?>)([\s\S]*?)(</head>)");

                    if (headOnly != null && headOnly.Success) {
                        var headContentPlaceHolder = Regex.Match(headOnly.Groups[2].Value, @"<[\s\S]*?>[\s\S]*?</[\s\S]*?"
                                                                                           + @"[\s]*?<asp:ContentPlaceHolder[\s\S]*?ID"
                                                                                           + @"[\s]*=[\s]*\""([\s\S]*?)\""[\s\S]*?/>");

                        if (headContentPlaceHolder != null && headContentPlaceHolder.Success) {
                            return headContentPlaceHolder.Groups[1].Value;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// True when the resx folder holds an .aspx, .ascx or .master file with the same file name.
        /// The extension comparison ignores case, and a null file or directory gives false.
        /// </summary>
        public bool IsResourceOfView(FileInfo resourceFile) {
            if (resourceFile == null || resourceFile.Directory == null) return false;
            var resourceName = IoUtils.GetFileName(resourceFile);
            string[] viewExtensions = { ".aspx", ".ascx", ".master" };
            return resourceFile.Directory.GetFiles().Where(fi => viewExtensions.Contains(fi.Extension.ToLower())).ToList()
              .Exists(x => IoUtils.GetFileName(x) == resourceName);
        }

        #endregion

        #region IDisposable Members

        public void Dispose() {
            //nothing to dispose
        }

        #endregion
    }
}
