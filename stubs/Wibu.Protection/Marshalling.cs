/*
 * Stand-in for the protection runtime's marshalling helpers (namespace com.wibu.cps.rt, compiled
 * into Review Studio): the rest of StructMarshaller (a temporary native buffer, struct fields
 * written and read at their layout offsets), LayoutNode (size, alignment and field offsets of a
 * type) and MarshalBuffer<T> (a value as the bytes of its layout).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace com.wibu.cps.rt
{
    internal partial struct StructMarshaller
    {
        internal R WithTempBuffer<T, R>(Func<nint, int, R> body)
        {
            int size = (int)GetAlignedSize(typeof(T));
            nint ptr = Marshal.AllocHGlobal(size);
            try
            {
                return body(ptr, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        private void WriteStruct(object value, nint ptr, LayoutNode layout)
        {
            int index = 0;
            foreach (FieldInfo field in value.GetType().GetRuntimeFields().Where(candidate => !candidate.IsStatic))
            {
                (uint offset, LayoutNode node) = layout.Fields[index++];
                WriteBoxed(field.GetValue(value), ptr + (nint)offset, node);
            }
        }

        private void ReadStruct(ref object value, nint ptr, LayoutNode layout)
        {
            int index = 0;
            foreach (FieldInfo field in value.GetType().GetRuntimeFields().Where(candidate => !candidate.IsStatic))
            {
                (uint offset, LayoutNode node) = layout.Fields[index++];
                object fieldValue = Activator.CreateInstance(field.FieldType);
                ReadBoxed(ref fieldValue, ptr + (nint)offset, node);
                field.SetValue(value, fieldValue);
            }
        }
    }

    internal sealed class LayoutNode
    {
        private uint size;
        private byte alignment;

        internal readonly List<(uint Offset, LayoutNode Node)> Fields = new List<(uint, LayoutNode)>();

        internal LayoutNode(uint size, byte alignment)
        {
            this.size = size;
            this.alignment = alignment;
        }

        internal static LayoutNode CreateRoot() => new LayoutNode(0u, 1);

        /// <summary>The size rounded up to the alignment.</summary>
        internal uint AlignedOffset() => (size + alignment - 1u) / alignment * alignment;

        /// <summary>A pack of 0 leaves the alignment as it is.</summary>
        internal void RestrictAlignment(byte pack)
        {
            if (pack != 0 && pack < alignment)
                alignment = pack;
        }

        internal void Append(LayoutNode field)
        {
            uint offset = (size + field.alignment - 1u) / field.alignment * field.alignment;
            Fields.Add((offset, field));
            size = offset + field.AlignedOffset();
            alignment = Math.Max(alignment, field.alignment);
        }

        internal void SetMinimumOffset(uint minimum) => size = Math.Max(size, minimum);
    }

    internal sealed class MarshalBuffer<T>
    {
        private readonly byte[] bytes;

        public MarshalBuffer() : this(default(T)) { }

        public MarshalBuffer(T value) => bytes = StructMarshaller.DefaultInstance.ToBytes(value).ToArray();

        public MarshalBuffer(byte[] bytes) => this.bytes = bytes;

        public byte[] ToBytes() => bytes;

        public int GetSize() => bytes.Length;

        public T GetValue()
        {
            StructMarshaller marshaller = StructMarshaller.DefaultInstance;
            return marshaller.WithTempBuffer<T, T>((ptr, size) =>
            {
                Marshal.Copy(bytes, 0, ptr, Math.Min(size, bytes.Length));
                object boxed = default(T);
                marshaller.ReadBoxed(ref boxed, ptr, marshaller.GetLayout(typeof(T)));
                return (T)boxed;
            });
        }
    }
}
