namespace Brilevan.VSIP.WebComponent
{
    using Brilevan.VSIP.Core;
    using Brilevan.VSIP.Core.Interfaces;
    using System.Collections.Generic;
    using Brilevan.VSIP.WebComponent.Managers;

    /// <summary>
    /// Holds the web component's child components and disposes them together; each child is built
    /// in the constructor from the same package and config.
    /// </summary>
    public class ServiceManager : IComponent
    {
        /// <summary>
        /// Gets or sets the package.
        /// </summary>
        /// <value>The package.</value>
        private IPackage Package { get; set; }

        /// <summary>
        /// Gets or sets the config.
        /// </summary>
        /// <value>The config.</value>
        private PackageConfig Config { get; set; }

        /// <summary>
        /// Gets or sets the components.
        /// </summary>
        /// <value>The components.</value>
        private IList<IComponent> Components { get; set; }
        
        public ServiceManager(IPackage package, PackageConfig config)
        {
            this.Package = package;
            this.Config = config;

            // Every child added here is disposed in Dispose, so a new child needs only to be
            // listed here.
            this.Components = new List<IComponent>()
            {
                new ResourceManager(Package, Config)
            };
        }

        public void Dispose()
        {
            // Children are disposed in list order; an exception from one stops the rest.
            foreach(var component in Components)
            {
                component.Dispose();
            }
        }
    }
}
