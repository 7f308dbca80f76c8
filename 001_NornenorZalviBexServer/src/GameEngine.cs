/*
 * Lists game engines; UNKNOWN comes first, so it is the type's default value.
 */
namespace Nornenor.ZalviBex.Server
{
    public enum GameEngine
    {
        UNKNOWN,
        UNITY,
        UNREAL,
        ALL
    }
}
