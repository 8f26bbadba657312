namespace OpenSWR.Data.Common.Strings;

/// <summary>The string module of a record's name (SdCommon.StringModule): which table its StringId indexes.</summary>
public readonly record struct StringModule(ushort Value)
{
    /// <summary>The game's own record names, the string table of TEXTSTRA.DLL.</summary>
    public static readonly StringModule Records = new(0);

    public static explicit operator StringModule(uint value) => new((ushort)value);
    public static implicit operator ushort(StringModule module) => module.Value;
}
