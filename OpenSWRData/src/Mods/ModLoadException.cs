namespace OpenSWR.Data.Mods;

/// <summary>Every error found while the enabled mods were read, applied and checked.</summary>
public sealed class ModLoadException(List<string> errors)
    : Exception($"{errors.Count} mod error(s):\n" + string.Join("\n", errors))
{
    public IReadOnlyList<string> Errors { get; } = errors;
}
