// Part of the stand-in for Visual Studio (see VsHost.cs): the solution, its projects and their
// items, read from the files on disk. The projects are the *.csproj files below the solution's
// folder (unloaded where the file is not XML); a project's items are the files and folders under
// its folder, bin/ and obj/ left out.
namespace VisualStudioHost
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using EnvDTE;
    using VSLangProj;
    using VSLangProj80;

    public class HostSolution : Stub<Solution>
    {
        internal readonly List<HostProject> HostProjects;

        internal HostSolution(VsHost host, string fullName)
        {
            FullName = fullName;
            HostProjects = Directory.GetFiles(Path.GetDirectoryName(fullName), "*.csproj", SearchOption.AllDirectories)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new HostProject(host, f))
                .ToList();
        }

        public string FullName { get; private set; }

        public Projects Projects { get { return new HostCollection<Projects>(HostProjects.Select(p => p.Com)).Com; } }
    }

    /// <summary>A collection that is only enumerated, over a copy of its items.</summary>
    public class HostCollection<T> : Stub<T> where T : class
    {
        private readonly IEnumerable _items;

        internal HostCollection(IEnumerable items)
        {
            _items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return _items.Cast<object>().ToList().GetEnumerator();
        }
    }

    public class HostProject : Stub<Project>
    {
        internal readonly VsHost Host;
        internal readonly string Directory;
        internal readonly HostItems Items;

        internal HostProject(VsHost host, string fullName)
        {
            Host = host;
            FullName = fullName;
            Name = Path.GetFileNameWithoutExtension(fullName);
            Directory = Path.GetDirectoryName(fullName);
            // A project file that does not load leaves the project unloaded: no Object, no ProjectItems.
            XDocument projectFile;
            try { projectFile = XDocument.Load(fullName); }
            catch (System.Xml.XmlException) { return; }
            Object = new HostVsProject(this, ReadReferences(projectFile)).Com;
            Items = new HostItems(this, null);
            Scan(Items, Directory);
            Nest(projectFile);
        }

        public string Name { get; private set; }
        public string FullName { get; private set; }
        public object Object { get; private set; }
        public ProjectItems ProjectItems { get { return Items == null ? null : Items.Com; } }

        /// <summary>The Reference names up to the first comma, and the referenced projects' names.</summary>
        private static List<string> ReadReferences(XDocument projectFile)
        {
            var elements = projectFile.Descendants().ToList();
            return elements.Where(e => e.Name.LocalName == "Reference")
                .Select(e => ((string)e.Attribute("Include")).Split(',')[0].Trim())
                .Concat(elements.Where(e => e.Name.LocalName == "ProjectReference")
                    .Select(e => Path.GetFileNameWithoutExtension(((string)e.Attribute("Include")).Replace('\\', '/'))))
                .ToList();
        }

        private void Scan(HostItems items, string directory)
        {
            foreach (var folder in System.IO.Directory.GetDirectories(directory).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (items == Items && (Path.GetFileName(folder) == "bin" || Path.GetFileName(folder) == "obj"))
                    continue;
                Scan(items.Add(folder, true).Children, folder);
            }

            foreach (var file in System.IO.Directory.GetFiles(directory).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (file != FullName)
                    items.Add(file, false);
            }
        }

        /// <summary>Nests each file that the project file says is DependentUpon another, as Visual Studio shows it.</summary>
        private void Nest(XDocument projectFile)
        {
            foreach (var element in projectFile.Descendants().Where(e => e.Attribute("DependentUpon") != null))
            {
                var path = Path.Combine(Directory, ((string)(element.Attribute("Include") ?? element.Attribute("Update"))).Replace('\\', '/'));
                var parent = Items.Find(Path.Combine(Path.GetDirectoryName(path), (string)element.Attribute("DependentUpon")));
                if (parent != null && Items.Find(path) != null)
                    parent.Children.AddFromFile(path);
            }
        }

        /// <summary>The items of the folder, made where missing; the project's own for a path outside it.</summary>
        internal HostItems FolderOf(string directory)
        {
            if (!directory.StartsWith(Directory + Path.DirectorySeparatorChar))
                return Items;
            var parent = FolderOf(Path.GetDirectoryName(directory));
            var folder = parent.List.FirstOrDefault(i => i.FilePath == directory) ?? parent.Add(directory, true);
            return folder.Children;
        }
    }

    public class HostVsProject : Stub<VSProject2>
    {
        private readonly HostProject _project;
        private readonly List<string> _references;

        internal HostVsProject(HostProject project, List<string> references)
        {
            _project = project;
            _references = references;
        }

        public References References { get { return new HostCollection<References>(_references.Select(n => new HostReference(n).Com)).Com; } }
        public Project Project { get { return _project.Com; } }
    }

    public class HostReference : Stub<Reference3>
    {
        internal HostReference(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class HostItems : Stub<ProjectItems>
    {
        internal readonly List<HostItem> List = new List<HostItem>();
        private readonly HostProject _project;
        private readonly HostItem _owner;

        internal HostItems(HostProject project, HostItem owner)
        {
            _project = project;
            _owner = owner;
        }

        public int Count { get { return List.Count; } }

        public ProjectItem Item(object index)
        {
            return List[(int)index - 1].Com;
        }

        /// <summary>Reads the live list by position, as a Visual Studio collection does while it changes.</summary>
        public IEnumerator GetEnumerator()
        {
            for (var i = 0; i < List.Count; i++)
                yield return List[i].Com;
        }

        /// <summary>
        /// Adds the file: on the project's items in its folder, on an item's items nested under
        /// that item (moved there where the project holds it already). Raises ItemAdded only
        /// for a file the project did not hold.
        /// </summary>
        public ProjectItem AddFromFile(string fileName)
        {
            var item = _project.Items.Find(fileName);
            if (item != null)
            {
                if (_owner != null && item.Parent != this)
                {
                    item.Parent.List.Remove(item);
                    item.Parent = this;
                    List.Add(item);
                }

                return item.Com;
            }

            item = (_owner == null ? _project.FolderOf(Path.GetDirectoryName(fileName)) : this).Add(fileName, false);
            _project.Host.HostEvents.Items.RaiseAdded(item.Com);
            return item.Com;
        }

        internal HostItem Add(string path, bool isFolder)
        {
            var item = new HostItem(_project, this, path, isFolder);
            List.Add(item);
            return item;
        }

        internal HostItem Find(string path)
        {
            return List.Select(i => i.FilePath == path ? i : i.Children.Find(path)).FirstOrDefault(i => i != null);
        }
    }

    public class HostItem : Stub<ProjectItem>
    {
        private readonly HostProject _project;
        private readonly bool _isFolder;
        private readonly HostProperties _properties = new HostProperties();

        internal HostItem(HostProject project, HostItems parent, string path, bool isFolder)
        {
            _project = project;
            _isFolder = isFolder;
            Parent = parent;
            FilePath = path;
            Children = new HostItems(project, this);
            if (path.EndsWith(".resx", StringComparison.OrdinalIgnoreCase))
                _properties.Values["CustomTool"] = new HostProperty { Value = "ResXFileCodeGenerator" }.Com;
        }

        internal HostItems Parent { get; set; }
        internal HostItems Children { get; private set; }
        internal string FilePath { get; set; }

        public string Name { get { return Path.GetFileName(FilePath); } }
        public string Kind { get { return _isFolder ? Constants.vsProjectItemKindPhysicalFolder : Constants.vsProjectItemKindPhysicalFile; } }
        public ProjectItems ProjectItems { get { return Children.Com; } }
        public Project SubProject { get { return null; } }
        public Project ContainingProject { get { return _project.Com; } }
        public Properties Properties { get { return _properties.Com; } }

        /// <summary>A folder's name ends with the separator, as in Visual Studio.</summary>
        public string get_FileNames(short index)
        {
            return _isFolder ? FilePath + Path.DirectorySeparatorChar : FilePath;
        }

        /// <summary>Removes the item from the project and deletes its file.</summary>
        public void Delete()
        {
            if (_isFolder)
                System.IO.Directory.Delete(FilePath, true);
            else
                File.Delete(FilePath);
            Remove();
        }

        /// <summary>Removes the item from the project only.</summary>
        public void Remove()
        {
            Parent.List.Remove(this);
            _project.Host.HostEvents.Items.RaiseRemoved(Com);
        }
    }

    public class HostProperties : Stub<Properties>
    {
        internal readonly Dictionary<string, Property> Values = new Dictionary<string, Property>();

        public Property Item(object index)
        {
            Property property;
            return Values.TryGetValue((string)index, out property) ? property : null;
        }
    }

    public class HostProperty : Stub<Property>
    {
        public object Value { get; set; }
    }
}
