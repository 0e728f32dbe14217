// Stand-in for UnityEngine.ComputeBuffer / GraphicsBuffer (UnityEngine): keeps the bytes SetData gave so GetData reads them back; no GPU.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

    internal static class GpuMemory
    {
        static int SizeOf(Type t) => (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf)).MakeGenericMethod(t).Invoke(null, null);
        internal static void Copy(Array data, int managedStart, byte[] mem, int bufferStart, int count, bool toBuffer = true)
        {
            if (mem == null) throw new ObjectDisposedException("buffer", "The buffer has been released.");
            int es = SizeOf(data.GetType().GetElementType()), n = count * es;
            if (managedStart < 0 || managedStart + count > data.Length || (bufferStart + count) * es > mem.Length) throw new ArgumentException("SetData/GetData: accessing data out of bounds.");
            var arr = MemoryMarshal.CreateSpan(ref MemoryMarshal.GetArrayDataReference(data), data.Length * es).Slice(managedStart * es, n);
            if (toBuffer) arr.CopyTo(mem.AsSpan(bufferStart * es)); else mem.AsSpan(bufferStart * es, n).CopyTo(arr);
        }
        internal static void Copy(Array data, byte[] mem, bool toBuffer = true) => Copy(data, 0, mem, 0, Math.Min(data.Length, mem == null ? 0 : mem.Length / SizeOf(data.GetType().GetElementType())), toBuffer);
        internal static void Copy<T>(List<T> data, byte[] mem) where T : struct => MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data)).CopyTo(mem);
    }

    // What both buffer kinds keep: their bytes, read back by GetData, until Release.
    public abstract class GpuBuffer
    {
        internal byte[] mem;
        protected GpuBuffer(int count, int stride) { mem = new byte[count * stride]; }
        public void GetData(Array data) => GpuMemory.Copy(data, mem, false);
        public void Release() => mem = null;
    }

    public class ComputeBuffer : GpuBuffer
    {
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default) : base(count, stride) { }
        public void SetData<T>(List<T> data) where T : struct => GpuMemory.Copy(data, mem);
    }

    public class GraphicsBuffer : GpuBuffer
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        /// <summary>
        /// The target flags are ignored in this stub, so every buffer behaves the same, unlike
        /// Unity, which uses the target to decide how a GraphicsBuffer may be bound.
        /// </summary>
        public GraphicsBuffer(Target target, int count, int stride) : base(count, stride) { }
        public void SetData(Array data) => GpuMemory.Copy(data, mem);
        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) => GpuMemory.Copy(data, managedBufferStartIndex, mem, graphicsBufferStartIndex, count);
    }
}
