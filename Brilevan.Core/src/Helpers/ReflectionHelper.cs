/*
 * Reads an assembly's product name from its AssemblyProductAttribute, giving null when the
 * assembly carries none.
 */
namespace Brilevan.Core.Helpers
{
    using System.Reflection;

    public static class ReflectionHelper
    {
        public static string GetProductName(Assembly assembly)
        {
            var product = assembly.GetCustomAttribute<AssemblyProductAttribute>();
            return product == null ? null : product.Product;
        }
    }
}
