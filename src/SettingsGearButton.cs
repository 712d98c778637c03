/*
 * Two flat, owner-drawn buttons: a gear icon, and a camera action button whose glyph is chosen by
 * a kind string given at construction. Both let the base button paint the background and border,
 * then draw antialiased outlines centered on the control.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CalsaLor {
 public sealed class SettingsGearButton:Button {
  public SettingsGearButton(){Text="";AutoSize=false;MinimumSize=Size.Empty;FlatStyle=FlatStyle.Flat;BackColor=Theme.Card;ForeColor=Color.White;FlatAppearance.BorderColor=Color.FromArgb(85,85,90);Cursor=Cursors.Hand;}
  /// <summary>
  /// Builds a 48-point outline at 7.5° steps. Points with i%6 of 0 or 5 sit at radius 10 and the
  /// other four at 13, which gives 8 teeth. The gear keeps the same pixel size whatever the button
  /// size.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;float cx=Width/2f,cy=Height/2f;var points=new PointF[48];for(int i=0;i<48;i++){double a=i*Math.PI/24d;float r=i%6==0||i%6==5?10:13;points[i]=new PointF(cx+(float)Math.Cos(a)*r,cy+(float)Math.Sin(a)*r);}
  using(var pen=new Pen(Color.White,2)){e.Graphics.DrawPolygon(pen,points);e.Graphics.DrawEllipse(pen,cx-4f,cy-4f,8,8);}}
 }

 public sealed class CameraActionButton:Button {
  readonly string symbol;public bool Active;
  public CameraActionButton(string kind){symbol=kind;AccessibleName=kind;Text="";FlatStyle=FlatStyle.Flat;FlatAppearance.BorderColor=Color.FromArgb(85,85,90);BackColor=Theme.Card;ForeColor=Color.White;Cursor=Cursors.Hand;}
  /// <summary>
  /// Glyphs fit a 22×20 box centered in the button and are drawn in the muted color while the
  /// button is disabled.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;float left=(Width-22)/2f,top=(Height-20)/2f;using(var pen=new Pen(Enabled?Color.White:Theme.Muted,2f)) {
   // 'Foto' draws a camera body, 'REC' draws a red dot or, while Active, a white square, and any
   // other kind draws a four-way arrow cross. Setting Active does not repaint; the glyph changes
   // on the next paint.
   if(symbol=="Foto"){e.Graphics.DrawRectangle(pen,left+1,top+5,20,13);e.Graphics.DrawRectangle(pen,left+5,top+2,8,3);e.Graphics.DrawEllipse(pen,left+7,top+8,8,8);} else if(symbol=="REC"){using(var brush=new SolidBrush(Active?Color.White:Color.FromArgb(255,70,70)))if(Active)e.Graphics.FillRectangle(brush,left+4,top+3,15,15);else e.Graphics.FillEllipse(brush,left+3,top+2,17,17);} else {e.Graphics.DrawLine(pen,left+11,top+1,left+11,top+19);e.Graphics.DrawLine(pen,left+1,top+10,left+21,top+10);foreach(int direction in new[]{-1,1}){e.Graphics.DrawLine(pen,left+11,top+10+direction*9,left+7,top+10+direction*5);e.Graphics.DrawLine(pen,left+11,top+10+direction*9,left+15,top+10+direction*5);e.Graphics.DrawLine(pen,left+11+direction*10,top+10,left+11+direction*6,top+6);e.Graphics.DrawLine(pen,left+11+direction*10,top+10,left+11+direction*6,top+14);}}
  }}
 }
}
