/*
 * Holds one side's remembered copy of an object's values, stored in GameState.Views under the
 * (object, side) key; GameState.ViewRefreshed compares the live object against it and queues a
 * message for each value that differs. With no View for a pair, that comparison reads flags as
 * false, numbers as 0, the owner as neutral and the parent as the staging object when the live
 * object has a container.
 */
using OpenSWR.Data.Dat;

namespace OpenSWR.Sim;

/// <summary>
/// One side's remembered values for one object.
/// </summary>
public sealed class View
{
    public Owner Owner { get; set; }

    public GameObject? Parent { get; set; }

    public bool Destroyed { get; set; }

    public bool Enroute { get; set; }

    public bool EnrouteActive { get; set; }

    // ---- System values ------------------------------------------------------------------------

    public bool Uprising { get; set; }

    public bool Populated { get; set; }

    public bool Explored { get; set; }

    public bool Captured { get; set; }

    /// <summary>
    /// Compared only when the object is a StarSystem, against its Support.
    /// </summary>
    public int Support { get; set; }

    public bool Completed { get; set; }

    public bool Created { get; set; }

    public ManufacturingManager? BuilderKey { get; set; }

    public bool Blockade { get; set; }

    public bool Battle { get; set; }

    // ---- Manufacturing readouts ---------------------------------------------------------------

    public int QueueCount { get; set; }

    // ---- Mission task and completion status ---------------------------------------------------

    public int TaskStatus { get; set; }

    /// <summary>
    /// Compared only for missions, alongside TaskStatus.
    /// </summary>
    public int CompletionStatus { get; set; }

    // ---- The remembered mission link ----------------------------------------------------------

    public Mission? RoleMission { get; set; }

    public bool Damaged { get; set; }

    public bool Usable { get; set; }

    public int Speed { get; set; }

    public SystemControl Control { get; set; }

    public bool NeverBeenControlled { get; set; }

    public int Updated { get; set; }
}
