/*
 * ViewerGeometry places the remote monitor's image inside the viewport for each scale mode and
 * maps pointer positions back to remote desktop pixels. RemoteCursorCanvas caches decoded remote
 * cursor bitmaps and draws the selected one at the remote pointer position within that same image
 * rectangle. KeyMap turns Avalonia keys into numeric key codes. ViewerGeometryTests checks the
 * geometry through a caller-supplied check callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SoldeLin.Compatibility;
using SoldeLin.Client;
using System.Buffers;
using System.Diagnostics.Metrics;
using System.Text.Json;

namespace SoldeLin.Linux;
// Pure presentation geometry. It has no toolkit state, so input-only changes
// in adapter/scale can be tested without creating a remote desktop.
static class ViewerGeometryTests{
 internal static void Run(Action<bool,string> check){
  // The monitor sits left of and below the origin, so the tests prove the mapping adds the
  // monitor's X and Y.
  var monitor=new DesktopMonitor(-1920,120,1920,1080,false);
  var adaptive=ViewerGeometry.ImageBounds(new Size(1000,800),1920,1080,ViewerScale.Adaptive);
  // Here sx=1000/1920≈0.521 and sy=800/1080≈0.741, so the smaller factor gives 1000x562.5, centred
  // at Y=(800-562.5)/2=118.75.
  check(Math.Abs(adaptive.Width-1000)<.001&&Math.Abs(adaptive.Height-562.5)<.001&&Math.Abs(adaptive.Y-118.75)<.001,"Adaptive image preserves aspect ratio and centers letterboxing");
  check(!ViewerGeometry.RemotePoint(new Point(500,100),adaptive,monitor,out _,out _),"Pointer in letterbox is not sent to remote computer");
  // The centre (500,400) maps to ox=960 and oy=(400-118.75)*1080/562.5=540, which gives
  // -1920+960=-960 and 120+540=660.
  check(ViewerGeometry.RemotePoint(adaptive.Center,adaptive,monitor,out int cx,out int cy)&&cx==-960&&cy==660,"Scaled pointer preserves remote monitor origin");
  var original=ViewerGeometry.ImageBounds(new Size(1920,1080),1920,1080,ViewerScale.Original);
  // At 1:1 scale, 1919 maps to -1920+1919=-1 and 1079 maps to 120+1079=1199.
  check(ViewerGeometry.RemotePoint(new Point(1919,1079),original,monitor,out cx,out cy)&&cx==-1&&cy==1199,"Original-size bottom-right pointer maps to last remote pixel");
  check(!ViewerGeometry.RemotePoint(new Point(1920,1080),original,monitor,out _,out _),"Outside right and bottom edges do not wrap to another monitor");
  var shrink=ViewerGeometry.ImageBounds(new Size(1000,800),640,360,ViewerScale.Shrink);
  // The fit factor min(1000/640, 800/360)=1.5625 is capped at 1, so the image stays 640x360 and is
  // centred at (180,220).
  check(shrink.Width==640&&shrink.Height==360&&shrink.X==180&&shrink.Y==220,"Shrink mode does not enlarge a smaller remote desktop");
  var smaller=ViewerGeometry.ImageBounds(new Size(1000,800),1920,1080,ViewerScale.Shrink);
  check(smaller==adaptive,"Shrink mode fits a larger remote desktop");
  var stretched=ViewerGeometry.ImageBounds(new Size(1000,800),1920,1080,ViewerScale.Stretch);
  check(stretched==new Rect(0,0,1000,800)&&ViewerGeometry.RemotePoint(new Point(500,400),stretched,monitor,out cx,out cy)&&cx==-960&&cy==660,"Stretched image and input share both independent scale factors");
  check(ViewerGeometry.ImageBounds(new Size(),1920,1080,ViewerScale.Adaptive)==default(Rect)&&!ViewerGeometry.RemotePoint(new Point(),default,monitor,out _,out _),"No input is emitted before viewport has a usable image size");
 }
}
static class ViewerGeometry{
 // Adaptive preserves aspect ratio for both enlargement and reduction.
 // Shrink applies the same factor but never exceeds native pixels.
 internal static Rect ImageBounds(Size viewport,int width,int height,ViewerScale mode){
  // An empty rectangle comes back here, and RemotePoint then rejects every point.
  if(width<=0||height<=0||viewport.Width<=0||viewport.Height<=0)return default;
  if(mode==ViewerScale.Stretch)return new(0,0,viewport.Width,viewport.Height);
  double sx=viewport.Width/width,sy=viewport.Height/height;
  // Original ignores the viewport, so a larger image gets negative offsets: 1920 wide in 1000
  // gives X=-460.
  if(mode==ViewerScale.Original)sx=sy=1;
  else if(mode!=ViewerScale.Stretch){double uniform=Math.Min(sx,sy);if(mode==ViewerScale.Shrink)uniform=Math.Min(1,uniform);sx=sy=uniform;}
  var imageWidth=width*sx;var imageHeight=height*sy;
  return new((viewport.Width-imageWidth)/2,(viewport.Height-imageHeight)/2,imageWidth,imageHeight);
 }
 internal static bool RemotePoint(Point point,Rect rect,DesktopMonitor monitor,out int x,out int y){
  x=y=0;
  if(rect.Width<=0||rect.Height<=0)return false;
  // This step inverts the placement from ImageBounds, so Stretch's separate X and Y factors are
  // undone per axis.
  double ox=(point.X-rect.X)*monitor.Width/rect.Width,oy=(point.Y-rect.Y)*monitor.Height/rect.Height;
  // The range is half-open, so a point on the right or bottom edge is rejected instead of landing
  // on a neighbouring monitor.
  if(ox<0||oy<0||ox>=monitor.Width||oy>=monitor.Height)return false;
  // ox and oy are non-negative here, so the int cast truncates down to the containing pixel.
  x=monitor.X+(int)ox;y=monitor.Y+(int)oy;return true;
 }
}
sealed class RemoteCursorCanvas:Control,IDisposable{
 /// <summary>
 /// bytes totals width*height*4 over all cached bitmaps and enforces the memory cap.
 /// </summary>
 readonly Dictionary<ulong,(WriteableBitmap Bitmap,Point Hotspot)> shapes=[];int bytes;
 internal Func<Rect> ImageBounds;internal DesktopMonitor Monitor;internal ulong Selected;internal int X,Y;internal bool ShowPointer,LocalPointer;
 internal void Shape(RemoteCursor shape){
  byte[]? pixels=null;WriteableBitmap? bitmap=null;
  try{
   // The multiplications are checked, so an overflowing size throws OverflowException, which the
   // InvalidDataException catch does not handle.
   pixels=checked(NativeMedia.Expand(shape.Colors,shape.Width*shape.Height*4,shape.Width*shape.Height*4));
   bitmap=new WriteableBitmap(new PixelSize(shape.Width,shape.Height),new Vector(96,96),PixelFormat.Bgra8888,AlphaFormat.Unpremul);
   // Rows are copied one at a time because the bitmap's RowBytes stride can exceed width*4.
   using(var locked=bitmap.Lock())for(int y=0;y<shape.Height;y++)System.Runtime.InteropServices.Marshal.Copy(pixels,y*shape.Width*4,locked.Address+y*locked.RowBytes,shape.Width*4);
   // Replacing an existing id first subtracts the old bitmap's bytes and disposes it.
   if(shapes.Remove(shape.Id,out var removed)){bytes-=removed.Bitmap.PixelSize.Width*removed.Bitmap.PixelSize.Height*4;removed.Bitmap.Dispose();}
   // Presentation shapes are capped by count and RAM.
   if(shapes.Count>=32||bytes+pixels.Length>8388608){DisposeShapes();}
   // Setting bitmap to null hands ownership to the dictionary, so the finally block does not
   // dispose it; the pixel buffer is always zeroed there.
   shapes[shape.Id]=(bitmap,new(shape.X,shape.Y));bitmap=null;bytes+=pixels.Length;Selected=shape.Id;InvalidateVisual();
  }catch(InvalidDataException){}
  finally{bitmap?.Dispose();if(pixels!=null)Array.Clear(pixels);}
 }
 internal bool Has(ulong id)=>shapes.ContainsKey(id);
 public override void Render(DrawingContext context){
  base.Render(context);
  // Nothing is drawn while the pointer is hidden, the local pointer is in use, the video already
  // embeds the cursor, or the selected id is not cached.
  if(!ShowPointer||LocalPointer||Monitor==null||Monitor.CursorEmbedded||!shapes.TryGetValue(Selected,out var cursor))return;
  var bounds=ImageBounds();if(bounds.Width<=0||bounds.Height<=0)return;
  double scaleX=bounds.Width/Monitor.Width,scaleY=bounds.Height/Monitor.Height;
  // For example, with monitor X=-1920, pointer X=-960, hotspot 4 and scale 0.5, the cursor's left
  // edge lands at bounds.X+478.
  var target=new Rect(bounds.X+(X-Monitor.X-cursor.Hotspot.X)*scaleX,bounds.Y+(Y-Monitor.Y-cursor.Hotspot.Y)*scaleY,cursor.Bitmap.PixelSize.Width*scaleX,cursor.Bitmap.PixelSize.Height*scaleY);
  using var clip=context.PushClip(bounds);context.DrawImage(cursor.Bitmap,target);
 }
 void DisposeShapes(){foreach(var item in shapes.Values)item.Bitmap.Dispose();shapes.Clear();bytes=0;}
 public void Dispose()=>DisposeShapes();
}
public static class KeyMap{
 /// <summary>
 /// Left and right variants share one code, and unmapped keys return 0.
 /// </summary>
 public static uint Special(Key key)=>key switch{Key.LeftAlt or Key.RightAlt=>1,Key.Back=>2,Key.CapsLock=>3,Key.LeftCtrl or Key.RightCtrl=>4,Key.Delete=>5,Key.Down=>6,Key.End=>7,Key.Escape=>8,Key.F1=>9,Key.F10=>10,Key.F11=>11,Key.F12=>12,Key.F2=>13,Key.F3=>14,Key.F4=>15,Key.F5=>16,Key.F6=>17,Key.F7=>18,Key.F8=>19,Key.F9=>20,Key.Home=>21,Key.Left=>22,Key.LWin or Key.RWin=>23,Key.PageDown=>25,Key.PageUp=>26,Key.Enter=>27,Key.Right=>28,Key.LeftShift or Key.RightShift=>29,Key.Space=>30,Key.Tab=>31,Key.Up=>32,Key.Insert=>58,_=>0};
 /// <summary>
 /// This relies on A–Z and D0–D9 being contiguous in the enum: Key.C gives 'C' and Key.D7 gives
 /// '7', and every other key gives 0.
 /// </summary>
 public static uint Virtual(Key key)=>key>=Key.A&&key<=Key.Z?'A'+((uint)key-(uint)Key.A):key>=Key.D0&&key<=Key.D9?'0'+((uint)key-(uint)Key.D0):0;
}
