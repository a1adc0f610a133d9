using System;
using System.Reflection;
using System.Resources;

namespace FENRAVO.Common
{
    /// <summary>
    /// Names the resources that hold the display names of an enum's values, under the keys
    /// {EnumName}_{ValueName}.
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum)]
    public class LocalizationAttribute : Attribute
    {
        public Type ResourceType { get; set; }
    }

    public static class LocalizationExtensions
    {
        /// <summary>
        /// The value's display name in the current UI culture, or its member name where its enum
        /// names no resources or they hold no such key.
        /// </summary>
        public static string GetLocalizedDisplayName(this Enum self)
        {
            var type = self.GetType();
            var name = self.ToString();
            var resourceType = type.GetCustomAttribute<LocalizationAttribute>()?.ResourceType;
            var resourceManager = resourceType?.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(null) as ResourceManager;
            return resourceManager?.GetString($"{type.Name}_{name}") ?? name;
        }
    }
}
