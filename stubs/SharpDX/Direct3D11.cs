/*
 * A stand-in for SharpDX.Direct3D and SharpDX.Direct3D11 on machines without Direct3D 11 (Linux
 * under Mono). Textures are B8G8R8A8 rows in CPU memory (see Pixels). Shader bytecode is ignored:
 * Draw does in C# what CalsaLor's one shader in GpuGraphics does, for a full-viewport triangle.
 */
using System;
using System.Runtime.InteropServices;
using SharpDX.Direct3D;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct3D
{
    public enum FeatureLevel { Level_11_0 = 0xb000 }

    public enum PrimitiveTopology { Undefined = 0, TriangleList = 4 }
}

namespace SharpDX.Direct3D11
{
    [Flags]
    public enum DeviceCreationFlags { None = 0, BgraSupport = 0x20, VideoSupport = 0x800 }

    public enum ResourceUsage { Default = 0, Staging = 3 }

    [Flags]
    public enum BindFlags { None = 0, ConstantBuffer = 4, ShaderResource = 8, RenderTarget = 32 }

    [Flags]
    public enum CpuAccessFlags { None = 0, Read = 0x20000 }

    [Flags]
    public enum ResourceOptionFlags { None = 0 }

    public enum MapMode { Read = 1 }

    [Flags]
    public enum MapFlags { None = 0 }

    public enum Filter { MinMagMipLinear = 0x15 }

    public enum TextureAddressMode { Clamp = 3 }

    public enum BlendOption { One = 2, SourceAlpha = 5, InverseSourceAlpha = 6 }

    public enum BlendOperation { Add = 1 }

    [Flags]
    public enum ColorWriteMaskFlags { All = 15 }

    /// <summary>Any adapter, flags and feature levels are accepted.</summary>
    public class Device : ComObject
    {
        public Device(SharpDX.DXGI.Adapter adapter, DeviceCreationFlags flags, params FeatureLevel[] featureLevels) { ImmediateContext = new DeviceContext(); }

        public DeviceContext ImmediateContext { get; }

        internal override ComObject Query(Type type) { return type == typeof(SharpDX.DXGI.Device) ? new SharpDX.DXGI.Device() : null; }
    }

    public abstract class Resource : ComObject
    {
        /// <summary>A texture over the swap chain's buffer, which it keeps alive until disposed.</summary>
        public static T FromSwapChain<T>(SharpDX.DXGI.SwapChain swapChain, int index) where T : Resource
        {
            // The index is ignored, so every index gives the same single buffer.
            var texture = new Texture2D(swapChain.Buffer.AddReference());
            T result = texture as T;
            if (result == null) { texture.Dispose(); throw new SharpDXException(new Result(unchecked((int)0x80004002))); }
            return result;
        }
    }

    public struct Texture2DDescription
    {
        public int Width, Height, MipLevels, ArraySize;
        public SharpDX.DXGI.Format Format;
        public SharpDX.DXGI.SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    /// <summary>
    /// Only B8G8R8A8_UNorm with one mip level. NativePointer is the Pixels header that the libmpv
    /// stand-in renders into.
    /// </summary>
    public class Texture2D : Resource
    {
        internal readonly Pixels Pixels;
        readonly Texture2DDescription description;

        public Texture2D(Device device, Texture2DDescription description)
        {
            // Only the format is checked. Mip count, usage, bind flags and CPU access are stored
            // but never validated, while Direct3D 11 rejects combinations it does not support.
            if (description.Format != SharpDX.DXGI.Format.B8G8R8A8_UNorm) throw new SharpDXException(new Result(unchecked((int)0x80070057)));
            Pixels = new Pixels(description.Width, description.Height);
            this.description = description;
            NativePointer = Pixels.Header;
        }

        public Texture2D(Device device, Texture2DDescription description, DataRectangle data) : this(device, description)
        {
            var row = new byte[Pixels.Width * 4];
            for (int y = 0; y < Pixels.Height; y++)
            {
                Marshal.Copy(IntPtr.Add(data.DataPointer, y * data.Pitch), row, 0, row.Length);
                Marshal.Copy(row, 0, IntPtr.Add(Pixels.Data, y * Pixels.Stride), row.Length);
            }
        }

