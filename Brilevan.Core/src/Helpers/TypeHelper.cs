namespace Brilevan.Core.Helpers
{
    using System.ComponentModel;
    using System.Reflection;

    public static class TypeHelper
    {
        /// <summary>
        /// Sets each public property that carries a [DefaultValue] to that value. No property is
        /// read, so getters with side effects do not run.
        /// </summary>
        public static void InitializeInstance(object obj)
        {
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var defaultValue = property.GetCustomAttribute<DefaultValueAttribute>();
                if (defaultValue != null && property.CanWrite)
                {
                    property.SetValue(obj, defaultValue.Value, null);
                }
            }
        }
    }
}
