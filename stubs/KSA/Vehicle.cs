// Stand-in for the game's KSA assembly, which is not on this machine: only what the AutoStage mod
// calls. It is no part of the game.
namespace KSA;

public class Vehicle
{
    public void Stage<T>(T value) { }
}
