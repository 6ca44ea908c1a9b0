/*
 * Component created by CorePackage.InitializeComponent that holds the package interface and the
 * shared PackageConfig passed to its constructor; Dispose has nothing to release, since the class
 * keeps only those two references.
 */
using EnvDTE;
using Brilevan.Core.Helpers;
using Brilevan.VSIP.Core;
using Brilevan.VSIP.Core.Interfaces;

namespace Brilevan.VSIP.MainPackage.Managers
{
    public class SolutionManager : IComponent
    {
        private IPackage m_Package;
        private PackageConfig m_Config;

        private IPackage Package { get { return m_Package; } set { m_Package = value; } }
        private PackageConfig Config { get { return m_Config; } set { m_Config = value; } }

        public SolutionManager(IPackage package, PackageConfig config)
        {
            this.Package = package;
            this.Config = config;
        }

        public void Dispose()
        {
        }      
    }
}
