/*
 * Maps shader parameter and specialization constant layouts to port types and default values, and
 * packs port values back into a byte buffer. PortType picks each member's port type, using
 * ScalarType for non-float scalars. Pack walks the members, slices each one's bytes by Offset and
 * Size, and writes raw bytes, a Matrix, or a scalar or vector into that slice. Bytes that no
 * member writes stay zero.
 */
using Galvolia.Graphics;
using Galvolia.Graphics.Shaders;
using Galvolia.Language;

namespace Galvolia.NodeGraph.Nodes.Shaders;

// Scalar shader parameters and specialization constants are exposed as directly editable values
// of their natural language type: bool for Bool, int/uint, float, long/ulong, double for
// Float64, and Vector2/3/4 and Matrix for matching float vectors and square matrices. Other
// shapes remain packed bytes.
internal static class ShaderParameterPacking
{
    public static Type PortType(ShaderValueLayout member)
    {
        // Arrays and structs are not split into fields; they stay raw bytes of the member's size.
        if (member.ArrayLength != 0 || member.Members.Length > 0)
            return typeof(byte[]);
        bool isFloat = member.ScalarKind == ShaderScalarKind.Float && member.BitWidth == 32;
        if (member.Columns != 1)
        {
            // Only square 3x3 or 4x4 matrices of 32-bit floats become Matrix; a 2x2, a 4x3 or a
            // double matrix stays as bytes.
            return isFloat && member.Columns == member.Rows && member.Columns is 3 or 4
                ? typeof(Matrix) : typeof(byte[]);
        }

        if (isFloat)
        {
            return member.Rows switch
            {
                1 => typeof(float),
                2 => typeof(System.Numerics.Vector2),
                3 => typeof(System.Numerics.Vector3),
                4 => typeof(System.Numerics.Vector4),
                _ => typeof(byte[])
            };
        }

        // Non-float vectors stay as bytes, and so do scalars that ScalarType has no type for, such
        // as a 16-bit float. A 64-bit float scalar reaches this line and becomes double.
        return member.Rows == 1 ? ScalarType(member.ScalarKind, member.BitWidth) ?? typeof(byte[]) : typeof(byte[]);
    }

    public static Type? ScalarType(ShaderScalarKind kind, int bitWidth)
    {
        // Bool maps to bool at any bit width; integer and float kinds map only at 32 or 64 bits,
        // and anything else returns null.
        return (kind, bitWidth) switch
        {
            (ShaderScalarKind.Bool, _) => typeof(bool),
            (ShaderScalarKind.SignedInt, 32) => typeof(int),
            (ShaderScalarKind.UnsignedInt, 32) => typeof(uint),
            (ShaderScalarKind.SignedInt, 64) => typeof(long),
            (ShaderScalarKind.UnsignedInt, 64) => typeof(ulong),
            (ShaderScalarKind.Float, 32) => typeof(float),
            (ShaderScalarKind.Float, 64) => typeof(double),
            _ => null
        };
    }

    /// <summary>
    /// Only matrix ports default to a value (the identity); a null default makes Pack leave that
    /// member's bytes zero.
    /// </summary>
    public static object? DefaultValue(ShaderValueLayout member)
        => PortType(member) == typeof(Matrix) ? Matrix.Identity : null;

    public static byte[] Pack(IEnumerable<ShaderValueLayout> members, int size, Func<ShaderValueLayout, object?> value)
    {
        byte[] bytes = new byte[size];
        foreach (var member in members)
        {
            // AsSpan throws if Offset plus Size runs past the buffer, so size must cover every
            // member.
            Span<byte> field = bytes.AsSpan(member.Offset, member.Size);
            if (value(member) is { } v)
            {
                if (v is byte[] raw)
                {
                    if (raw.Length != member.Size)
                        throw new ArgumentException(string.Format(NodeGraphStrings.ShaderError_DataSize, member.Name, member.Size, raw.Length));
                    raw.CopyTo(field);
                }
                else if (v is Matrix matrix)
                {
                    WriteMatrix(field, member, matrix);
                }
                else if (WriteValue(field, v) == 0)
                {
                    throw new ArgumentException(string.Format(NodeGraphStrings.ShaderError_ValueType, member.Name));
                }
            }
        }

        return bytes;
    }

