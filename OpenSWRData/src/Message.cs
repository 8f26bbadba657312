namespace OpenSWR.Data;

/// A message is a sequence of parts, concatenated.
public abstract record MessagePart;

public sealed record MessageLiteral(string Text) : MessagePart;

/// <summary>
/// Slot and Kind are carried as read; they are not interpreted in this type.
/// </summary>
public sealed record MessagePlaceholder(byte Slot, uint Kind) : MessagePart;
