/*
 * Names four trace scenes with fixed integer values from zero to three.
 */
namespace HMBackToNatureRecomp.Module.Hooks;

public enum Slus01115TraceSceneId
{
    TitleScreen = 0,
    FarmhouseInterior = 1,
    OutdoorFarmFreeRoam = 2,
    Year3EvaluationAndCredits = 3
}
