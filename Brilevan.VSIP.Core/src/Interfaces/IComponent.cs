namespace Brilevan.VSIP.Core.Interfaces
{
    using System;

    /// <summary>
    /// A part of the package that CorePackage builds and holds.
    /// </summary>
    public interface IComponent : IDisposable
    {
    }
}
