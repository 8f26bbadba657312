using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace OpenSWR.Data.Tactical;

/// <summary>Resource types of the tactical module.</summary>
public static class RT
{
    public const ushort Bitmap = 2;
    /// <summary>3-D models, as .X files.</summary>
    public const ushort XFile = 300;
}

/// <summary>
/// DirectX .X files in the text form ("xof 0303txt 0032"): top-level data objects as
/// <see cref="XNode"/> trees. Templates are skipped; a reference <c>{ Name }</c> is kept in
/// References and the named object is added to Children too.
/// </summary>
public static class XFile
{
    /// <summary>
    /// The MSZIP-compressed forms ("tzip", "bzip") unpacked to "txt " / "bin "; any other data is
    /// returned as it is. After the 16-byte header and the unpacked size come blocks of: unpacked
    /// size, packed size (both 16 bit), "CK" and deflate data that may refer back into the block
    /// before it. A block that runs past the end or unpacks short is InvalidDataException.
    /// </summary>
    public static byte[] Decompress(ReadOnlySpan<byte> data)
    {
        if (data.Length < 20 || !(data[8..12].SequenceEqual("tzip"u8) || data[8..12].SequenceEqual("bzip"u8)))
            return data.ToArray();
        var output = new MemoryStream();
        output.Write(data[..16]);
        output.Position = 8;
        output.Write(data[8] == (byte)'t' ? "txt "u8 : "bin "u8);
        output.Position = 16;
        byte[] previous = [];
        for (int at = 20; at + 6 <= data.Length;)
        {
            int size = BinaryPrimitives.ReadUInt16LittleEndian(data[at..]);
            int packed = BinaryPrimitives.ReadUInt16LittleEndian(data[(at + 2)..]);
            if (packed < 2 || at + 4 + packed > data.Length)
                throw new InvalidDataException("An X file block runs past the end.");
            // The block before goes in front as a stored deflate block, so back references into it
            // resolve; its bytes are skipped in the output.
            var input = new MemoryStream();
            input.Write([0, (byte)previous.Length, (byte)(previous.Length >> 8), (byte)~previous.Length, (byte)(~previous.Length >> 8)]);
            input.Write(previous);
            input.Write(data.Slice(at + 6, packed - 2));
            input.Position = 0;
            var block = new byte[previous.Length + size];
            if (new DeflateStream(input, CompressionMode.Decompress).ReadAtLeast(block, block.Length, false) < block.Length)
                throw new InvalidDataException("An X file block unpacks short.");
            previous = block[^size..];
            output.Write(previous);
            at += 4 + packed;
        }
        return output.ToArray();
    }

    /// <summary>The top-level data objects; empty for any form but text. A number that does not
    /// read is InvalidDataException.</summary>
    public static List<XNode> Parse(byte[] data)
    {
        if (data.Length < 16 || Encoding.ASCII.GetString(data, 0, 4) != "xof " || Encoding.ASCII.GetString(data, 8, 4) != "txt ")
            return [];
        var tokens = Tokens(Encoding.ASCII.GetString(data, 16, data.Length - 16)).ToList();
        var nodes = new List<XNode>();
        for (int at = 0; at < tokens.Count;)
        {
            if (tokens[at] == "template")
                at = tokens.IndexOf("}", at) + 1;
            else if (char.IsLetter(tokens[at][0]) || tokens[at][0] == '_')
                nodes.Add(Node(tokens, ref at));
            else
                at++;
        }
        var named = new Dictionary<string, XNode>();
        foreach (var n in All(nodes).Where(n => n.Name != ""))
            named.TryAdd(n.Name, n);
        foreach (var n in All(nodes).ToList())
            n.Children.AddRange(n.References.Where(named.ContainsKey).Select(r => named[r]));
        return nodes;
    }

    private static IEnumerable<XNode> All(IEnumerable<XNode> nodes) => nodes.SelectMany(n => All(n.Children).Prepend(n));

    /// <summary>Type, optional name, "{", optional GUID, then data, references and children up to "}".</summary>
    private static XNode Node(List<string> t, ref int at)
    {
        var node = new XNode(t[at++], t[at] == "{" ? "" : t[at++], [], [], []);
        for (at++; at < t.Count && t[at] != "}";)
        {
            string s = t[at];
            if (s[0] == '<')
                at++;
            else if (s == "{")
            {
                node.References.Add(t[at + 1].Trim('<', '>'));
                at = t.IndexOf("}", at) + 1;
            }
            else if (s[0] == '"')
            {
                node.Data.Add(s[1..^1]);
                at++;
            }
            else if (char.IsLetter(s[0]) || s[0] == '_')
                node.Children.Add(Node(t, ref at));
            else
            {
                node.Data.Add(s.IndexOfAny(['.', 'e', 'E']) >= 0
                    ? float.TryParse(s, CultureInfo.InvariantCulture, out float f) ? f : throw new InvalidDataException("Not a number: " + s)
                    : int.TryParse(s, CultureInfo.InvariantCulture, out int i) ? (object)i : throw new InvalidDataException("Not a number: " + s));
                at++;
            }
        }
        at++;
        return node;
    }