        internal Texture2D(Pixels pixels)
        {
            Pixels = pixels;
            description = new Texture2DDescription { Width = pixels.Width, Height = pixels.Height, MipLevels = 1, ArraySize = 1,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget };
            NativePointer = pixels.Header;
        }

        public Texture2DDescription Description { get { return description; } }

        protected override void Dispose(bool disposing) { Pixels.Release(); }
    }

    public struct BufferDescription
    {
        public int SizeInBytes;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
    }

    /// <summary>Only used as the constant buffer; its bytes are read by Draw.</summary>
    public class Buffer : Resource
    {
        internal readonly byte[] Bytes;

        /// <summary>
        /// The size is not checked, while Direct3D 11 refuses a constant buffer whose size is not a
        /// multiple of 16 bytes. Usage and bind flags are ignored.
        /// </summary>
        public Buffer(Device device, BufferDescription description) { Bytes = new byte[description.SizeInBytes]; }
    }

    public class ShaderResourceView : ComObject
    {
        internal readonly Pixels Pixels;

        /// <summary>
        /// The texture's bind flags are not checked, while Direct3D 11 needs ShaderResource set to
        /// create this view.
        /// </summary>
        public ShaderResourceView(Device device, Resource resource) { Pixels = TextureOf(resource).Pixels.AddReference(); }

        internal static Texture2D TextureOf(Resource resource)
        {
            var texture = resource as Texture2D;
            if (texture == null) throw new SharpDXException(new Result(unchecked((int)0x80070057)));
            return texture;
        }

        protected override void Dispose(bool disposing) { Pixels.Release(); }
    }

    public class RenderTargetView : ComObject
    {
        internal readonly Pixels Pixels;

        /// <summary>
        /// The texture's bind flags are not checked, while Direct3D 11 needs RenderTarget set to
        /// create this view.
        /// </summary>
        public RenderTargetView(Device device, Resource resource) { Pixels = ShaderResourceView.TextureOf(resource).Pixels.AddReference(); }

        protected override void Dispose(bool disposing) { Pixels.Release(); }
    }

    public class VertexShader : ComObject
    {
        public VertexShader(Device device, byte[] shaderBytecode) { }
    }

    public class PixelShader : ComObject
    {
        public PixelShader(Device device, byte[] shaderBytecode) { }
    }

    public struct SamplerStateDescription
    {
        public Filter Filter;
        public TextureAddressMode AddressU, AddressV, AddressW;
        public float MaximumLod;
    }

    /// <summary>Draw always samples bilinearly with clamped addresses, the only sampler used.</summary>
    public class SamplerState : ComObject
    {
        public SamplerState(Device device, SamplerStateDescription description) { }
    }

    public struct RenderTargetBlendDescription
    {
        public bool IsBlendEnabled;
        public BlendOption SourceBlend, DestinationBlend;
        public BlendOperation BlendOperation;
        public BlendOption SourceAlphaBlend, DestinationAlphaBlend;
        public BlendOperation AlphaBlendOperation;
        public ColorWriteMaskFlags RenderTargetWriteMask;
    }

    public class BlendStateDescription
    {
        public readonly RenderTargetBlendDescription[] RenderTarget = new RenderTargetBlendDescription[8];
    }

    /// <summary>Only render target 0 counts; every operation adds and every channel is written.</summary>
    public class BlendState : ComObject
    {
        internal readonly RenderTargetBlendDescription Target;

        public BlendState(Device device, BlendStateDescription description) { Target = description.RenderTarget[0]; }
    }

