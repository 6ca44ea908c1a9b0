/*
 * Holds the package's settings and finds two projects in the open solution: a global project and a
 * view project. A regex on the project name selects each one, and so do its references. The global
 * one must reference four configured assemblies, and the view one must reference the global
 * project. Both names are computed lazily on first read. ClearSolutionBasedProperty resets them so
 * the next read scans again. Every solution lookup goes through the DTE2 passed to the
 * constructor.
 */
namespace Brilevan.VSIP.Core
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using EnvDTE80;
    using Brilevan.Core.Helpers;
    using VSLangProj80;
    using System.Text.RegularExpressions;
    using EnvDTE;
    using Brilevan.VSIP.Core.Interfaces;
    using System.Linq;

    public class PackageConfig
    {
        private string _globalProjNamespace;
        private string _viewProjNamespace;
        /// <summary>
        /// Page file extensions, given without a leading dot.
        /// </summary>
        private List<String> _mvcViewPages = new List<String>()
            {
                "aspx",
                "ascx",
                "master"
            };

        private DTE2 VsShell { get; set; }

        public PackageConfig(DTE2 vsShell)
        {
            // TypeHelper.InitializeInstance runs on the object before the shell is stored.
            TypeHelper.InitializeInstance(this);
            VsShell = vsShell;
        }

        #region Setting

        /// <summary>
        /// 所有命名空间项目
        /// </summary>
        [DefaultValue(@"\.Globalization$")]
        public string GlobalProjNamespacePattern { get; set; }

        public string GlobalProjNamespace
        {
            get
            {
                // Null means no scan has found a match yet, so each read triggers a full solution
                // scan until one succeeds.
                if (_globalProjNamespace == null)
                {
                    LoadSolutionBasedProperty();
                }

                return _globalProjNamespace;
            }
            set
            {
                _globalProjNamespace = value;
            }
        }

        /// <summary>
        /// 视图命名空间项目
        /// </summary>
        [DefaultValue(@"\.Views$")]
        public string ViewProjNamespacePattern { get; set; }

        public string ViewProjNamespace
        {
            get
            {
                // Shares one loader with GlobalProjNamespace, so reading either property fills
                // both together.
                if (_viewProjNamespace == null)
                {
                    LoadSolutionBasedProperty();
                }

                return _viewProjNamespace;
            }
            set
            {
                _viewProjNamespace = value;
            }
        }

        [DefaultValue("GlobalAssemblyInfo.cs")]
        public string GlobalAssemblyName { get; set; }

        [DefaultValue(@"~/Common/GlobalAssemblyInfo.cs")]
        public string GlobalAssemblyPath { get; set; }

        [DefaultValue(@"~/Views")]
        public string ViewFolderPath { get; set; }

        [DefaultValue("Shared")]
        public string SharedFolderName { get; set; }

        [DefaultValue(@"~/Scripts/Resources")]
        public string JsResourcePath { get; set; }

        [DefaultValue(@"~/Scripts/VsDoc")]
        public string JsResourceVsDocPath { get; set; }

        [DefaultValue(@"Web.config")]
        public string WebConfigFileName { get; set; }

        [DefaultValue(@"Brilevan.Core")]
        public string BrilevanCoreProjNamespace { get; set; }

        [DefaultValue(@"Brilevan.Web")]
        public string BrilevanWebCoreProjNamespace { get; set; }

        [DefaultValue(@"System.Web")]
        public string SystemWebProjNamespace { get; set; }

        [DefaultValue(@"System.Web.Mvc")]
        public string SystemWebMvcProjNamespace { get; set; }

        [DefaultValue(@"System.Web.Routing")]
        public string SystemWebRoutingProjNamespace { get; set; }

        [DefaultValue(@"System.XML")]
        public string SystemXmlProjNamespace { get; set; }

        [DefaultValue(@"System.Xml.Linq")]
        public string SystemXmlLinqProjNamespace { get; set; }

        public List<String> MvcViewPages
        {
            get
            {
                return _mvcViewPages;
            }
            set
            {
                _mvcViewPages = value;
            }
        }

        #endregion

        #region Solution

        public void LoadSolutionBasedProperty()
        {
            // Only projects whose Object is a VSProject2 are returned by this call.
            var vsList = VsShell.GetAllProjects();

            // A null pattern makes the Regex constructor throw ArgumentNullException.
            Regex viewProjectPattern = new Regex(ViewProjNamespacePattern);
            Regex globalProjectPattern = new Regex(GlobalProjNamespacePattern);

            String globalProjNamespace = "";

            foreach (var p in vsList.Where(p => globalProjectPattern.IsMatch(p.Name) && IsGlobalVsProj(p)))
            {
                // The loop keeps overwriting, so the last matching project wins.
                globalProjNamespace = p.Name;
            }

            if (String.IsNullOrEmpty(globalProjNamespace))
            {
                // With no global project, neither field is set, and both stay null for the next
                // read to retry.
                return;
            }

            foreach (var p in vsList.Where(p => viewProjectPattern.IsMatch(p.Name) && IsViewVsProj(p, globalProjNamespace)))
            {
                // Both names are set only when a view project references the global one; otherwise
                // GlobalProjNamespace stays null even though a global project was found.
                GlobalProjNamespace = globalProjNamespace;
                ViewProjNamespace = p.Name;
            }
        }

        public void ClearSolutionBasedProperty()
        {
            ViewProjNamespace = null;
            GlobalProjNamespace = null;
        }

        public bool IsGlobalVsProj(Project p)
        {
            // Looks the project up again by name, which matches the first project whose name is
            // equal ignoring case.
            VSProject2 vsProj = VsShell.GetVsProject(p.Name);

            bool containsBrilevanWebCore = false,
                    containsSystemWeb = false,
                    containsSystemXML = false,
                    containsSystemXMLLinq = false,
                    containsBrilevanCore = false;

            foreach (Reference3 r in vsProj.References)
            {
                if (r.Name == BrilevanCoreProjNamespace)
                {
                    containsBrilevanCore = true;
                }
                else if (r.Name == BrilevanWebCoreProjNamespace)
                {
                    containsBrilevanWebCore = true;
                }
                else if (r.Name == SystemXmlProjNamespace)
                {
                    containsSystemXML = true;
                }
                else if (r.Name == SystemXmlLinqProjNamespace)
                {
                    containsSystemXMLLinq = true;
                }
            }

            // All four references must be present; any other references do not affect the result.
            return containsBrilevanCore && containsBrilevanWebCore && containsSystemXML && containsSystemXMLLinq;
        }

        public bool IsViewVsProj(Project p, String globalProjNamespace)
        {
            // True when any reference's name equals the global project's name exactly.
            return VsShell.GetVsProject(p.Name)
                .References
                .Cast<Reference3>()
                .Any(r => r.Name == globalProjNamespace);
        }

        #endregion
    }
}
