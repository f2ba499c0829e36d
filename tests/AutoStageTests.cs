/*
 * Runs the loader as its own process on the built mod and checks the logged method, then calls the
 * lookup directly for inputs that must give null.
 */
using AutoStage;
using Xunit;

namespace Tests;

public class AutoStageTests
{
    [Fact]
    public void Loader_starts_the_mod_and_it_reports_the_Stage_method()
    {
        var (code, stdout, stderr) = Run.Dll("StarMap.dll", Path.Combine(AppContext.BaseDirectory, "AutoStage.dll"));

        // Passing stderr as the message shows the child's error output whenever the exit code is
        // not zero.
        Assert.True(code == 0, stderr);
        Assert.Contains("AutoStage: found Vehicle.Void Stage[Int32](Int32)", stdout);
    }

    [Fact]
    public void FindGenericMethod_gives_null_for_a_wrong_parameter_count_or_a_method_that_is_not_generic()
    {
        Assert.Null(VehicleReflection.FindGenericMethod("Stage", 2));
        Assert.Null(VehicleReflection.FindGenericMethod("Equals", 1));
    }
}