    /// <summary>
    /// Pipeline state and the CPU rasterizer. Draw(3, 0) fills the viewport, clipped to the render
    /// target, with GpuGraphics' pixel shader: constant buffer slot 0 holds crop (left, top, width,
    /// height in texture coordinates) and opts (quarter turns, logo flag, opacity); the picture in
    /// slot 0 is sampled bilinearly with clamped edges at crop.xy + p * crop.zw, p being the pixel
    /// centre's place in the viewport turned by opts.x quarter turns; alpha is 1, or the logo's
    /// alpha times opts.z when opts.y > 0.5. A bound blend state mixes that into the target.
    /// </summary>
    public class DeviceContext : ComObject
    {
        RenderTargetView target;
        BlendState blend;
        VertexShader vertexShader;
        PixelShader pixelShader;
        Buffer constants;
        ShaderResourceView image;
        float viewportX, viewportY, viewportWidth, viewportHeight;

        internal DeviceContext()
        {
            InputAssembler = new InputAssemblerStage();
            VertexShader = new VertexShaderStage(this);
            PixelShader = new PixelShaderStage(this);
            Rasterizer = new RasterizerStage(this);
            OutputMerger = new OutputMergerStage(this);
        }

        public InputAssemblerStage InputAssembler { get; }
        public VertexShaderStage VertexShader { get; }
        public PixelShaderStage PixelShader { get; }
        public RasterizerStage Rasterizer { get; }
        public OutputMergerStage OutputMerger { get; }

        public sealed class InputAssemblerStage
        {
            public PrimitiveTopology PrimitiveTopology { get; set; }
        }

        public sealed class VertexShaderStage
        {
            readonly DeviceContext context;
            internal VertexShaderStage(DeviceContext context) { this.context = context; }
            public void Set(VertexShader shader) { context.vertexShader = shader; }
        }

        public sealed class PixelShaderStage
        {
            readonly DeviceContext context;
            internal PixelShaderStage(DeviceContext context) { this.context = context; }
            public void Set(PixelShader shader) { context.pixelShader = shader; }
            /// <summary>
            /// Only slot 0 is kept and any other slot is silently dropped, while Direct3D 11 binds
            /// each slot.
            /// </summary>
            public void SetConstantBuffer(int slot, Buffer buffer) { if (slot == 0) context.constants = buffer; }
            public void SetSampler(int slot, SamplerState sampler) { }
            public void SetShaderResource(int slot, ShaderResourceView view) { if (slot == 0) context.image = view; }
        }

        public sealed class RasterizerStage
        {
            readonly DeviceContext context;
            internal RasterizerStage(DeviceContext context) { this.context = context; }
            public void SetViewport(float x, float y, float width, float height, float minDepth = 0, float maxDepth = 1)
            {
                context.viewportX = x; context.viewportY = y; context.viewportWidth = width; context.viewportHeight = height;
            }
        }

        public sealed class OutputMergerStage
        {
            readonly DeviceContext context;
            internal OutputMergerStage(DeviceContext context) { this.context = context; }
            public void SetRenderTargets(RenderTargetView view) { context.target = view; }
            public void SetBlendState(BlendState state) { context.blend = state; }
        }

        public void ClearState()
        {
            target = null; blend = null; vertexShader = null; pixelShader = null; constants = null; image = null;
            viewportX = viewportY = viewportWidth = viewportHeight = 0;
            InputAssembler.PrimitiveTopology = PrimitiveTopology.Undefined;
        }

        public unsafe void ClearRenderTargetView(RenderTargetView view, RawColor4 color)
        {
            Pixels pixels = view.Pixels;
            uint value = (uint)Unorm(color.B) | (uint)Unorm(color.G) << 8 | (uint)Unorm(color.R) << 16 | (uint)Unorm(color.A) << 24;
            for (int y = 0; y < pixels.Height; y++)
            {
                uint* row = (uint*)((byte*)pixels.Data + (long)y * pixels.Stride);
                for (int x = 0; x < pixels.Width; x++) row[x] = value;
            }
        }

        /// <summary>
        /// Only buffers are accepted and anything else throws, while Direct3D 11 also updates
        /// textures this way.
        /// </summary>
        public void UpdateSubresource<T>(ref T data, Resource resource) where T : struct
        {
            var buffer = resource as Buffer;
            if (buffer == null) throw new SharpDXException(new Result(unchecked((int)0x80070057)));
            int size = Marshal.SizeOf(typeof(T));
            IntPtr memory = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(data, memory, false);
                Marshal.Copy(memory, buffer.Bytes, 0, Math.Min(size, buffer.Bytes.Length));
            }
            finally { Marshal.FreeHGlobal(memory); }
        }

