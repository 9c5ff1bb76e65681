using System;
using System.Reflection;

namespace Pridavex.SB.VSAInterop.Utilities
{
    /// <summary>
    /// Reaches types of the hosting server that this library does not reference, by their full names
    /// among the assemblies loaded in the application. A missing type gives null instead of an error.
    /// </summary>
    public class ReflectionUtilities
    {
        public static Type FindType(string typeName)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(typeName, false);
                if (type != null)
                    return type;
            }
            return null;
        }

        /// <summary>
        /// The value of a public static field or enum member; null when the type has none of that name.
        /// </summary>
        public static object GetField(Type type, string fieldName)
        {
            FieldInfo field = type.GetField(fieldName, BindingFlags.Public | BindingFlags.Static);
            if (field == null)
                return null;
            return field.GetValue(null);
        }

        /// <summary>
        /// The value of a public instance property; null when the object is null or has no such property.
        /// </summary>
        public static object GetProperty(object target, string propertyName)
        {
            if (target == null)
                return null;
            PropertyInfo property = target.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
                return null;
            return property.GetValue(target, null);
        }

        /// <summary>
        /// Calls a public static method, the overload chosen by the arguments.
        /// </summary>
        public static object CallMethod(Type type, string methodName, params object[] args)
        {
            return type.InvokeMember(methodName,
                BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Static,
                null, null, args);
        }

        /// <summary>
        /// Calls a public static method of the named type; null when the type is not loaded.
        /// </summary>
        public static object CallStaticMethodIfTypeExists(string typeName, string methodName, params object[] args)
        {
            Type type = FindType(typeName);
            if (type == null)
                return null;
            return CallMethod(type, methodName, args);
        }
    }
}
