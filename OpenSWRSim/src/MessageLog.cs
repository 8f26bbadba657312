/*
 * Message categories are bit flags that map to and from log tab ids, and a message is a template
 * id with its argument list.
 */
namespace OpenSWR.Sim;

public static class MessageCategory {
    public const int None = 0, Support = 1, Resource = 4, Manufacturing = 8, Mission = 16, Chat = 32, Defense = 64,
        Fleet = 128, Conflict = 256, Advice = 512, Event = 1024;
    /// <summary>
    /// Tab ids with no category give None, and categories with no tab give 121.
    /// </summary>
    public static int OfTab(int tab) => tab switch { 122 => Support, 123 => Fleet, 124 => Mission, 125 => Resource, 126 => Manufacturing,
        127 => Defense, 128 => Conflict, 129 => Chat, 130 => Advice, _ => None };
    public static int TabOf(int category) => category switch { 1 => 122, 128 => 123, 16 => 124, 4 => 125, 8 => 126,
        64 => 127, 256 => Fleet, 32 => 129, 512 => 130, _ => 121 };
}

/// <summary>
/// An argument carries either text or a side; plain strings convert implicitly into text arguments.
/// </summary>
public readonly record struct MessageArg(string? Text = null, Owner Side = Owner.None) {
    public static implicit operator MessageArg(string text) => new(text);
    public static MessageArg Of(Owner side) => new(null, side);
}
public sealed record MessageText(int Template, MessageArg[] Args);