        /// <summary>
        /// Any call with three or more vertices fills the viewport once. The start vertex, the
        /// topology and the bound shaders' code are ignored, while Direct3D 11 runs the vertex
        /// shader for each vertex.
        /// </summary>
        public unsafe void Draw(int vertexCount, int startVertexLocation)
        {
            if (vertexCount < 3 || target == null || vertexShader == null || pixelShader == null) return;
            Pixels output = target.Pixels, input = image == null ? null : image.Pixels;
            var values = new float[8];
            if (constants != null) for (int i = 0; i < 8 && i * 4 + 4 <= constants.Bytes.Length; i++) values[i] = BitConverter.ToSingle(constants.Bytes, i * 4);
            // Pixels whose centres lie in the viewport, top and left edges included.
            int left = Math.Max(0, (int)Math.Ceiling(viewportX - .5f)), right = Math.Min(output.Width, (int)Math.Ceiling(viewportX + viewportWidth - .5f));
            int top = Math.Max(0, (int)Math.Ceiling(viewportY - .5f)), bottom = Math.Min(output.Height, (int)Math.Ceiling(viewportY + viewportHeight - .5f));
            if (left >= right || top >= bottom) return;
            // With p = (px, py) in the viewport, the turns give texture (u, v) = (px, py), (py, 1-px),
            // (1-px, 1-py) or (1-py, px), so u and v each follow one screen axis.
            int turns = values[4] > 2.5f ? 3 : values[4] > 1.5f ? 2 : values[4] > .5f ? 1 : 0;
            bool swap = turns % 2 == 1, flipU = turns >= 2, flipV = turns == 1 || turns == 2, logo = values[5] > .5f;
            int inputWidth = input == null ? 1 : input.Width, inputHeight = input == null ? 1 : input.Height;
            int columns = right - left, rows = bottom - top;
            int[] columnLow = new int[columns], columnHigh = new int[columns], columnWeight = new int[columns];
            int[] rowLow = new int[rows], rowHigh = new int[rows], rowWeight = new int[rows];
            if (!swap)
            {
                Taps(left, viewportX, viewportWidth, flipU, values[0], values[2], inputWidth, columnLow, columnHigh, columnWeight);
                Taps(top, viewportY, viewportHeight, flipV, values[1], values[3], inputHeight, rowLow, rowHigh, rowWeight);
            }
            else
            {
                Taps(left, viewportX, viewportWidth, flipV, values[1], values[3], inputHeight, columnLow, columnHigh, columnWeight);
                Taps(top, viewportY, viewportHeight, flipU, values[0], values[2], inputWidth, rowLow, rowHigh, rowWeight);
            }
            bool blending = blend != null && blend.Target.IsBlendEnabled;
            byte* source = input == null ? null : (byte*)input.Data;
            for (int j = 0; j < rows; j++)
            {
                byte* destination = (byte*)output.Data + (long)(top + j) * output.Stride + left * 4;
                for (int i = 0; i < columns; i++, destination += 4)
                {
                    int b = 0, g = 0, r = 0, a = 0;
                    if (source != null)
                    {
                        int u0, u1, uw, v0, v1, vw;
                        if (!swap) { u0 = columnLow[i]; u1 = columnHigh[i]; uw = columnWeight[i]; v0 = rowLow[j]; v1 = rowHigh[j]; vw = rowWeight[j]; }
                        else { u0 = rowLow[j]; u1 = rowHigh[j]; uw = rowWeight[j]; v0 = columnLow[i]; v1 = columnHigh[i]; vw = columnWeight[i]; }
                        byte* upper = source + (long)v0 * input.Stride, lower = source + (long)v1 * input.Stride;
                        byte* p00 = upper + u0 * 4, p10 = upper + u1 * 4, p01 = lower + u0 * 4, p11 = lower + u1 * 4;
                        b = Mix(p00[0], p10[0], p01[0], p11[0], uw, vw);
                        g = Mix(p00[1], p10[1], p01[1], p11[1], uw, vw);
                        r = Mix(p00[2], p10[2], p01[2], p11[2], uw, vw);
                        a = Mix(p00[3], p10[3], p01[3], p11[3], uw, vw);
                    }
                    float alpha = logo ? a / 255f * values[6] : 1;
                    if (!blending) { destination[0] = (byte)b; destination[1] = (byte)g; destination[2] = (byte)r; destination[3] = Unorm(alpha); continue; }
                    RenderTargetBlendDescription mode = blend.Target;
                    float colour = Factor(mode.SourceBlend, alpha), rest = Factor(mode.DestinationBlend, alpha);
                    destination[0] = Unorm(b / 255f * colour + destination[0] / 255f * rest);
                    destination[1] = Unorm(g / 255f * colour + destination[1] / 255f * rest);
                    destination[2] = Unorm(r / 255f * colour + destination[2] / 255f * rest);
                    destination[3] = Unorm(alpha * Factor(mode.SourceAlphaBlend, alpha) + destination[3] / 255f * Factor(mode.DestinationAlphaBlend, alpha));
                }
            }
        }

