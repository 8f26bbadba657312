using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace OpenSWR.Data;

/// <summary>
/// Media messages end with 0x01 and embed placeholders as '|', a conversion byte and a
/// little-endian 32-bit argument. Decode them into literal and placeholder segments in order.
/// </summary>
public static class MessageText
{
    // Windows code page 1252.
    private static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    /// <summary>Media messages end with 0x01 rather than 0x00.</summary>
    public static bool IsMessage(ReadOnlySpan<byte> data) =>
        data.Length > 0 && data[^1] == 0x01;

    /// <summary>Split a media-message body into literal text and placeholders.</summary>
    public static List<MessagePart> Decode(ReadOnlySpan<byte> data)
    {
        // Rejecting here means every later index stays below the trailing 0x01, which is never
        // decoded as text.
        if (!IsMessage(data))
            throw new InvalidDataException("Message must end with 0x01.");

        var parts = new List<MessagePart>();
        var start = 0;
        var end = data.Length - 1;
        var i = 0;
        while (i < end)
        {
            if (data[i] != '|') { i++; continue; }
            if (i > start)
                parts.Add(new MessageLiteral(Ansi.GetString(data.Slice(start, i - start))));
            // A placeholder takes six bytes: the bar, the conversion byte and four argument bytes.
            // A bar with fewer than five bytes after it makes this read throw.
            var arg = BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(i + 2));
            parts.Add(new MessagePlaceholder(data[i + 1], arg));
            // Scanning resumes after the argument, so bar bytes inside an argument are never seen
            // as new placeholders.
            start = i = i + 6;
        }
        // Text after the last placeholder, up to but not including the terminator.
        if (end > start)
            parts.Add(new MessageLiteral(Ansi.GetString(data.Slice(start, end - start))));

        return parts;
    }
}
