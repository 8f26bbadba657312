using OpenSWR.Data.Dat;

namespace OpenSWR.Data.Mods;

/// <summary>An sd.dat field: its name, whether it is 16-bit, and whether it holds a reference.</summary>
internal readonly record struct Field(SdField Name, bool U16 = false, bool Ref = false);
