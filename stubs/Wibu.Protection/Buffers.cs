/*
 * Stand-in for the protection runtime's table buffers (namespace com.wibu.cps.rt, compiled into
 * Review Studio), handed on to Google.FlatBuffers: BufferSource is its ByteBuffer, BufferWriter
 * its builder, TableStorage a table, TableRef<T> a table offset, ModuleImage its verifier.
 */
using Google.FlatBuffers;

namespace com.wibu.cps.rt
{
    internal sealed class BufferSource : ByteBuffer
    {
        public BufferSource(byte[] buffer) : base(buffer) { }

        public int GetPosition() => Position;
        public int ReadInt32(int offset) => GetInt(offset);
        public uint ReadUInt32(int offset) => GetUint(offset);
        public void WriteUInt32(int offset, uint value) => PutUint(offset, value);
    }

    internal sealed class BufferWriter : FlatBufferBuilder
    {
        public BufferWriter(int initialSize) : base(initialSize) { }

        public void AddUInt32(int slot, uint value, uint defaultValue) => AddUint(slot, value, defaultValue);
    }

    internal struct TableStorage
    {
        private readonly Table table;

        public TableStorage(int position, BufferSource source)
        {
            table = new Table(position, source);
        }

        public BufferSource GetSource() => (BufferSource)table.bb;
        public int GetPosition() => table.bb_pos;
        public int GetFieldOffset(int slot) => table.__offset(slot);
    }

    internal struct TableRef<T>
    {
        public readonly int Value;

        public TableRef(int value)
        {
            Value = value;
        }
    }

    internal sealed class ModuleImage : Verifier
    {
        public ModuleImage(BufferSource source) : base(source, new Options()) { }
    }

    internal static class BufferVersion
    {
        /// <summary>Fails to compile against another FlatBuffers version.</summary>
        public static void Check() => FlatBufferConstants.FLATBUFFERS_25_2_10();
    }
}
