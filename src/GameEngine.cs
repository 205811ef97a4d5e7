/*
 * Engine values numbered from zero in declared order, so UNKNOWN is the default.
 */
namespace Nornenor.AltTester.Server
{
    public enum GameEngine
    {
        UNKNOWN,
        UNITY,
        UNREAL,
        ALL
    }
}
