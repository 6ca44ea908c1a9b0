// Stand-in for Package and the registration attributes of Microsoft.VisualStudio.Shell.15.0:
// siting the real Package loads WPF, which does not run under mono. Only what CorePackage and
// the stand-in host use is here.
namespace Microsoft.VisualStudio.Shell
{
    using System;

    public abstract class Package
    {
        private IServiceProvider _site;

        /// <summary>
        /// The host sites the package with its service provider, then the package initializes,
        /// as Visual Studio does when it loads a package.
        /// </summary>
        public void SetSite(IServiceProvider site)
        {
            _site = site;
            Initialize();
        }

        protected virtual void Initialize()
        {
        }

        protected object GetService(Type serviceType)
        {
            return _site == null ? null : _site.GetService(serviceType);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PackageRegistrationAttribute : Attribute
    {
        public bool UseManagedResourcesOnly { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class InstalledProductRegistrationAttribute : Attribute
    {
        public InstalledProductRegistrationAttribute(string productName, string productDetails, string productId)
        {
        }

        public int IconResourceID { get; set; }
    }

    /// <summary>The package is loaded when the UI context LoadGuid becomes active.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ProvideAutoLoadAttribute : Attribute
    {
        public ProvideAutoLoadAttribute(string cmdUiContextGuid)
        {
            LoadGuid = new Guid(cmdUiContextGuid);
        }

        public Guid LoadGuid { get; private set; }
    }
}