        /// <summary>
        /// Bilinear taps along one texture axis of the given size for screen pixels first,
        /// first+1, ...: p is the pixel centre's place in [start, start+length), mirrored when flip,
        /// and the texture coordinate offset + p * scale. Weights are in 256ths of the high tap.
        /// </summary>
        static void Taps(int first, float start, float length, bool flip, float offset, float scale, int size, int[] low, int[] high, int[] weight)
        {
            for (int i = 0; i < low.Length; i++)
            {
                float p = (first + i + .5f - start) / length;
                if (flip) p = 1 - p;
                float t = (offset + p * scale) * size - .5f;
                int index = (int)Math.Floor(t);
                weight[i] = (int)((t - index) * 256 + .5f);
                low[i] = Math.Max(0, Math.Min(size - 1, index));
                high[i] = Math.Max(0, Math.Min(size - 1, index + 1));
            }
        }

        static int Mix(int p00, int p10, int p01, int p11, int uw, int vw)
        {
            int upper = p00 * (256 - uw) + p10 * uw, lower = p01 * (256 - uw) + p11 * uw;
            return (upper * (256 - vw) + lower * vw + 32768) >> 16;
        }

        static float Factor(BlendOption option, float alpha)
        {
            return option == BlendOption.SourceAlpha ? alpha : option == BlendOption.InverseSourceAlpha ? 1 - alpha : 1;
        }

        static byte Unorm(float value) { return (byte)(value <= 0 ? 0 : value >= 1 ? 255 : (int)(value * 255 + .5f)); }

        /// <summary>Both must be textures; the overlapping rows are copied.</summary>
        public void CopyResource(Resource source, Resource destination)
        {
            Pixels from = ShaderResourceView.TextureOf(source).Pixels, to = ShaderResourceView.TextureOf(destination).Pixels;
            var row = new byte[Math.Min(from.Width, to.Width) * 4];
            for (int y = 0; y < Math.Min(from.Height, to.Height); y++)
            {
                Marshal.Copy(IntPtr.Add(from.Data, y * from.Stride), row, 0, row.Length);
                Marshal.Copy(row, 0, IntPtr.Add(to.Data, y * to.Stride), row.Length);
            }
        }

        /// <summary>
        /// Any texture can be mapped, whatever its usage or CPU access flags, and mode and flags
        /// are ignored. Direct3D 11 allows a read map only on a staging resource with CPU read
        /// access. The returned pointer is the live pixel memory, not a copy.
        /// </summary>
        public DataBox MapSubresource(Resource resource, int subresource, MapMode mode, MapFlags flags)
        {
            Pixels pixels = ShaderResourceView.TextureOf(resource).Pixels;
            return new DataBox(pixels.Data, pixels.Stride, pixels.Stride * pixels.Height);
        }

        public void UnmapSubresource(Resource resource, int subresource) { }
    }
}
