// Stand-in for the StarMap mod loader and its StarMap.API package, which no registry serves: the
// two attributes a mod is marked with, and the loader's part: for each mod assembly path it is
// given, it loads the assembly, creates each [StarMapMod] class and calls its
// [StarMapAllModsLoaded] methods. It starts no game.
using System.Reflection;

namespace StarMap.API;

[AttributeUsage(AttributeTargets.Class)]
public sealed class StarMapModAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public sealed class StarMapAllModsLoadedAttribute : Attribute { }

internal static class Loader
{
    public static void Main(string[] args)
    {
        foreach (var path in args)
        {
            foreach (var type in Assembly.LoadFrom(Path.GetFullPath(path)).GetTypes())
            {
                if (!type.IsDefined(typeof(StarMapModAttribute))) continue;

                var mod = Activator.CreateInstance(type);
                foreach (var method in type.GetMethods())
                {
                    if (method.IsDefined(typeof(StarMapAllModsLoadedAttribute)))
                        method.Invoke(mod, null);
                }
            }
        }
    }
}
