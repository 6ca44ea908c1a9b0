/*
 * Runs CorePackage end to end against a small solution on disk. Sample writes the solution into a
 * temporary folder and loads the package into VsHost. Its Do method performs user actions such as
 * Save, Add, Rename, Remove and Open, and asserts that no message box was shown. The tests then
 * inspect files on disk and project items: the C# class generated in Shop.Globalization, the
 * script stubs under Scripts/VsDoc in Shop.Views, and the Import directive and script-tag block in
 * the page. PackageRuleTests check the cases where the package must change nothing. Each test
 * disposes its Sample, which deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Brilevan.VSIP.Core;
using Brilevan.VSIP.MainPackage;
using Brilevan.VSIP.WebComponent.Managers;
using EnvDTE;
using VisualStudioHost;
using Xunit;

namespace Brilevan.Tests
{
    /// <summary>
    /// A small solution in a temporary folder, open in the stand-in host with CorePackage loaded:
    /// Shop.Globalization with the four references, Shop.Views referencing it, Shop.Legacy
    /// unloaded, and Views/Home/Index.aspx with its master page and Index.resx of three entries.
    /// </summary>
    public sealed class Sample : IDisposable
    {
        /// <summary>
        /// The script tags sit inside server code that never runs, so they are not sent to the
        /// browser. There is one tag per stub level, and each path goes up two folders from
        /// Views/Home.
        /// </summary>
        public const string Tags = "<% if (false) { %>\r\n"
            + "    <script src=\"../../Scripts/VsDoc/Views.js\" type=\"text/javascript\"></script>\r\n"
            + "    <script src=\"../../Scripts/VsDoc/Views.Home.js\" type=\"text/javascript\"></script>\r\n"
            + "    <script src=\"../../Scripts/VsDoc/Views.Home.IndexView.js\" type=\"text/javascript\"></script>\r\n"
            + "<% } %>\r\n";

        /// <summary>
        /// Three entries; "Button.Text" has a dot, which the generated class has to turn into a
        /// valid property name.
        /// </summary>
        public const string Resx = "<root><data name=\"Title\"><value>Home</value></data><data name=\"Welcome\"><value>Hi</value></data>"
            + "<data name=\"Button.Text\"><value>Go</value></data></root>";

        /// <summary>
        /// The folder is only named here; Write creates it and any subfolders on demand.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly VsHost Host;

        /// <summary>
        /// Each name in the semicolon list becomes a Reference with a version suffix.
        /// PackageRuleTests passes a shorter list to break the required set.
        /// </summary>
        public Sample(string globalReferences = "Brilevan.Core;Brilevan.Web;System.XML;System.Xml.Linq")
        {
            Write("Shop.Globalization/Shop.Globalization.csproj", "<Project><ItemGroup>"
                + string.Concat(globalReferences.Split(';').Select(r => "<Reference Include=\"" + r + ", Version=1.0\" />"))
                + "</ItemGroup></Project>");
            // The content is not a project document.
            Write("Shop.Legacy/Shop.Legacy.csproj", "not loaded");
            // Shop.Views points to Shop.Globalization, which is where the generated classes go.
            Write("Shop.Views/Shop.Views.csproj", "<Project><ItemGroup><ProjectReference Include=\"..\\Shop.Globalization\\Shop.Globalization.csproj\" /></ItemGroup></Project>");
            // The master's head holds the HeadContent placeholder that the page fills.
            Write("Shop.Views/Views/Shared/Site.Master", "<%@ Master Language=\"C#\" %>\r\n<html><head runat=\"server\"><title>Shop</title>"
                + "<asp:ContentPlaceHolder ID=\"HeadContent\" runat=\"server\" /></head><body></body></html>");
            // The page names its master with an application-relative path and puts Tags into
            // HeadContent.
            Write("Shop.Views/Views/Home/Index.aspx", "<%@ Page Language=\"C#\" MasterPageFile=\"~/Views/Shared/Site.Master\" %>\r\n"
                + "<asp:Content ContentPlaceHolderID=\"HeadContent\" runat=\"server\">\r\n" + Tags + "</asp:Content>\r\n");
            Write("Shop.Views/Views/Home/Index.resx", Resx);
            // The solution file is empty; the host is only given its path.
            Write("Shop.sln", "");
            Host = new VsHost(Path.Combine(Dir, "Shop.sln"));
            Package = new CorePackage();
            // Load reports whether the package loaded; a false result fails every test that uses
            // the sample.
            Assert.True(Host.Load(Package));
        }

        public CorePackage Package { get; private set; }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        public void Write(string file, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Dir, file)));
            File.WriteAllText(Path.Combine(Dir, file), content);
        }

        public string Read(string file)
        {
            return File.ReadAllText(Path.Combine(Dir, file));
        }

        public bool Exists(string file)
        {
            return File.Exists(Path.Combine(Dir, file));
        }

        /// <summary>Does what a user does, asserting that the package shows no error.</summary>
        public void Do(Action<VsHost> action)
        {
            // Assert.Empty prints the texts of any boxes that appeared, so a failure shows the
            // package's error.
            Assert.Empty(MessageBoxes.Closed(() => action(Host)));
        }

        /// <summary>Each item of the project as the path of names down to it, nested items included.</summary>
        public List<string> Items(string project)
        {
            var items = new List<string>();
            // Every project with that name is collected, so two projects with the same name would
            // merge their lists.
            foreach (Project p in Host.Solution.Projects)
                if (p.Name == project)
                    Collect(p.ProjectItems, "", items);
            return items;
        }

        private static void Collect(ProjectItems projectItems, string prefix, List<string> items)
        {
            foreach (ProjectItem item in projectItems)
            {
                items.Add(prefix + item.Name);
                // Depth-first recursion: a resx nested under another appears as
                // "About.resx/About.fr.resx" after its parent's path.
                Collect(item.ProjectItems, prefix + item.Name + "/", items);
            }
        }

        /// <summary>Every file under the solution's folder.</summary>
        public List<string> Files()
        {
            // Substring drops the folder and its separator. The list is sorted so comparisons do
            // not depend on the order the file system returns. Paths use the platform's separator.
            return Directory.GetFiles(Dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(Dir.Length + 1)).OrderBy(f => f).ToList();
        }
    }

    public class PackageJobTests
    {
        internal const string Page = "Shop.Views/Views/Home/Index.aspx";
        internal const string Import = "<%@ Import Namespace=\"Shop.Globalization.Views.Home\" %>";

        [Fact]
        public void Save_WritesTheClassTheStubsAndTheImportOnce()
        {
            using (var sample = new Sample())
            {
                sample.Do(h => h.Save("Shop.Views/Views/Home/Index.resx"));
                // The second Save lets the page check below show that the import is not added
                // again.
                sample.Do(h => h.Save("Shop.Views/Views/Home/Index.resx"));

                var code = sample.Read("Shop.Globalization/Views/Home/IndexView.cs");
                Assert.Contains("namespace Shop.Globalization.Views.Home", code);
                // The class name is the resx name with "View" added, because Index.resx has a page
                // beside it.
                Assert.Contains("public class IndexView", code);
                Assert.Contains("return resource.GetString(\"Welcome\");", code);
                // The dotted key becomes the property Button_Text, while GetString still uses the
                // original key.
                Assert.Contains("public static string Button_Text", code);
                Assert.Contains("return resource.GetString(\"Button.Text\");", code);
                // The stub lists each resource key with an empty value.
                Assert.Contains("\"Button.Text\": \"\"", sample.Read("Shop.Views/Scripts/VsDoc/Views.Home.IndexView.js"));
                Assert.Contains("Views/Home/IndexView.cs", sample.Items("Shop.Globalization"));
                Assert.Contains("window.Views.Home.IndexView = Views.Home.IndexView", sample.Read("Shop.Views/Scripts/VsDoc/Views.Home.IndexView.js"));
                foreach (var stub in new[] { "Views.js", "Views.Home.js", "Views.Home.IndexView.js" })
                    Assert.Contains("Scripts/VsDoc/" + stub, sample.Items("Shop.Views"));
                var page = sample.Read(Page);
                // The first and last positions of the import are equal, so there is no second
                // copy.
                Assert.Equal(page.IndexOf(Import), page.LastIndexOf(Import));
                // A byte order mark is stripped first, so the check does not depend on whether the
                // writer emits one. The page must still begin with its directive, so the import is
                // not written above it.
                Assert.StartsWith("<%@ Page", page.TrimStart('\uFEFF'));
            }
        }

        [Fact]
        public void Add_GeneratesTheClass_AndAVariantIsNestedUnderItsResource()
        {
            using (var sample = new Sample())
            {
                // About.aspx has no master page, yet the class and the import are still produced.
                sample.Write("Shop.Views/Views/Home/About.aspx", "<%@ Page Language=\"C#\" %>");
                sample.Write("Shop.Views/Views/Home/About.resx", Sample.Resx);
                sample.Do(h => h.Add("Shop.Views/Views/Home/About.resx"));
                Assert.Contains("Views/Home/AboutView.cs", sample.Items("Shop.Globalization"));
                Assert.Contains(Import, sample.Read("Shop.Views/Views/Home/About.aspx"));

                sample.Write("Shop.Views/Views/Home/About.fr.resx", Sample.Resx);
                sample.Do(h => h.Add("Shop.Views/Views/Home/About.fr.resx"));
                // The variant is nested under its base resource rather than added as its own item.
                Assert.Contains("Views/Home/About.resx/About.fr.resx", sample.Items("Shop.Views"));
            }
        }

        [Fact]
        public void Rename_ReplacesTheClass_AndRenamesTheNestedVariants()
        {
            using (var sample = new Sample())
            {
                sample.Do(h => h.Save("Shop.Views/Views/Home/Index.resx"));
                sample.Write("Shop.Views/Views/Home/Index.fr.resx", Sample.Resx);
                sample.Do(h => h.Add("Shop.Views/Views/Home/Index.fr.resx"));
                sample.Write("Shop.Views/Views/Home/Index.de.resx", Sample.Resx);
                sample.Do(h => h.Add("Shop.Views/Views/Home/Index.de.resx"));
                // Main.aspx exists so that the new name also has a page and gets a "View" class.
                sample.Write("Shop.Views/Views/Home/Main.aspx", "<%@ Page Language=\"C#\" %>");

                sample.Do(h => h.Rename("Shop.Views/Views/Home/Index.resx", "Main.resx"));

                Assert.False(sample.Exists("Shop.Globalization/Views/Home/IndexView.cs"));
                Assert.Contains("Views/Home/MainView.cs", sample.Items("Shop.Globalization"));
                Assert.DoesNotContain("Views/Home/IndexView.cs", sample.Items("Shop.Globalization"));
                // The variants follow the rename and stay nested under the new resource; the old
                // files are gone from disk.
                Assert.Contains("Views/Home/Main.resx/Main.fr.resx", sample.Items("Shop.Views"));
                Assert.Contains("Views/Home/Main.resx/Main.de.resx", sample.Items("Shop.Views"));
                Assert.False(sample.Exists("Shop.Views/Views/Home/Index.fr.resx"));
                Assert.False(sample.Exists("Shop.Views/Views/Home/Index.de.resx"));
                // The old page loses its import and, with all its tags gone, the whole block.
                var page = sample.Read(Page);
                Assert.DoesNotContain(Import, page);
                Assert.DoesNotContain("if (false)", page);
            }
        }

        [Fact]
        public void Remove_DeletesTheClassAndItsFolders_AndUndoesThePage_KeepingScriptsAnotherStubNeeds()
        {
            using (var sample = new Sample())
            {
                sample.Do(h => h.Save("Shop.Views/Views/Home/Index.resx"));
                // A second stub, with its tag placed inside the same block, gives the page a tag
                // for a class that is not being removed.
                sample.Write("Shop.Views/Scripts/VsDoc/Views.Home.AboutView.js", "");
                var about = "    <script src=\"../../Scripts/VsDoc/Views.Home.AboutView.js\" type=\"text/javascript\"></script>\r\n";
                // Inserting before the closing "<% } %>" keeps the new tag inside the block.
                sample.Write(Page, sample.Read(Page).Replace("<% } %>", about + "<% } %>"));

                sample.Do(h => h.Remove("Shop.Views/Views/Home/Index.resx"));

                Assert.False(sample.Exists("Shop.Globalization/Views/Home/IndexView.cs"));
                // The Views folder in Shop.Globalization held only the removed class, so it is
                // deleted as well.
                Assert.False(Directory.Exists(Path.Combine(sample.Dir, "Shop.Globalization/Views")));
                Assert.Empty(sample.Items("Shop.Globalization"));
                var page = sample.Read(Page);
                Assert.DoesNotContain(Import, page);
                Assert.DoesNotContain("Views.Home.IndexView.js", page);
                // Views.Home.js is still needed by the About stub, so its tag, the block and the
                // project item all remain.
                Assert.Contains("Views.Home.js", page);
                Assert.Contains("Views.Home.AboutView.js", page);
                Assert.Contains("if (false)", page);
                Assert.DoesNotContain("Scripts/VsDoc/Views.Home.IndexView.js", sample.Items("Shop.Views"));
                Assert.Contains("Scripts/VsDoc/Views.Home.js", sample.Items("Shop.Views"));
            }
        }

        [Fact]
        public void Open_ClearsTheCustomToolOfAViewResx()
        {
            using (var sample = new Sample())
            {
                sample.Do(h => h.Open("Shop.Views/Views/Home/Index.resx"));
                Project views = sample.Host.Solution.Projects.Cast<Project>().Single(p => p.Name == "Shop.Views");
                var resx = views.FindItem(Path.Combine(sample.Dir, "Shop.Views/Views/Home/Index.resx"));
                // After opening, the resx has no custom tool, so no tool regenerates a class next
                // to it.
                Assert.Null(resx.Properties.Item("CustomTool").Value);
            }
        }

        [Fact]
        public void PublicCalls_FindTheMastersHeadContentAndWhetherAResourceHasAPage()
        {
            using (var sample = new Sample())
            {
                // Builds the manager directly, outside any user action, to call its public
                // methods.
                var manager = new ResourceManager(sample.Package, new PackageConfig(sample.Package.VsShell));
                // Given the page's text, it finds the placeholder ID HeadContent; a page without a
                // master gives null.
                Assert.Equal("HeadContent", manager.GetHeadContentIdFromMasterPage(sample.Read(Page)));
                Assert.Null(manager.GetHeadContentIdFromMasterPage("<%@ Page Language=\"C#\" %>"));
                // Index.resx has Index.aspx beside it; Other.resx has no page and does not exist
                // either.
                Assert.True(manager.IsResourceOfView(new FileInfo(Path.Combine(sample.Dir, "Shop.Views/Views/Home/Index.resx"))));
                Assert.False(manager.IsResourceOfView(new FileInfo(Path.Combine(sample.Dir, "Shop.Views/Views/Home/Other.resx"))));
            }
        }
    }

    public class PackageRuleTests
    {
        [Fact]
        public void PackageConfig_FindsNoPair_WhenAReferenceIsMissing()
        {
            // The two samples have separate random folders, so both can be open at once.
            using (var complete = new Sample())
            using (var missing = new Sample("Brilevan.Core;Brilevan.Web;System.XML"))
            {
                Assert.Equal("Shop.Views", new PackageConfig(complete.Package.VsShell).ViewProjNamespace);
                // Without System.Xml.Linq, no project qualifies, so both namespaces are null.
                var config = new PackageConfig(missing.Package.VsShell);
                Assert.Null(config.GlobalProjNamespace);
                Assert.Null(config.ViewProjNamespace);
            }
        }

        [Fact]
        public void Save_WritesNothing_ForAResxOutsideTheViewProject_AVariant_OrAnotherFile()
        {
            using (var sample = new Sample())
            {
                sample.Write("Shop.Globalization/Strings.resx", Sample.Resx);
                sample.Write("Shop.Views/Views/Home/Index.fr.resx", Sample.Resx);
                sample.Write("Shop.Views/Views/Home/Helper.cs", "");
                sample.Do(h => h.Add("Shop.Globalization/Strings.resx"));
                sample.Do(h => h.Add("Shop.Views/Views/Home/Index.fr.resx"));
                sample.Do(h => h.Add("Shop.Views/Views/Home/Helper.cs"));
                // This snapshot is taken after the adds; the actions that follow must leave every
                // file as it is.
                var files = sample.Files();

                sample.Do(h => h.Save("Shop.Globalization/Strings.resx"));
                sample.Do(h => h.Save("Shop.Views/Views/Home/Index.fr.resx"));
                sample.Do(h => h.Rename("Shop.Views/Views/Home/Helper.cs", "Tools.cs"));
                // Tools.cs stays in the expected list, so removing it from the project leaves the
                // file on disk.
                sample.Do(h => h.Remove("Shop.Views/Views/Home/Tools.cs"));

                // Helper.cs is renamed in the snapshot, then the list is re-sorted to match Files.
                Assert.Equal(files.Select(f => f.Replace("Helper.cs", "Tools.cs")).OrderBy(f => f), sample.Files());
            }
        }

        [Fact]
        public void AResourceWithoutAPage_GetsAClassWithoutTheViewSuffix_AndNoImport_AndRemovingItDeletesThatClass()
        {
            using (var sample = new Sample())
            {
                sample.Write("Shop.Views/Views/Home/Labels.resx", Sample.Resx);
                sample.Do(h => h.Add("Shop.Views/Views/Home/Labels.resx"));
                // Labels.resx has no page beside it, so the class is named Labels, with no "View"
                // suffix.
                Assert.Contains("public class Labels", sample.Read("Shop.Globalization/Views/Home/Labels.cs"));
                // The other page gets no import from a resource that is not its own.
                Assert.DoesNotContain(PackageJobTests.Import, sample.Read(PackageJobTests.Page));

                sample.Do(h => h.Remove("Shop.Views/Views/Home/Labels.resx"));
                // Removing the resource deletes the class, which has the name without the suffix.
                Assert.False(sample.Exists("Shop.Globalization/Views/Home/Labels.cs"));
            }
        }
    }
}