    public static int WriteValue(Span<byte> destination, object value)
    {
        return value switch
        {
            bool b => Write(destination, b ? 1 : 0),
            int i => Write(destination, i),
            uint u => Write(destination, u),
            long l => Write(destination, l),
            ulong ul => Write(destination, ul),
            float f => Write(destination, f),
            double d => Write(destination, d),
            System.Numerics.Vector2 v => Write(destination, v),
            System.Numerics.Vector3 v => Write(destination, v),
            System.Numerics.Vector4 v => Write(destination, v),
            _ => 0
        };
    }

    private static int Write<T>(Span<byte> destination, T value) where T : unmanaged
    {
        System.Runtime.InteropServices.MemoryMarshal.Write(destination, in value);
        // Returns the bytes written, e.g. 12 for Vector3, or 4 for a bool, which WriteValue stores
        // as the int 1 or 0.
        return System.Runtime.CompilerServices.Unsafe.SizeOf<T>();
    }

    // Each column (or row) starts on MatrixStride.
    private static void WriteMatrix(Span<byte> destination, ShaderValueLayout member, Matrix matrix)
    {
        // The first index of m is c. In the 4-column case, M13 and M23 go to index 3 of c=0 and
        // c=1, c=2 holds (0, 0, 1, 0), and c=3 holds M31, M32, 0, M33.
        float[,] m = member.Columns == 3
            ? new float[,]
            {
                { matrix.M11, matrix.M12, matrix.M13 },
                { matrix.M21, matrix.M22, matrix.M23 },
                { matrix.M31, matrix.M32, matrix.M33 },
            }
            : new float[,]
            {
                { matrix.M11, matrix.M12, 0, matrix.M13 },
                { matrix.M21, matrix.M22, 0, matrix.M23 },
                { 0, 0, 1, 0 },
                { matrix.M31, matrix.M32, 0, matrix.M33 },
            };
        for (int c = 0; c < member.Columns; c++)
        {
            for (int r = 0; r < member.Rows; r++)
            {
                // Row-major swaps the two roles, so the stride steps between rows. With
                // MatrixStride 16, element c=1, r=2 lands at 1*16+2*4=24 column-major, or at
                // 2*16+1*4=36 row-major.
                int column = member.RowMajor ? r : c;
                int row = member.RowMajor ? c : r;
                System.Runtime.InteropServices.MemoryMarshal.Write(
                    destination[(column * member.MatrixStride + (row * 4))..], in m[c, r]);
            }
        }
    }

    public static object? DefaultValue(ShaderSpecializationLayout constant)
    {
        // DefaultBits is reinterpreted per kind. Narrower types keep its low bits, so 32-bit
        // signed bits 0xFFFFFFFF give -1. Bool is true for any non-zero bits. Pairs outside
        // ScalarType's set yield null.
        return (constant.ScalarKind, constant.BitWidth) switch
        {
            (ShaderScalarKind.Bool, _) => constant.DefaultBits != 0,
            (ShaderScalarKind.SignedInt, 32) => (int)constant.DefaultBits,
            (ShaderScalarKind.UnsignedInt, 32) => (uint)constant.DefaultBits,
            (ShaderScalarKind.SignedInt, 64) => (long)constant.DefaultBits,
            (ShaderScalarKind.UnsignedInt, 64) => constant.DefaultBits,
            (ShaderScalarKind.Float, 32) => BitConverter.UInt32BitsToSingle((uint)constant.DefaultBits),
            (ShaderScalarKind.Float, 64) => BitConverter.UInt64BitsToDouble(constant.DefaultBits),
            _ => null
        };
    }
}
