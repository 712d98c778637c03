/*
 * A stand-in for SharpDX's core types on machines without Direct3D 11 (Linux under Mono). Only the
 * members CalsaLor uses are here. Pixels is the CPU memory behind every texture and swap chain
 * buffer; its header is what Texture2D.NativePointer hands to the libmpv stand-in.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SharpDX
{
    /// <summary>Base of every stand-in object. NativePointer is IntPtr.Zero unless a type says otherwise.</summary>
    public abstract class ComObject : IDisposable
    {
        public IntPtr NativePointer { get; protected set; }

        /// <summary>Throws E_NOINTERFACE (0x80004002) when the object offers no T.</summary>
        public T QueryInterface<T>() where T : ComObject
        {
            T result = Query(typeof(T)) as T;
            if (result == null) throw new SharpDXException(new Result(unchecked((int)0x80004002)));
            return result;
        }

        internal virtual ComObject Query(Type type) { return null; }

        bool disposed;

        /// <summary>Runs Dispose(true) once; later calls do nothing.</summary>
        public void Dispose() { if (disposed) return; disposed = true; Dispose(true); }

        protected virtual void Dispose(bool disposing) { }
    }

    public struct Result
    {
        public Result(int code) { Code = code; }
        public int Code { get; }
    }

    public class SharpDXException : Exception
    {
        public SharpDXException(Result result) : base("HRESULT 0x" + result.Code.ToString("X8")) { ResultCode = result; }
        public Result ResultCode { get; }
    }

    public struct DataBox
    {
        public DataBox(IntPtr dataPointer, int rowPitch, int slicePitch) { DataPointer = dataPointer; RowPitch = rowPitch; SlicePitch = slicePitch; }
        public IntPtr DataPointer;
        public int RowPitch;
        public int SlicePitch;
    }

    public struct DataRectangle
    {
        public DataRectangle(IntPtr dataPointer, int pitch) { DataPointer = dataPointer; Pitch = pitch; }
        public IntPtr DataPointer;
        public int Pitch;
    }

    /// <summary>
    /// Zeroed B8G8R8A8 rows in unmanaged memory, shared by a texture, its views and a swap chain,
    /// and freed when the last of them lets go. Header points to 24 bytes that the libmpv
    /// stand-in reads: uint magic "SDXT" (0x54584453), int width, int height, int stride, then the
    /// pointer to the first row. Rows and stride are 64-byte aligned, as libmpv's software renderer
    /// prefers.
    /// </summary>
    internal sealed class Pixels
    {
        public const uint Magic = 0x54584453;
        public readonly int Width, Height, Stride;
        public readonly IntPtr Header, Data;
        int references = 1;

        public Pixels(int width, int height)
        {
            if (width < 1 || height < 1) throw new ArgumentOutOfRangeException();
            Width = width;
            Height = height;
            Stride = (width * 4 + 63) & ~63;
            long size = 32 + 63 + (long)Stride * height;
            Header = Marshal.AllocHGlobal(new IntPtr(size));
            Data = new IntPtr((Header.ToInt64() + 32 + 63) & ~63L);
            unsafe
            {
                byte* bytes = (byte*)Header;
                for (long i = 0; i < size; i++) bytes[i] = 0;
            }
            Marshal.WriteInt32(Header, 0, unchecked((int)Magic));
            Marshal.WriteInt32(Header, 4, width);
            Marshal.WriteInt32(Header, 8, height);
            Marshal.WriteInt32(Header, 12, Stride);
            Marshal.WriteIntPtr(Header, 16, Data);
        }

        public Pixels AddReference() { Interlocked.Increment(ref references); return this; }

        public void Release() { if (Interlocked.Decrement(ref references) == 0) Marshal.FreeHGlobal(Header); }
    }
}

namespace SharpDX.Mathematics.Interop
{
    public struct RawColor4
    {
        public RawColor4(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        public float R, G, B, A;
    }
}
