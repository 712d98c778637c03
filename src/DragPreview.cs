/*
 * Shows a scaled camera picture under a bold title inside a red frame, floating above other
 * windows while something is dragged. It owns the bitmap it is given and disposes it.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace CalsaLor {
 // Transparent, non-interactive drag preview.
 sealed class DragPreview:Form {
  Bitmap image;string title;public DragPreview(Bitmap picture,string name){image=picture;title=name;FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;BackColor=Theme.Card;Opacity=.88;Size=new Size(330,210);DoubleBuffered=true;}
  protected override bool ShowWithoutActivation{get{return true;}}
  /// <summary>
  /// The extended-style bits are ORed into the base values, so the form's other styles stay intact.
  /// </summary>
  protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=0x08000000|0x00000080|0x00000020;return p;}}
  /// <summary>
  /// Scales the image to fit below the 31-pixel title band. For example, a 640×480 image in a
  /// 330×210 window takes ratio 0.3625, giving 232×174 drawn at 49,31.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(image!=null){float ratio=Math.Min((Width-8f)/image.Width,(Height-36f)/image.Height);int width=(int)(image.Width*ratio),height=(int)(image.Height*ratio);e.Graphics.DrawImage(image,new Rectangle((Width-width)/2,31+(Height-35-height)/2,width,height));}
   using(var text=new SolidBrush(Color.White))using(var font=new Font("Segoe UI",10,FontStyle.Bold))e.Graphics.DrawString(title,font,text,new RectangleF(10,7,Width-20,24));
   using(var pen=new Pen(Color.Red,4))e.Graphics.DrawRectangle(pen,2,2,Width-5,Height-5);}
  protected override void Dispose(bool disposing){if(disposing&&image!=null){image.Dispose();image=null;}base.Dispose(disposing);}
 }
}
