/*
 * Visual Studio package that loads automatically once a solution exists, takes the DTE2 automation
 * object and sets up state shared with its components. Initialize checks for the shell service,
 * keeps the event objects and subscribes to solution closing. It then builds a PackageConfig from
 * the automation object and creates the solution and service components, handing each this package
 * and that config. The Projects and VsProjects lists last for the package's lifetime and are
 * emptied whenever a solution is about to close.
 */
using EnvDTE;
using EnvDTE80;
using Brilevan.Core.Helpers;
using Brilevan.VSIP.Core;
using Brilevan.VSIP.Core.Interfaces;
using Brilevan.VSIP.WebComponent;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using VSLangProj;
using Brilevan.VSIP.MainPackage.Managers;

namespace Brilevan.VSIP.MainPackage
{
    [PackageRegistration(UseManagedResourcesOnly = true)]
    [InstalledProductRegistration("#110", "#112", "1.0", IconResourceID = 400)]
    [ProvideAutoLoad(UIContextGuids80.SolutionExists)]
    [Guid(GuidList.MainPackagePkgGuidString)]

    public sealed partial class CorePackage : Package, IPackage
    {
        /// <summary>
        /// Created in InitializeComponent, so it stays null when Initialize returns early.
        /// </summary>
        private IList<IComponent> m_Components;

        private DTE2 m_Vs;

        private Events2 m_Event;

        /// <summary>
        /// The event objects are held in fields because EnvDTE handlers stop firing once their
        /// event object is garbage collected, and the BeforeClosing handler relies on
        /// SolutionEvents staying referenced.
        /// </summary>
        private BuildEvents m_BuildEvents;
        private SolutionEvents m_SolutionEvents;
        private ProjectItemsEvents m_MiscFilesEvents;
        private ProjectItemsEvents m_ProjectItemsEvents;
        private ProjectItemsEvents m_SolutionItemsEvents;

        /// <summary>
        /// Both lists are created in the constructor, so SolutionEvents_BeforeClosing can clear
        /// them without a null check.
        /// </summary>
        private IList<Project> m_Projects;
        private IList<VSProject> m_VsProjects;
        private PackageConfig m_Config;

        public DTE2 VsShell { get { return m_Vs; } set { m_Vs = value; } }
        public Events2 Event { get { return m_Event; } set { m_Event = value; } }
        public BuildEvents BuildEvents { get { return m_BuildEvents; } set { m_BuildEvents = value; } }
        public SolutionEvents SolutionEvents { get { return m_SolutionEvents; } set { m_SolutionEvents = value; } }
        public ProjectItemsEvents MiscFilesEvents { get { return m_MiscFilesEvents; } set { m_MiscFilesEvents = value; } }
        public ProjectItemsEvents ProjectItemsEvents { get { return m_ProjectItemsEvents; } set { m_ProjectItemsEvents = value; } }
        public ProjectItemsEvents SolutionItemsEvents { get { return m_SolutionItemsEvents; } set { m_SolutionItemsEvents = value; } }

        public IList<Project> Projects { get { return m_Projects; } set { m_Projects = value; } }
        public IList<VSProject> VsProjects { get { return m_VsProjects; } set { m_VsProjects = value; } }

        private PackageConfig Config { get { return m_Config; } set { m_Config = value; } }
        private IList<IComponent> Components { get { return m_Components; } set { m_Components = value; } }

        public CorePackage() 
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering constructor for: {0}", this));
            Projects = new List<Project>();
            VsProjects = new List<VSProject>();
        }

        protected override void Initialize()
        {
            Trace.WriteLine(string.Format(CultureInfo.CurrentCulture, "Entering Initialize() of: {0}", this));
            base.Initialize();

            // The shell service is only a presence check; without it the method returns, and
            // VsShell, the events and the components all stay unset.
            IVsShell shell = GetService(typeof(SVsShell)) as IVsShell;
            if (shell == null)
                return;

            VsShell = GetService(typeof(SDTE)) as DTE2;
            if (VsShell != null)
            {
                // Events are stored before the components are built, so the package handed to each
                // component already exposes them.
                PrepareEvents();
                InitializeComponent();
            }
            else
            {
                Trace.WriteLine("Cannot find any Visual Studio Shell service.");
            }
        }

        /// <summary>
        /// Takes the event objects from the automation object and keeps them (see IPackage).
        /// </summary>
        private void PrepareEvents()
        {
            // The cast throws if the automation object's Events is not an Events2.
            Event = (Events2)VsShell.Events;
            BuildEvents = Event.BuildEvents;
            SolutionEvents = Event.SolutionEvents;
            MiscFilesEvents = Event.MiscFilesEvents;
            ProjectItemsEvents = Event.ProjectItemsEvents;
            SolutionItemsEvents = Event.SolutionItemsEvents;
            SolutionEvents.BeforeClosing += SolutionEvents_BeforeClosing;
        }

        /// <summary>
        /// Needs VsShell to be set, since the config is built from it; both components receive the
        /// same Config instance.
        /// </summary>
        public void InitializeComponent()
        {
            // Prepare configs
            Config = new PackageConfig(VsShell);

            TypeHelper.InitializeInstance(Config);

            // Initialize components
            var components = new List<IComponent>();
            components.Add(new SolutionManager(this, Config));
            components.Add(new WebComponent.ServiceManager(this, Config));

            Components = components;
        }        

        private void SolutionEvents_BeforeClosing()
        {
            Projects.Clear();
            VsProjects.Clear();
        }
    }
}
