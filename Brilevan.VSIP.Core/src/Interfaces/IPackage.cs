/*
 * Declares the state a package object exposes: the automation root, its build, solution and three
 * project-item event sources, and the solution's projects in both plain and VSLangProj form.
 */
namespace Brilevan.VSIP.Core.Interfaces
{
    using System.Collections.Generic;
    using EnvDTE;
    using EnvDTE80;
    using VSLangProj;

    public interface IPackage
    {
        DTE2 VsShell { get; set; }
        
        Events2 Event { get; set; }

        BuildEvents BuildEvents { get; set; }

        SolutionEvents SolutionEvents { get; set; }

        ProjectItemsEvents MiscFilesEvents { get; set; }

        ProjectItemsEvents ProjectItemsEvents { get; set; }

        ProjectItemsEvents SolutionItemsEvents { get; set; }
        
        IList<Project> Projects { get; set; }

        IList<VSProject> VsProjects { get; set; }
    }
}
