namespace OpenSWR.Data.Dat;

/// <summary>
/// Named views over an <see cref="SdRecord"/>'s u32 fields; each <see cref="SdField"/> value is the
/// field's byte offset in the record, and whether a body field is present depends on the body's length.
/// </summary>
public static class SdFields
{
    public static int Get(this SdRecord r, SdField field) => (int)r.U32At((int)field);
    public static bool Has(this SdRecord r, SdField field) => ((int)field - 24) / 4 < r.Body.Length;
    public static int GetOrZero(this SdRecord r, SdField field) => r.Has(field) ? r.Get(field) : 0;
}
