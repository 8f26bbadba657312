namespace OpenSWR.Sim;

/// <summary>
/// A story event as posted by <see cref="GameState.StoryPost"/>: on <c>Day</c>, the value of kind
/// <c>Kind</c> of <c>Key</c> went from <c>Old</c> to <c>New</c>. <c>Live</c> are the sides that see
/// it; events of one post share a nonzero <c>Group</c>.
/// </summary>
public sealed record StoryEvent(int Day, int Kind, GameObject Key, SideSet Live, long Old, long New, GameObject? Other, int Group);

/// <summary>
/// The story progress flags (<see cref="StoryFlag"/>), saved with the game.
/// </summary>
public sealed class StoryFlags
{
    public bool BountyHuntersActive { get; set; }
}
