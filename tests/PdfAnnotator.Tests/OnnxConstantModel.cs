using System.Text;

namespace PdfAnnotator.Tests;

/// <summary>
/// Writes a tiny ONNX model by hand (protobuf): the named float inputs are declared and ignored,
/// and one Constant node gives the output tensor. Stands in for a layout model's result that a
/// test hands the program, with the model's label list in the "character" metadata.
/// </summary>
internal static class OnnxConstantModel
{
    public static byte[] Build((string Name, long[] Shape)[] inputs, string output, long[] shape, float[] values,
        string? character = null)
    {
        var graph = new MemoryStream();
        // node: Constant -> output
        var tensor = new MemoryStream();
        foreach (var d in shape) { Varint(tensor, 1 << 3 | 0); Varint(tensor, (ulong)d); }
        Varint(tensor, 2 << 3 | 0); Varint(tensor, 1);            // FLOAT
        var raw = new byte[values.Length * 4];
        Buffer.BlockCopy(values, 0, raw, 0, raw.Length);
        Bytes(tensor, 9, raw);                                       // raw_data
        var attr = new MemoryStream();
        Bytes(attr, 1, Encoding.UTF8.GetBytes("value"));
        Bytes(attr, 5, tensor.ToArray());                            // t
        Varint(attr, 20 << 3 | 0); Varint(attr, 4);                  // type TENSOR
        var node = new MemoryStream();
        Bytes(node, 2, Encoding.UTF8.GetBytes(output));
        Bytes(node, 4, Encoding.UTF8.GetBytes("Constant"));
        Bytes(node, 5, attr.ToArray());
        Bytes(graph, 1, node.ToArray());
        Bytes(graph, 2, Encoding.UTF8.GetBytes("standin"));
        foreach (var (name, dims) in inputs) Bytes(graph, 11, ValueInfo(name, dims));
        Bytes(graph, 12, ValueInfo(output, shape));

        var model = new MemoryStream();
        Varint(model, 1 << 3 | 0); Varint(model, 8);                 // ir_version
        var opset = new MemoryStream();
        Bytes(opset, 1, Array.Empty<byte>());
        Varint(opset, 2 << 3 | 0); Varint(opset, 13);
        Bytes(model, 8, opset.ToArray());
        Bytes(model, 7, graph.ToArray());
        if (character != null)
        {
            var entry = new MemoryStream();
            Bytes(entry, 1, Encoding.UTF8.GetBytes("character"));
            Bytes(entry, 2, Encoding.UTF8.GetBytes(character));
            Bytes(model, 14, entry.ToArray());
        }
        return model.ToArray();
    }

    private static byte[] ValueInfo(string name, long[] dims)
    {
        var shape = new MemoryStream();
        foreach (var d in dims)
        {
            var dim = new MemoryStream();
            Varint(dim, 1 << 3 | 0); Varint(dim, (ulong)d);
            Bytes(shape, 1, dim.ToArray());
        }
        var tensorType = new MemoryStream();
        Varint(tensorType, 1 << 3 | 0); Varint(tensorType, 1);      // elem_type FLOAT
        Bytes(tensorType, 2, shape.ToArray());
        var type = new MemoryStream();
        Bytes(type, 1, tensorType.ToArray());
        var info = new MemoryStream();
        Bytes(info, 1, Encoding.UTF8.GetBytes(name));
        Bytes(info, 2, type.ToArray());
        return info.ToArray();
    }

    private static void Varint(Stream s, ulong v)
    {
        while (v >= 0x80) { s.WriteByte((byte)(v | 0x80)); v >>= 7; }
        s.WriteByte((byte)v);
    }

    private static void Bytes(Stream s, int field, byte[] b)
    {
        Varint(s, (ulong)(field << 3 | 2));
        Varint(s, (ulong)b.Length);
        s.Write(b);
    }
}
