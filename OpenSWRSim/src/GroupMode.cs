/*
 * Maps the picture grouping mode onto the object mode; other modes pass through unchanged.
 */
namespace OpenSWR.Sim;

public static class GroupMode
{
    public const int Object = 0, Picture = 1, Facilities = 4, Ground = 8, Fleets = 16, Missions = 64;
    public static int Group(int mode) => mode == Picture ? Object : mode;
}