    /// <summary>Words, numbers, quoted strings, GUIDs and braces; separators and comments dropped.</summary>
    private static IEnumerable<string> Tokens(string text)
    {
        for (int i = 0; i < text.Length;)
        {
            char c = text[i];
            int start = i;
            if (c == '/' && i + 1 < text.Length && text[i + 1] == '/' || c == '#')
                i = text.IndexOf('\n', i) is var end and >= 0 ? end : text.Length;
            else if (c is '{' or '}')
            {
                i++;
                yield return c.ToString();
            }
            else if (c is '"' or '<')
            {
                i = text.IndexOf(c == '"' ? '"' : '>', i + 1) is var e and >= 0 ? e + 1 : text.Length;
                yield return text[start..i];
            }
            else if (char.IsLetterOrDigit(c) || c is '_' or '-' or '+' or '.')
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] is '_' or '-' or '+' or '.')) i++;
                yield return text[start..i];
            }
            else
                i++;
        }
    }
}

/// <summary>One material of an X mesh: RGBA face colour and an optional texture file.</summary>
public sealed record XMaterial(float[] FaceColor, string? Texture);

/// <summary>
/// A Mesh object's arrays: positions and normals as x, y, z runs, texture coordinates as u, v
/// runs, faces as vertex index lists, and per face its material and normal indices. A mesh whose
/// arrays run short of their counts is InvalidDataException.
/// </summary>
public sealed record XMesh(
    float[] Positions, int[][] Faces, float[] Normals, int[][] NormalFaces,
    float[] TexCoords, int[] FaceMaterials, List<XMaterial> Materials)
{
    public static XMesh From(XNode mesh)
    {
        int at = 0;
        float[] positions = Floats(mesh, ref at, 3);
        int[][] faces = Indices(mesh, ref at);
        float[] normals = [], coords = [];
        int[][] normalFaces = [];
        int[] faceMaterials = [];
        var materials = new List<XMaterial>();
        if (mesh.Child("MeshNormals") is { } n)
        {
            int i = 0;
            normals = Floats(n, ref i, 3);
            normalFaces = Indices(n, ref i);
        }
        if (mesh.Child("MeshTextureCoords") is { } uv)
        {
            int i = 0;
            coords = Floats(uv, ref i, 2);
        }
        if (mesh.Child("MeshMaterialList") is { } list)
        {
            faceMaterials = Enumerable.Range(2, Count(list, 1, 1)).Select(list.Int).ToArray();
            foreach (var m in list.Children.Where(c => c.Type == "Material"))
                materials.Add(new XMaterial(Enumerable.Range(0, 4).Select(m.Float).ToArray(),
                    m.Child("TextureFilename") is { } file ? (string)file.Data[0] : null));
        }
        return new XMesh(positions, faces, normals, normalFaces, coords, faceMaterials, materials);
    }

    /// <summary>A count then that many groups of <paramref name="width"/> numbers.</summary>
    private static float[] Floats(XNode node, ref int at, int width)
    {
        int count = Count(node, at++, width);
        var values = new float[count];
        for (int i = 0; i < count; i++) values[i] = node.Float(at++);
        return values;
    }

    /// <summary>A count then that many faces, each a corner count and the corners' indices.</summary>
    private static int[][] Indices(XNode node, ref int at)
    {
        var faces = new int[Count(node, at++, 1)][];
        for (int f = 0; f < faces.Length; f++)
        {
            faces[f] = new int[Count(node, at++, 1)];
            for (int c = 0; c < faces[f].Length; c++) faces[f][c] = node.Int(at++);
        }
        return faces;
    }

    /// <summary>The count at <paramref name="at"/> times <paramref name="width"/>, where the data holds
    /// that many more values.</summary>
    private static int Count(XNode node, int at, int width)
    {
        int count = at < node.Data.Count && node.Data[at] is int n ? n * width : -1;
        if (count < 0 || at + 1 + count > node.Data.Count)
            throw new InvalidDataException($"{node.Type} {node.Name}: its data ends before its count.");
        return count;
    }
}
