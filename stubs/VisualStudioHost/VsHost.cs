// Stand-in for Visual Studio, the host program that loads the package; Visual Studio cannot run
// here. It opens a solution from its .sln file (see Solution.cs), sites a package with a service
// provider that serves SVsShell and SDTE, and does what a user does in Visual Studio (open, save,
// add, rename, remove a file), raising Visual Studio's event for each.
namespace VisualStudioHost
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using EnvDTE;
    using EnvDTE80;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    public class VsHost : Stub<DTE2>, IServiceProvider
    {
        private readonly HostSolution _solution;
        internal readonly HostEvents HostEvents = new HostEvents();

        public VsHost(string solutionPath)
        {
            _solution = new HostSolution(this, Path.GetFullPath(solutionPath));
        }

        public Solution Solution { get { return _solution.Com; } }

        public Events Events { get { return HostEvents.Com; } }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(SVsShell))
                return ComStub.Wrap<IVsShell>(new object());
            return serviceType == typeof(SDTE) ? Com : null;
        }

        /// <summary>
        /// Loads the package as Visual Studio does with a solution open: a package that asks to be
        /// loaded when a solution exists is sited with this host. Returns whether it was loaded.
        /// </summary>
        public bool Load(Package package)
        {
            var solutionExists = new Guid(UIContextGuids80.SolutionExists);
            if (!package.GetType().GetCustomAttributes<ProvideAutoLoadAttribute>().Any(a => a.LoadGuid == solutionExists))
                return false;
            package.SetSite(this);
            return true;
        }

        // What a user does; each path is relative to the solution's folder, or absolute.

        public void Open(string path)
        {
            HostEvents.Documents.RaiseOpened(new HostDocument(Find(path)).Com);
        }

        public void Save(string path)
        {
            HostEvents.Documents.RaiseSaved(new HostDocument(Find(path)).Com);
        }

        /// <summary>Adds a file already on disk to the project whose folder holds it.</summary>
        public void Add(string path)
        {
            path = FullPath(path);
            var project = _solution.HostProjects
                .Where(p => path.StartsWith(p.Directory + Path.DirectorySeparatorChar))
                .OrderByDescending(p => p.Directory.Length)
                .First();
            project.Items.AddFromFile(path);
        }

        /// <summary>Moves the file on disk, then raises ItemRenamed with the old name.</summary>
        public void Rename(string path, string newName)
        {
            var item = Find(path);
            var oldName = item.Name;
            var newPath = Path.Combine(Path.GetDirectoryName(item.FilePath), newName);
            File.Move(item.FilePath, newPath);
            item.FilePath = newPath;
            HostEvents.Items.RaiseRenamed(item.Com, oldName);
        }

        public void Remove(string path)
        {
            Find(path).Remove();
        }

        private string FullPath(string path)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(_solution.FullName), path));
        }

        private HostItem Find(string path)
        {
            var item = _solution.HostProjects.Where(p => p.Items != null).Select(p => p.Items.Find(FullPath(path))).FirstOrDefault(i => i != null);
            if (item == null)
                throw new FileNotFoundException("No project of the solution holds " + path, path);
            return item;
        }
    }

    public class HostEvents : Stub<Events2>
    {
        internal readonly HostDocumentEvents Documents = new HostDocumentEvents();
        internal readonly HostProjectItemsEvents Items = new HostProjectItemsEvents();
        private readonly HostSolutionEvents _solutionEvents = new HostSolutionEvents();
        private readonly BuildEvents _buildEvents = ComStub.Wrap<BuildEvents>(new object());
        private readonly ProjectItemsEvents _miscFilesEvents = ComStub.Wrap<ProjectItemsEvents>(new object());
        private readonly ProjectItemsEvents _solutionItemsEvents = ComStub.Wrap<ProjectItemsEvents>(new object());

        public DocumentEvents get_DocumentEvents(Document windowFilter) { return Documents.Com; }
        public BuildEvents BuildEvents { get { return _buildEvents; } }
        public SolutionEvents SolutionEvents { get { return _solutionEvents.Com; } }
        public ProjectItemsEvents MiscFilesEvents { get { return _miscFilesEvents; } }
        public ProjectItemsEvents ProjectItemsEvents { get { return Items.Com; } }
        public ProjectItemsEvents SolutionItemsEvents { get { return _solutionItemsEvents; } }
    }

    public class HostDocumentEvents : Stub<DocumentEvents>
    {
        public event _dispDocumentEvents_DocumentOpenedEventHandler DocumentOpened;
        public event _dispDocumentEvents_DocumentSavedEventHandler DocumentSaved;

        internal void RaiseOpened(Document document) { DocumentOpened?.Invoke(document); }
        internal void RaiseSaved(Document document) { DocumentSaved?.Invoke(document); }
    }

    public class HostProjectItemsEvents : Stub<ProjectItemsEvents>
    {
        public event _dispProjectItemsEvents_ItemAddedEventHandler ItemAdded;
        public event _dispProjectItemsEvents_ItemRemovedEventHandler ItemRemoved;
        public event _dispProjectItemsEvents_ItemRenamedEventHandler ItemRenamed;

        internal void RaiseAdded(ProjectItem item) { ItemAdded?.Invoke(item); }
        internal void RaiseRemoved(ProjectItem item) { ItemRemoved?.Invoke(item); }
        internal void RaiseRenamed(ProjectItem item, string oldName) { ItemRenamed?.Invoke(item, oldName); }
    }

    /// <summary>The host closes no solution, so BeforeClosing is only kept.</summary>
    public class HostSolutionEvents : Stub<SolutionEvents>
    {
        public event _dispSolutionEvents_BeforeClosingEventHandler BeforeClosing { add { } remove { } }
    }

    public class HostDocument : Stub<Document>
    {
        private readonly HostItem _item;

        internal HostDocument(HostItem item)
        {
            _item = item;
        }

        public string Name { get { return _item.Name; } }
        public string FullName { get { return _item.FilePath; } }
        public ProjectItem ProjectItem { get { return _item.Com; } }
    }
}
