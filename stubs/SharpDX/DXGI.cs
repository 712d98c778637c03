/*
 * A stand-in for SharpDX.DXGI on machines without Direct3D 11 (Linux under Mono). The factory
 * offers one adapter, the NVIDIA card as far as the program can tell, and a swap chain is one CPU
 * buffer that Present paints into the Windows Forms control whose handle is the OutputHandle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace SharpDX.DXGI
{
    public enum Format { Unknown = 0, B8G8R8A8_UNorm = 87 }

    [Flags]
    public enum AdapterFlags { None = 0, Remote = 1, Software = 2 }

    public struct AdapterDescription1
    {
        public string Description;
        public AdapterFlags Flags;
    }

    public class Adapter : ComObject
    {
        /// <summary>Adapter names are matched by the program's GPU choice; this one stands for the NVIDIA card, so
        /// "NVIDIA" and "Automatisch" find it, "Intel" and "AMD" do not.</summary>
        internal const string Name = "NVIDIA (Stand-in, CPU)";

        public T GetParent<T>() where T : ComObject
        {
            T parent = new Factory1() as T;
            if (parent == null) throw new SharpDXException(new Result(unchecked((int)0x80004002)));
            return parent;
        }
    }

    public class Adapter1 : Adapter
    {
        public AdapterDescription1 Description1 { get { return new AdapterDescription1 { Description = Name, Flags = AdapterFlags.None }; } }
    }

    [Flags]
    public enum WindowAssociationFlags { None = 0, IgnoreAll = 1, IgnoreAltEnter = 2, IgnorePrintScreen = 4 }

    public class Factory : ComObject
    {
        /// <summary>There is no full-screen switching to turn off, so this does nothing.</summary>
        public void MakeWindowAssociation(IntPtr windowHandle, WindowAssociationFlags flags) { }
    }

    public class Factory1 : Factory
    {
        public Adapter1[] Adapters1 { get { return new[] { new Adapter1() }; } }
    }

    /// <summary>What the Direct3D 11 device gives through QueryInterface: the way to its adapter.</summary>
    public class Device : ComObject
    {
        public Adapter Adapter { get { return new Adapter1(); } }
    }

    public struct Rational
    {
        public Rational(int numerator, int denominator) { Numerator = numerator; Denominator = denominator; }
        public int Numerator, Denominator;
    }

    public struct ModeDescription
    {
        public ModeDescription(int width, int height, Rational refreshRate, Format format) { Width = width; Height = height; RefreshRate = refreshRate; Format = format; }
        public int Width, Height;
        public Rational RefreshRate;
        public Format Format;
    }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality) { Count = count; Quality = quality; }
        public int Count, Quality;
    }

    public enum SwapEffect { Discard = 0 }

    [Flags]
    public enum Usage { RenderTargetOutput = 32 }

    [Flags]
    public enum SwapChainFlags { None = 0 }

    [Flags]
    public enum PresentFlags { None = 0 }

    public struct SwapChainDescription
    {
        public ModeDescription ModeDescription;
        public SampleDescription SampleDescription;
        public Usage Usage;
        public int BufferCount;
        public IntPtr OutputHandle;
        public bool IsWindowed;
        public SwapEffect SwapEffect;
        public SwapChainFlags Flags;
    }

    /// <summary>
    /// One back buffer of the described size. Present copies it into the client area of the
    /// control with handle OutputHandle, stretched if the sizes differ; a control that is gone,
    /// hidden or empty gets nothing.
    /// </summary>
    public class SwapChain : ComObject
    {
        readonly IntPtr window;
        internal Pixels Buffer;

        public SwapChain(Factory factory, ComObject device, SwapChainDescription description)
        {
            window = description.OutputHandle;
            Buffer = new Pixels(description.ModeDescription.Width, description.ModeDescription.Height);
        }

        /// <summary>Textures still holding the old buffer keep it until they are disposed.</summary>
        public void ResizeBuffers(int bufferCount, int width, int height, Format newFormat, SwapChainFlags swapChainFlags)
        {
            Pixels old = Buffer;
            Buffer = new Pixels(width, height);
            old.Release();
        }

        public Result Present(int syncInterval, PresentFlags flags)
        {
            Control control = Control.FromHandle(window) ?? Control.FromChildHandle(window);
            if (control == null || control.IsDisposed || !control.Visible || control.ClientSize.Width < 1 || control.ClientSize.Height < 1)
                return new Result(0);
            using (var picture = new Bitmap(Buffer.Width, Buffer.Height, Buffer.Stride, PixelFormat.Format32bppRgb, Buffer.Data))
            using (var graphics = control.CreateGraphics())
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                if (control.ClientSize.Width == Buffer.Width && control.ClientSize.Height == Buffer.Height) graphics.DrawImageUnscaled(picture, 0, 0);
                else graphics.DrawImage(picture, new Rectangle(Point.Empty, control.ClientSize));
            }
            return new Result(0);
        }

        protected override void Dispose(bool disposing) { Buffer.Release(); }
    }
}
