using System;
using System.Reflection;

namespace SlingMod;

/// <summary>Reflection helpers for host types whose shape differs between game builds.</summary>
internal static class Reflect
{
    /// <summary>The type of that full name in any loaded assembly, or null.</summary>
    public static Type? FindType(string fullName)
    {
        foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? t = a.GetType(fullName, false);
            if (t != null) return t;
        }
        return null;
    }

    /// <summary>The value as the target type, or null where it cannot be converted.</summary>
    public static object ConvertTo(object value, Type target) => Notify.ConvertTo(value, target);
}
