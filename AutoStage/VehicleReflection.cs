/*
 * Scans Vehicle's public methods for an open generic method with the given name and parameter
 * count, returning the first match.
 */
using System.Reflection;
using KSA;

namespace AutoStage;

internal static class VehicleReflection
{
    public static MethodInfo FindGenericMethod(string name, int parameterCount)
    {
        foreach (var m in typeof(Vehicle).GetMethods())
        {
            if (m.Name == name && m.IsGenericMethodDefinition && m.GetParameters().Length == parameterCount)
            {
                return m;
            }
        }

        // Null means no public generic method matched both the name and the parameter count.
        return null;
    }
}
