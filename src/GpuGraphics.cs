/*
 * Renders camera frames that already sit in GPU textures onto Windows Forms controls, or into
 * small bitmaps. It crops one cell out of a grid, rotates it in 90° steps and fits it centred with
 * black borders. GpuGraphics owns the Direct3D 11 device, the shaders compiled at start-up from
 * the embedded HLSL, a sampler, a 32-byte constant buffer and the logo texture. GpuView owns one
 * control's swap chain. Present and CapturePreview both go through DrawCore and DrawTexture, which
 * reset pipeline state on the shared immediate context, so draws must not overlap.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Imaging; using System.Linq; using System.Runtime.InteropServices; using System.Text; using System.Windows.Forms; using SharpDX; using SharpDX.Direct3D; using SharpDX.Direct3D11; using SharpDX.DXGI; using SharpDX.Mathematics.Interop;
namespace CalsaLor {
/// <summary>
/// The vertex shader builds one triangle from vertex ids 0, 1 and 2 at uv (0,0), (2,0) and (0,2).
/// That triangle covers the whole viewport, so Draw(3,0) needs no vertex buffer. The pixel shader
/// turns uv by opts.x quarter turns and samples crop.xy+uv*crop.zw. It writes alpha 1 unless opts.y
/// marks the logo, which keeps its own alpha times opts.z.
/// </summary>
public sealed class GpuGraphics : IDisposable { const string Shader="cbuffer Settings:register(b0){float4 crop;float4 opts;};\r\nTexture2D image:register(t0);SamplerState linearSampler:register(s0);\r\nstruct V{float4 pos:SV_POSITION;float2 uv:TEXCOORD0;};\r\nV vs(uint id:SV_VertexID){V o;float2 p=float2((id<<1)&2,id&2);o.pos=float4(p.x*2-1,1-p.y*2,0,1);o.uv=p;return o;}\r\nfloat4 ps(V i):SV_TARGET{float2 p=i.uv;if(opts.x>2.5)p=float2(1-p.y,p.x);else if(opts.x>1.5)p=1-p;else if(opts.x>.5)p=float2(p.y,1-p.x);float4 c=image.Sample(linearSampler,crop.xy+p*crop.zw);return float4(c.rgb,opts.y>.5?c.a*opts.z:1);}";
 public readonly SharpDX.Direct3D11.Device Device; public string AdapterName; VertexShader vertex; PixelShader pixel; SamplerState sampler; SharpDX.Direct3D11.Buffer constants; BlendState alpha; Texture2D logo; ShaderResourceView logoView;
 /// <summary>
 /// Left, Top, Width and Height fill the shader's crop vector; Rotation, Logo and Opacity fill
 /// opts.x, y and z. Eight floats make up the 32 bytes of the constant buffer.
 /// </summary>
 struct Values { public float Left,Top,Width,Height,Rotation,Logo,Opacity,Unused; }
 /// <summary>
 /// The delegates read the compiled blob through its COM method table. The compiler entry point
 /// comes from d3dcompiler_47.dll.
 /// </summary>
 [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate IntPtr BlobPointer(IntPtr self); [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate UIntPtr BlobSize(IntPtr self); [DllImport("d3dcompiler_47.dll",CharSet=CharSet.Ansi)] static extern int D3DCompile(byte[] source,nuint size,string sourceName,IntPtr defines,IntPtr include,string entry,string target,uint flags,uint effect,out IntPtr code,out IntPtr errors);
 /// <summary>
 /// Takes the first hardware adapter whose description contains adapterName, or any hardware
 /// adapter for Automatisch. The device requires feature level 11_0 and supports BGRA formats.
 /// </summary>
 public GpuGraphics(string adapterName){ using(var factory=new Factory1()){ var adapters=factory.Adapters1; Adapter1 chosen=null; try{ chosen=adapters.FirstOrDefault(a=>(a.Description1.Flags&AdapterFlags.Software)==0&&(adapterName=="Automatisch"||a.Description1.Description.IndexOf(adapterName,StringComparison.OrdinalIgnoreCase)>=0)); if(chosen==null)throw new InvalidOperationException("Die gewählte Grafikkarte wurde nicht gefunden."); AdapterName=chosen.Description1.Description; Device=new SharpDX.Direct3D11.Device(chosen,DeviceCreationFlags.BgraSupport|DeviceCreationFlags.VideoSupport,new[]{FeatureLevel.Level_11_0}); } finally { foreach(var a in adapters)a.Dispose(); } }
  // The blend state mixes source over destination by source alpha and is used only for the logo.
  // The logo is redrawn into a 32bpp ARGB bitmap so its locked bytes match the B8G8R8A8 texture
  // layout. Any failure disposes what was made so far and rethrows.
  try{ vertex=new VertexShader(Device,Compile("vs","vs_4_0"));pixel=new PixelShader(Device,Compile("ps","ps_4_0")); sampler=new SamplerState(Device,new SamplerStateDescription{Filter=Filter.MinMagMipLinear,AddressU=TextureAddressMode.Clamp,AddressV=TextureAddressMode.Clamp,AddressW=TextureAddressMode.Clamp,MaximumLod=float.MaxValue}); constants=new SharpDX.Direct3D11.Buffer(Device,new BufferDescription{SizeInBytes=32,Usage=ResourceUsage.Default,BindFlags=BindFlags.ConstantBuffer}); var blend=new BlendStateDescription();blend.RenderTarget[0].IsBlendEnabled=true;blend.RenderTarget[0].SourceBlend=BlendOption.SourceAlpha;blend.RenderTarget[0].DestinationBlend=BlendOption.InverseSourceAlpha;blend.RenderTarget[0].BlendOperation=BlendOperation.Add;blend.RenderTarget[0].SourceAlphaBlend=BlendOption.One;blend.RenderTarget[0].DestinationAlphaBlend=BlendOption.InverseSourceAlpha;blend.RenderTarget[0].AlphaBlendOperation=BlendOperation.Add;blend.RenderTarget[0].RenderTargetWriteMask=ColorWriteMaskFlags.All;alpha=new BlendState(Device,blend); using(var bitmap=TalneVik.Logo()){ using(var rgba=new Bitmap(bitmap.Width,bitmap.Height,PixelFormat.Format32bppArgb)){ using(var g=Graphics.FromImage(rgba))g.DrawImageUnscaled(bitmap,0,0); var data=rgba.LockBits(new System.Drawing.Rectangle(0,0,rgba.Width,rgba.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppArgb);try{logo=new Texture2D(Device,Description(rgba.Width,rgba.Height),new DataRectangle(data.Scan0,data.Stride));logoView=new ShaderResourceView(Device,logo);}finally{rgba.UnlockBits(data);} } } }catch{Dispose();throw;} }
 /// <summary>
 /// Textures are bound both as render target and as shader resource, so a frame can be rendered
 /// into and later sampled. CreateFrame accepts 1 to 16384 pixels per side.
 /// </summary>
 public static Texture2DDescription Description(int width,int height){ return new Texture2DDescription{Width=width,Height=height,MipLevels=1,ArraySize=1,Format=Format.B8G8R8A8_UNorm,SampleDescription=new SampleDescription(1,0),Usage=ResourceUsage.Default,BindFlags=BindFlags.RenderTarget|BindFlags.ShaderResource}; } public Texture2D CreateFrame(int width,int height){ if(width<1||height<1||width>16384||height>16384)throw new ArgumentOutOfRangeException();return new Texture2D(Device,Description(width,height)); } public GpuView CreateView(Control surface){ return new GpuView(this,surface); }
  /// <summary>
  /// The viewport places the full-viewport triangle in the target rectangle. Unbinding the image
  /// afterwards keeps the texture from staying bound as input when it is later used as a render
  /// target.
  /// </summary>
  void DrawTexture(ShaderResourceView image,Values data,float left,float top,float width,float height){ var context=Device.ImmediateContext;context.Rasterizer.SetViewport(left,top,width,height);context.UpdateSubresource(ref data,constants);context.PixelShader.SetShaderResource(0,image);context.Draw(3,0);context.PixelShader.SetShaderResource(0,null); }
  /// <summary>
  /// Skips drawing while the control cannot show a picture. EnsureSize also creates or resizes the
  /// swap chain.
  /// </summary>
  public void Draw(GpuView target,ShaderResourceView frame,int inputWidth,int inputHeight,Camera camera,bool watermark){ if(!target.EnsureSize())return;DrawCore(target.RenderTarget,target.Width,target.Height,frame,inputWidth,inputHeight,camera,watermark); }
  /// <summary>
  /// ClearState drops earlier bindings, including the blend state, so the frame is drawn opaque.
  /// Example: a 1920×1080 input split 2×2 gives 960×540 cells. A rotation of −90 becomes 270, so
  /// the swapped 540×960 cell is fitted into an 800×600 target with factor min(800/540, 600/960) =
  /// 0.625. That gives a 337.5×600 picture at left 231.25, top 0.
  /// </summary>
  void DrawCore(RenderTargetView output,int outputWidth,int outputHeight,ShaderResourceView frame,int inputWidth,int inputHeight,Camera camera,bool watermark){ var context=Device.ImmediateContext;context.ClearState();context.ClearRenderTargetView(output,new RawColor4(0,0,0,1));context.OutputMerger.SetRenderTargets(output);context.InputAssembler.PrimitiveTopology=PrimitiveTopology.TriangleList;context.VertexShader.Set(vertex);context.PixelShader.Set(pixel);context.PixelShader.SetConstantBuffer(0,constants);context.PixelShader.SetSampler(0,sampler); int columns=Math.Max(1,camera.CropColumns),rows=Math.Max(1,camera.CropRows),cell=Math.Max(0,Math.Min(columns*rows-1,camera.CropIndex)),rotation=((camera.Rotation%360)+360)%360;int cellWidth=inputWidth/columns,cellHeight=inputHeight/rows;double sw=rotation%180==0?cellWidth:cellHeight,sh=rotation%180==0?cellHeight:cellWidth,factor=Math.Min(outputWidth/sw,outputHeight/sh);float w=(float)(sw*factor),h=(float)(sh*factor),left=(outputWidth-w)/2,top=(outputHeight-h)/2;
   // Cell 3 of that grid samples from (0.5, 0.5) with size 0.5×0.5. The logo is 38% of the picture
   // width, kept between 40 and 220 pixels, with its aspect ratio kept, centred at 65% opacity.
   DrawTexture(frame,new Values{Left=(float)(cell%columns)/columns,Top=(float)(cell/columns)/rows,Width=1f/columns,Height=1f/rows,Rotation=rotation/90f},left,top,w,h); if(watermark){ context.OutputMerger.SetBlendState(alpha);float logoSize=Math.Min(220,Math.Max(40,w*.38f)),logoHeight=logoSize*logo.Description.Height/logo.Description.Width;DrawTexture(logoView,new Values{Width=1,Height=1,Logo=1,Opacity=.65f},left+(w-logoSize)/2,top+(h-logoHeight)/2,logoSize,logoHeight); } }
 /// <summary>
 /// Sync interval 0 presents at once without waiting for vertical blank.
 /// </summary>
 public void Present(GpuView target,ShaderResourceView frame,int inputWidth,int inputHeight,Camera camera,bool watermark){ Draw(target,frame,inputWidth,inputHeight,camera,watermark);if(target.Chain!=null)target.Chain.Present(0,PresentFlags.None); }
  /// <summary>
  /// The cell size is swapped for 90° and 270° and scaled to fit 480×270, never enlarged. For
  /// example, a 1920×1080 single cell gives factor 0.25 and a 480×270 bitmap. Pixels go through a
  /// CPU-readable staging texture and are copied row by row, because the mapped row pitch can
  /// differ from the bitmap stride.
  /// </summary>
  public Bitmap CapturePreview(ShaderResourceView frame,int inputWidth,int inputHeight,Camera camera){ double cellWidth=inputWidth/(double)Math.Max(1,camera.CropColumns),cellHeight=inputHeight/(double)Math.Max(1,camera.CropRows);if(camera.Rotation%180!=0){double t=cellWidth;cellWidth=cellHeight;cellHeight=t;}double factor=Math.Min(1,Math.Min(480/cellWidth,270/cellHeight));int w=Math.Max(1,(int)(cellWidth*factor)),h=Math.Max(1,(int)(cellHeight*factor));using(var texture=CreateFrame(w,h))using(var target=new RenderTargetView(Device,texture)){ DrawCore(target,w,h,frame,inputWidth,inputHeight,camera,false);var description=texture.Description;description.Usage=ResourceUsage.Staging;description.BindFlags=BindFlags.None;description.CpuAccessFlags=CpuAccessFlags.Read;using(var copy=new Texture2D(Device,description)){var context=Device.ImmediateContext;context.CopyResource(texture,copy);var mapped=context.MapSubresource(copy,0,MapMode.Read,SharpDX.Direct3D11.MapFlags.None);var result=new Bitmap(w,h,PixelFormat.Format32bppArgb);try{var data=result.LockBits(new System.Drawing.Rectangle(0,0,w,h),ImageLockMode.WriteOnly,PixelFormat.Format32bppArgb);try{var line=new byte[w*4];for(int y=0;y<h;y++){Marshal.Copy(IntPtr.Add(mapped.DataPointer,y*mapped.RowPitch),line,0,line.Length);Marshal.Copy(line,0,IntPtr.Add(data.Scan0,y*data.Stride),line.Length);}}finally{result.UnlockBits(data);}return result;}catch{result.Dispose();throw;}finally{context.UnmapSubresource(copy,0);context.ClearState();}} } }
 /// <summary>
 /// The resulting blob's method table holds three IUnknown slots first, so slots 3 and 4 give the
 /// buffer pointer and size. The bytes are copied into a managed array before both blobs are
 /// released.
 /// </summary>
 static byte[] Compile(string entry,string profile){ var source=Encoding.UTF8.GetBytes(Shader);IntPtr code,errors;int result=D3DCompile(source,(nuint)source.Length,"RalroLor",IntPtr.Zero,IntPtr.Zero,entry,profile,(1<<15),0,out code,out errors);try{if(result<0)throw new InvalidOperationException("GPU-Bildausschnitt konnte nicht vorbereitet werden.");IntPtr table=Marshal.ReadIntPtr(code);var pointer=(BlobPointer)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(table,3*IntPtr.Size),typeof(BlobPointer));var size=(BlobSize)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(table,4*IntPtr.Size),typeof(BlobSize));var blob=new byte[checked((int)size(code).ToUInt64())];Marshal.Copy(pointer(code),blob,0,blob.Length);return blob;}finally{if(code!=IntPtr.Zero)Marshal.Release(code);if(errors!=IntPtr.Zero)Marshal.Release(errors);}}
 /// <summary>
 /// Releases resources in reverse order of creation. The null checks let it run when the
 /// constructor failed partway.
 /// </summary>
 public void Dispose(){ if(logoView!=null)logoView.Dispose();if(logo!=null)logo.Dispose();if(alpha!=null)alpha.Dispose();if(constants!=null)constants.Dispose();if(sampler!=null)sampler.Dispose();if(pixel!=null)pixel.Dispose();if(vertex!=null)vertex.Dispose();if(Device!=null){Device.ImmediateContext.ClearState();Device.ImmediateContext.Dispose();Device.Dispose();} }
}
/// <summary>
/// Binds one control to a swap chain with a single back buffer. Width and Height record the size
/// the buffers were made for.
/// </summary>
public sealed class GpuView : IDisposable { GpuGraphics graphics;Control surface;IntPtr window;public SwapChain Chain;Texture2D back;public RenderTargetView RenderTarget;public int Width,Height;
 internal GpuView(GpuGraphics graphics,Control surface){this.graphics=graphics;this.surface=surface;}
 /// <summary>
 /// Returns false, leaving the buffers as they are, while the control is disposed, has no handle,
 /// is hidden or has an empty client area.
 /// </summary>
 public bool EnsureSize(){int width,height;if(surface.IsDisposed||!surface.IsHandleCreated||!surface.Visible||surface.ClientSize.Width<1||surface.ClientSize.Height<1)return false;width=surface.ClientSize.Width;height=surface.ClientSize.Height;
  // A new window handle needs a new swap chain, made from the factory that owns the device's
  // adapter. Alt+Enter full-screen switching is turned off for that window.
  if(Chain==null||window!=surface.Handle){DisposeBuffers();if(Chain!=null)Chain.Dispose();window=surface.Handle;using(var device=graphics.Device.QueryInterface<SharpDX.DXGI.Device>())using(var adapter=device.Adapter)using(var factory=adapter.GetParent<Factory>()){Chain=new SwapChain(factory,graphics.Device,new SwapChainDescription{BufferCount=1,ModeDescription=new ModeDescription(width,height,new Rational(60,1),Format.B8G8R8A8_UNorm),IsWindowed=true,OutputHandle=window,SampleDescription=new SampleDescription(1,0),SwapEffect=SwapEffect.Discard,Usage=Usage.RenderTargetOutput});factory.MakeWindowAssociation(window,WindowAssociationFlags.IgnoreAltEnter);}Width=width;Height=height;MakeBuffers();}
  else if(width!=Width||height!=Height){graphics.Device.ImmediateContext.ClearState();DisposeBuffers();Chain.ResizeBuffers(1,width,height,Format.B8G8R8A8_UNorm,SwapChainFlags.None);Width=width;Height=height;MakeBuffers();}return true;}
 /// <summary>
 /// DisposeBuffers nulls the fields, so it can safely run more than once.
 /// </summary>
 void MakeBuffers(){back=Texture2D.FromSwapChain<Texture2D>(Chain,0);RenderTarget=new RenderTargetView(graphics.Device,back);}void DisposeBuffers(){if(RenderTarget!=null){RenderTarget.Dispose();RenderTarget=null;}if(back!=null){back.Dispose();back=null;}}
 public void Dispose(){DisposeBuffers();if(Chain!=null){Chain.Dispose();Chain=null;}}
}
}
