using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace OpenSWR.Data.Tactical;

/// <summary>
/// One node of a parsed script tree: type, display name, scalar
/// data, named children, and references.
/// </summary>
public sealed record XNode(
    string Type, string Name, List<object> Data,
    List<XNode> Children, List<string> References)
{
    public int Int(int i) => (int)(Data[i]);
    /// <summary>
    /// Integer data is widened to float; any other boxed type throws InvalidCastException.
    /// </summary>
    public float Float(int i) => Data[i] is float f ? f : (int)Data[i];
    /// <summary>
    /// Returns the first match only, or null when none exists.
    /// </summary>
    public XNode? Child(string type) => Children.FirstOrDefault(c => c.Type == type);
}
