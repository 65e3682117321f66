/*
 * Draws the current annotation over the displayed remote image by scaling its coordinates from the
 * annotation's own Width and Height into the rectangle returned by ImageBounds. Set swaps the
 * shape and requests a repaint, and Render does the drawing.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SoldeLin.Compatibility;
using SoldeLin.Client;
using System.Buffers;
using System.Text.Json;

namespace SoldeLin.Linux;
sealed class AnnotationCanvas : Avalonia.Controls.Control{
 internal Func<Rect> ImageBounds;internal DesktopAnnotation Shape;
 internal void Set(DesktopAnnotation value){Shape=value;InvalidateVisual();}
 public override void Render(DrawingContext context){base.Render(context);var shape=Shape;if(shape==null||shape.Kind==AnnotationKind.Clear)return;var bounds=ImageBounds?.Invoke()??default;if(bounds.Width<=0||bounds.Height<=0)return;
  // These are the per-axis factors from annotation space to screen space: for example, an
  // annotation 1920 wide drawn into a 960-wide rectangle gives sx=0.5.
  var sx=bounds.Width/shape.Width;var sy=bounds.Height/shape.Height;
  Point map(int x,int y)=>new(bounds.X+DesktopAnnotation.Pixel(x,shape.Width)*sx,bounds.Y+DesktopAnnotation.Pixel(y,shape.Height)*sy);
  var a=map(shape.X1,shape.Y1);var b=map(shape.X2,shape.Y2);
  using var clip=context.PushClip(bounds);
  // Each shape is stroked twice, white at width 5 and then crimson at width 3 on top, so a white
  // rim surrounds the red line.
  foreach(var pen in new[]{new Pen(Brushes.White,5,lineJoin:PenLineJoin.Miter),new Pen(Brushes.Crimson,3,lineJoin:PenLineJoin.Miter)}){
   // Any kind other than Rectangle draws a circle of radius 12 with a crosshair 34 long, centred
   // on the first point only.
   if(shape.Kind==AnnotationKind.Rectangle)context.DrawRectangle(null,pen,new Rect(a,b));
   else{context.DrawEllipse(null,pen,a,12,12);context.DrawLine(pen,new Point(a.X-17,a.Y),new Point(a.X+17,a.Y));context.DrawLine(pen,new Point(a.X,a.Y-17),new Point(a.X,a.Y+17));}
  }
 }
}
