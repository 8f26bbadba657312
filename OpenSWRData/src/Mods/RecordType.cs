namespace OpenSWR.Data.Mods;

/// <summary>A kind of record: its name, the files it lives in, the families it may add, its default family,
/// its producer and whether mods may add or remove such records.</summary>
internal sealed record RecordType(string Name, string[] Files, uint[] AddFamilies, uint DefaultFamily,
    (uint Ref, uint MinRef) Producer, bool Add, bool Remove);
