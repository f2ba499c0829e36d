/*
 * Once the loader reports all mods loaded, looks up Vehicle's one-argument generic Stage method
 * and logs either its form closed over int or that the mod stays off.
 */
using StarMap.API;

namespace AutoStage;

[StarMapMod]
public class Mod
{
    [StarMapAllModsLoaded]
    public void OnAllModsLoaded()
    {
        var stage = VehicleReflection.FindGenericMethod("Stage", 1);
        if (stage == null)
        {
            Console.WriteLine("AutoStage: Vehicle.Stage<T>(T) not found; the mod stays off.");
            return;
        }

        Console.WriteLine($"AutoStage: found Vehicle.{stage.MakeGenericMethod(typeof(int))}");
    }
}
