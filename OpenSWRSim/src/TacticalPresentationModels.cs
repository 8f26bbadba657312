/*
 * Declares a sound interface whose Start returns an opaque handle for later Playing and Stop
 * calls, plus two enums of display states.
 */
using System.Numerics;
using OpenSWR.Data;

namespace OpenSWR.Sim
{
    public interface ITacticalSoundSink
    {
        object Start(string module, int wave);
        bool Playing(object handle);
        void Stop(object handle);
    }

    public enum TacticalBox
    {
        Hidden = 0,
        Normal = 1,
        Marked = 2,
        Primary = 3,
        Selected = 4,
    }

    public enum TacticalNavStyle
    {
        Hidden = 0,
        Layer = 1,
        First = 2,
        Other = 3,
    }
}
