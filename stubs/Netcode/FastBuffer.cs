// Stand-in for Unity.Netcode's FastBufferWriter and FastBufferReader: little-endian values in a
// byte buffer of fixed size, for the value types the callers write.
using System;
using System.IO;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public struct FastBufferWriter : IDisposable
    {
        // The state lives in the stream, so a copy of the struct (a `using` variable is read-only)
        // still writes to the same buffer, as the real writer does through its handle.
        readonly BinaryWriter writer;
        readonly int capacity;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            capacity = Math.Max(size, maxSize);
            writer = new BinaryWriter(new MemoryStream(capacity));
        }

        internal byte[] ToArray()
        {
            return ((MemoryStream)writer.BaseStream).ToArray();
        }

        void Reserve(int bytes)
        {
            if (writer.BaseStream.Position + bytes > capacity)
            {
                throw new OverflowException("Writing past the end of the buffer");
            }
        }

        public void WriteValueSafe(ulong value)
        {
            Reserve(8);
            writer.Write(value);
        }

        public void WriteValueSafe(int value)
        {
            Reserve(4);
            writer.Write(value);
        }

        public void WriteValueSafe(float value)
        {
            Reserve(4);
            writer.Write(value);
        }

        public void WriteValueSafe(Vector3 value)
        {
            Reserve(12);
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void WriteValueSafe(Quaternion value)
        {
            Reserve(16);
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
            writer.Write(value.w);
        }

        // The buffer is managed memory, so there is nothing to free.
        public void Dispose()
        {
        }
    }

    public struct FastBufferReader
    {
        readonly BinaryReader reader;

        internal FastBufferReader(byte[] bytes)
        {
            reader = new BinaryReader(new MemoryStream(bytes, false));
        }

        void Need(int bytes)
        {
            if (reader.BaseStream.Length - reader.BaseStream.Position < bytes)
            {
                throw new OverflowException("Reading past the end of the buffer");
            }
        }

        public void ReadValueSafe(out ulong value)
        {
            Need(8);
            value = reader.ReadUInt64();
        }

        public void ReadValueSafe(out int value)
        {
            Need(4);
            value = reader.ReadInt32();
        }

        public void ReadValueSafe(out float value)
        {
            Need(4);
            value = reader.ReadSingle();
        }

        public void ReadValueSafe(out Vector3 value)
        {
            Need(12);
            value = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        public void ReadValueSafe(out Quaternion value)
        {
            Need(16);
            value = new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
