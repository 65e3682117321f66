/*
 * Controls the owner's Linux desktop through a native capture library that reaches a local service
 * over a Unix socket. The constructor opens one connection, waits for a display list and builds
 * monitor descriptions. Capture returns NV12 frames of the selected monitor, while Pointer, Key,
 * Scan and Text inject input. Each native call returns a Scene that CheckScene validates. When the
 * scene shows another user, a desktop that is still starting, or a protected screen without
 * permission, CheckScene releases held input and throws. RefreshLayout rechecks the displays at
 * most every two seconds, and Dispose closes the connection.
 */
using System.Runtime.InteropServices;
using Avalonia;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal sealed class ConsoleCapture:IDisposable
{
    private const string Library="soldelin-capture";
    private const string SocketPath="/run/soldelin-capture/capture.sock";

    /// <summary>
    /// Operation codes passed as the operation argument of RuCaptureInput. For Pointer, the a
    /// argument selects a sub-kind.
    /// </summary>
    private enum InputOp{Pointer=3,KeyboardScancode=4,ReleaseInput=5,PrepareDesktop=6,Restart=8}

    [DllImport(Library,EntryPoint="RuCaptureOpen",CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr RuCaptureOpen([MarshalAs(UnmanagedType.LPUTF8Str)]string socket);
    [DllImport(Library,EntryPoint="RuCaptureInfoV2",CallingConvention=CallingConvention.Cdecl)]
    private static extern int RuCaptureInfo(IntPtr handle,[Out]Display[] displays,int capacity,out Scene scene);
    [DllImport(Library,EntryPoint="RuCaptureScene",CallingConvention=CallingConvention.Cdecl)]
    private static extern int RuCaptureScene(IntPtr handle,out Scene scene);
    [DllImport(Library,EntryPoint="RuCaptureFrameV2",CallingConvention=CallingConvention.Cdecl)]
    private static extern int RuCaptureFrame(IntPtr handle,int display,[Out]byte[] nv12,int length,int width,int height,int allowProtected,int includeCursor,out Scene scene);
    [DllImport(Library,EntryPoint="RuCaptureInput",CallingConvention=CallingConvention.Cdecl)]
    private static extern int RuCaptureInput(IntPtr handle,int operation,int a,int b,int c,int allowProtected,out Scene scene);
    [DllImport(Library,EntryPoint="RuCaptureTextKey",CallingConvention=CallingConvention.Cdecl)]
    private static extern int RuCaptureTextKey(IntPtr handle,int code,int down,int expectedScene,uint expectedUid,int allowProtected,out Scene scene);
    [DllImport(Library,EntryPoint="RuCaptureClose",CallingConvention=CallingConvention.Cdecl)]
    private static extern void RuCaptureClose(IntPtr handle);
    [DllImport(Library,EntryPoint="RuCaptureFailure",CallingConvention=CallingConvention.Cdecl)]
    private static extern IntPtr RuCaptureFailure();

    /// <summary>
    /// Requires both that the current user is the installed owner and that the service socket file
    /// exists.
    /// </summary>
    internal static bool Installed=>InstalledOwner.Current.IsCurrentUser&&File.Exists(SocketPath);

    /// <summary>
    /// Every failure returns Protected=1 and Generation=4, values that CheckScene rejects. A caller
    /// acting on this result is therefore denied rather than given an unverified scene.
    /// </summary>
    internal static Scene CurrentScene()
    {
        if(!Installed)return new Scene{Protected=1,Generation=4};
        IntPtr connection=RuCaptureOpen(SocketPath);
        if(connection==IntPtr.Zero)return new Scene{Protected=1,Generation=4};
        try{return RuCaptureScene(connection,out var scene)==1?scene:new Scene{Protected=1,Generation=4};}
        finally{RuCaptureClose(connection);}
    }

    /// <summary>
    /// Uses its own short-lived connection, so it can be called without an instance. The connection
    /// is closed whether or not the Restart operation succeeds.
    /// </summary>
    internal static void Restart(bool allowProtected)
    {
        if(!Installed)throw new IOException("Для перезапуска нужна установленная служба ДальВид.");
        IntPtr connection=RuCaptureOpen(SocketPath);
        if(connection==IntPtr.Zero)throw new IOException("Служба доступа недоступна.");
        try{
            if(RuCaptureInput(connection,(int)InputOp.Restart,0,0,0,allowProtected?1:0,out _)!=1)
                throw new IOException("Не удалось перезапустить компьютер. Проверьте разрешения и несохранённые документы.");
        }finally{RuCaptureClose(connection);}
    }

    internal int Width{get;private set;}
    internal int Height{get;private set;}
    internal bool OwnerDesktopPresent{get;private set;}
    internal DesktopMonitor[] Monitors{get;private set;}
    private IntPtr handle;
    private Display[] displays;
    private int selected;
    internal DesktopMonitor SelectedMonitor=>Monitors[selected];
    /// <summary>
    /// Tick count before which RefreshLayout returns without querying. A value of 0 forces the next
    /// call to query.
    /// </summary>
    private long nextLayoutAt;
    /// <summary>
    /// Key codes currently pressed through this instance. Text uses it to avoid pressing Shift
    /// twice, and Compose uses it to lift and restore modifiers.
    /// </summary>
    private readonly HashSet<int> held=[];
    private readonly UnicodeInput textInput=new();
    private readonly AccessibleTextInput accessibleText=new();
    /// <summary>
    /// Starts at uint.MaxValue so the first scene always counts as a user change.
    /// </summary>
    private uint lastUid=uint.MaxValue;
    private readonly Func<bool> allowProtected,inputAllowed;


	    /// <summary>
	    /// A null delegate means false, so protected access and text input are denied unless a
	    /// caller supplies a gate.
	    /// </summary>
	    internal ConsoleCapture(Func<bool>? allowProtected,Func<bool>? inputAllowed){this.allowProtected=allowProtected??(()=>false);this.inputAllowed=inputAllowed??(()=>false);
        handle=RuCaptureOpen(SocketPath);
        if(handle==IntPtr.Zero)throw new IOException("Служба доступа к экрану недоступна.");
        // If any step fails, the catch disposes the native handle before rethrowing, because the
        // caller never receives the object.
        try{
            // Sixteen slots, matching the capacity given to RuCaptureInfo. A reported count
            // outside 1..16 is treated as not ready yet.
            displays=new Display[16];
            int count=0;bool prepared=false;
            long deadline=Environment.TickCount64+5000;
            Scene scene=new();
            // Each pass validates the scene and then asks for the display list. On the first
            // failure it sends PrepareDesktop once, then polls every 100 ms until the 5 second
            // deadline.
            while(true)
            {
                if(RuCaptureScene(handle,out scene)!=1)throw new IOException("Служба доступа к экрану недоступна.");
                CheckScene(scene);
                if(RuCaptureInfo(handle,displays,16,out scene)==1&&scene.Count>=1&&scene.Count<=16)break;
                if(!prepared)
                {
                    if(RuCaptureInput(handle,(int)InputOp.PrepareDesktop,0,0,0,ProtectedAccess,out scene)!=1)
                        throw new IOException("Не удалось включить удалённый экран.");
                    CheckScene(scene);
                    prepared=true;
                }
                if(Environment.TickCount64>=deadline)throw new IOException("Не удалось получить список экранов.");
                Thread.Sleep(100);
            }
            count=(int)scene.Count;
            Monitors=MakeMonitors(displays,count);
            // The first layout recheck is deferred by two seconds.
            nextLayoutAt=Environment.TickCount64+2000;
            Select(0);CheckScene(scene);
            // If the display list was available at once, PrepareDesktop is still sent and its
            // result is ignored.
            if(!prepared)RuCaptureInput(handle,(int)InputOp.PrepareDesktop,0,0,0,ProtectedAccess,out _);
        }catch{Dispose();throw;}
    }

    /// <summary>
    /// Evaluated on every native call, so a permission change applies to the next call.
    /// </summary>
    private int ProtectedAccess=>allowProtected()?1:0;
    private void CheckScene(Scene scene)
    {
        // A new session UID clears the layout timer so the next RefreshLayout queries immediately.
        if(lastUid!=scene.Uid){lastUid=scene.Uid;nextLayoutAt=0;}
        OwnerDesktopPresent=scene.Generation==0;
        // Generation 0 marks the owner's desktop. In any other generation, both text-input helpers
        // are disposed.
        if(!OwnerDesktopPresent){textInput.Dispose();accessibleText.Dispose();}
        // Generation 3 means a different user's session and anything above 3 a desktop that is
        // still starting. Both cases release held input first and then throw.
        if(scene.Generation>=3){Release();throw new UnauthorizedAccessException(scene.Generation==3?
            "В систему вошёл другой пользователь. Доступ к его рабочему столу закрыт.":
            "Рабочий стол ещё запускается. Повторите подключение.");}
        if(scene.Protected!=0&&!allowProtected()){Release();throw new UnauthorizedAccessException("Для экрана входа нужен постоянный пароль и разрешение владельца.");}
    }

    /// <summary>
    /// An odd Transform swaps width and height. Both values are then rounded down to even, since
    /// NV12 subsamples chroma by two. Example: 1081x1920 with Transform 1 gives 1920x1080.
    /// </summary>
    private static DesktopMonitor[] MakeMonitors(Display[] values,int count)
    {
        var monitors=new DesktopMonitor[count];
        for(int i=0;i<count;i++)
        {
            var value=values[i];
            bool quarter=(value.Transform&1)!=0;
            monitors[i]=new DesktopMonitor(value.LogicalX,value.LogicalY,
                (int)((quarter?value.Height:value.Width)&~1U),
                (int)(quarter?value.Width:value.Height)&~1,true);
        }
        return monitors;
    }

    /// <summary>
    /// When the service is not installed, the snapshot's own rectangle is returned. Otherwise the
    /// owner desktop must be active and the monitor index in range. The snapshot origin and size
    /// must also equal the monitor's current logical origin and even-rounded size, or the layout is
    /// treated as changed.
    /// </summary>
    internal static Rect AnnotationBounds(AnnotationSnapshot snapshot)
    {
        if(snapshot?.Shape==null)throw new IOException("Подсказка уже скрыта.");
        if(!Installed)return new Rect(snapshot.X,snapshot.Y,snapshot.Shape.Width,snapshot.Shape.Height);
        IntPtr connection=RuCaptureOpen(SocketPath);
	        if(connection==IntPtr.Zero)throw new IOException("Экран владельца недоступен.");
        try
        {
            var values=new Display[16];
            if(RuCaptureInfo(connection,values,16,out var scene)!=1||scene.Generation!=0||
                snapshot.Shape.Monitor>=scene.Count)throw new IOException("Экран владельца недоступен.");
		            var value=values[snapshot.Shape.Monitor];
            bool quarter=(value.Transform&1)!=0;
            if(value.LayoutKnown==0||snapshot.X!=value.LogicalX||snapshot.Y!=value.LogicalY||
                snapshot.Shape.Width!=(int)((quarter?value.Height:value.Width)&~1U)||
                snapshot.Shape.Height!=(int)((quarter?value.Width:value.Height)&~1U))
                throw new IOException("Расположение экранов изменилось.");
            return new Rect(value.LogicalX,value.LogicalY,value.LogicalWidth,value.LogicalHeight);
	        }finally{RuCaptureClose(connection);}
    }

    /// <summary>
    /// Returns false until the two-second timer expires. A change in monitor count, a renamed
    /// display, or an unknown layout with several monitors throws, because the connection's
    /// indexing no longer holds. A change in geometry alone releases held input, rebuilds Monitors
    /// and reselects the same index, which also updates Width and Height.
    /// </summary>
    internal bool RefreshLayout()
    {
        if(Environment.TickCount64<nextLayoutAt)return false;
        var values=new Display[16];
        if(RuCaptureInfo(handle,values,16,out var scene)!=1)
            throw new IOException("Не удалось проверить расположение экранов. Подключитесь снова.");
        CheckScene(scene);nextLayoutAt=Environment.TickCount64+2000;
        if(scene.Count!=Monitors.Length)throw new IOException("Количество экранов изменилось. Подключитесь снова.");
        bool changed=false;
        for(int i=0;i<Monitors.Length;i++)
        {
            var current=displays[i];var next=values[i];
            if(current.Name!=next.Name)throw new IOException("Состав экранов изменился. Подключитесь снова.");
            if(Monitors.Length>1&&next.LayoutKnown==0)throw new IOException("Не удалось определить расположение экранов. Подключитесь снова.");
            changed|=current.Width!=next.Width||current.Height!=next.Height||current.Transform!=next.Transform
                ||current.LogicalX!=next.LogicalX||current.LogicalY!=next.LogicalY||current.LogicalWidth!=next.LogicalWidth||current.LogicalHeight!=next.LogicalHeight;
        }
        // Replaced even when nothing changed, so Pointer always maps against the latest logical
        // positions.
        displays=values;
        if(changed)
        {
            Release();Monitors=MakeMonitors(values,Monitors.Length);Select(selected);
        }
        return changed;
    }

    internal void Select(int index)
    {
        if(index<0||index>=Monitors.Length)throw new ArgumentOutOfRangeException(nameof(index));
        selected=index;Width=Monitors[index].Width;Height=Monitors[index].Height;
    }

    /// <summary>
    /// The NV12 buffer is Width*Height*3/2 bytes, with overflow checked. For example, 1920x1080
    /// gives 3,110,400 bytes.
    /// </summary>
    internal byte[] Capture(bool includeCursor=true)
    {
        byte[] buffer=new byte[checked(Width*Height*3)/2];
        long deadline=Environment.TickCount64+10000;
        int result;
		        while(true)
        {
            result=RuCaptureFrame(handle,selected,buffer,buffer.Length,Width,Height,ProtectedAccess,includeCursor?1:0,out var scene);
	            // Generation 4 before the 10 second deadline means the desktop is still starting.
	            // Input is released and the frame is retried every 100 ms instead of letting
	            // CheckScene throw.
	            if(scene.Generation==4&&Environment.TickCount64<deadline)
	            {
	                OwnerDesktopPresent=false;Release();Thread.Sleep(100);continue;
	            }
	            CheckScene(scene);
            // A result of 3 denies the protected screen. A result of 4 is retried until the
            // deadline, after which it falls through to the generic failure.
            if(result==3)throw new UnauthorizedAccessException("Доступ к экрану входа запрещён.");
            if(result!=4||Environment.TickCount64>=deadline)break;
            OwnerDesktopPresent=false;Release();
            Thread.Sleep(100);
        }
        if(result==2)throw new IOException("Размер экрана изменился. Подключитесь снова.");
        if(result!=1)
        {
            // The native failure text is appended only when the registration route is marked
            // Laboratory.
            string diagnostic=ConnectionConfig.Load().Routes.Registration.Laboratory?
                " ["+Marshal.PtrToStringUTF8(RuCaptureFailure())+"]":"";
            throw new IOException("Не удалось получить изображение экрана."+diagnostic);
        }
        return buffer;
    }

    private void Send(int op,int a=0,int b=0,int c=0)
    {
        // The scene is checked before the result, so a scene rejection takes precedence over a
        // plain failure.
        int result=RuCaptureInput(handle,op,a,b,c,ProtectedAccess,out var scene);
        CheckScene(scene);
        if(result!=1)throw new IOException("Управление экраном недоступно.");
    }

    // A combined 0..65535 coordinate space is used for the visible virtual desktop, even though
    // Wayland/PipeWire coordinates may have negative origins.  When the combined space contains
    // several monitors, a monitor's advertised origin determines which piece of that combined
    // space it occupies; the advertised origin is not used as an absolute-pointer origin.
    internal void Pointer(int kind,int button,int x,int y)
    {
        // Kind 0 is a move. The other kinds are button presses, button releases or wheel steps.
        if(kind==0)
        {
            if(Monitors.Length>1&&displays[selected].LayoutKnown==0)
                throw new IOException("Не удалось определить расположение экранов. Переподключитесь после входа владельца.");
            // Bounding box of all monitors in logical coordinates, which becomes the 0..65535
            // space.
            int left=int.MaxValue,top=int.MaxValue,right=int.MinValue,bottom=int.MinValue;
            for(int i=0;i<Monitors.Length;i++)
            {
                var display=displays[i];
                left=Math.Min(left,display.LogicalX);top=Math.Min(top,display.LogicalY);
                right=Math.Max(right,display.LogicalX+(int)display.LogicalWidth);
                bottom=Math.Max(bottom,display.LogicalY+(int)display.LogicalHeight);
            }
            var current=displays[selected];
            // Scales the pixel position onto the monitor's logical extent. Example: Width 1920,
            // LogicalX 1920, LogicalWidth 1280 and x=1919 give 3199. With a combined span of
            // 0..3200, that maps to 65535.
            long virtualX=current.LogicalX+(long)Math.Clamp(x,0,Width-1)*(current.LogicalWidth-1)/Math.Max(1,Width-1);
            long virtualY=current.LogicalY+(long)Math.Clamp(y,0,Height-1)*(current.LogicalHeight-1)/Math.Max(1,Height-1);
            Send((int)InputOp.Pointer,0,
                (int)Math.Clamp((virtualX-left)*65535L/Math.Max(1,right-left-1),0,65535),
                (int)Math.Clamp((virtualY-top)*65535L/Math.Max(1,bottom-top-1),0,65535));
        }
        else if(button==4||button==5){if(kind==1)Send((int)InputOp.Pointer,3,0,button==4?1:-1);}
        else
        {
            // Buttons 4 and 5 are handled above as wheel steps, sent only for kind 1 with +1 or
            // -1. Other buttons map 1→1, 3→2 and 2→4, and any remaining button is dropped.
            int mapped=button switch{1=>1,3=>2,2=>4,_=>0};
            if(mapped!=0)Send((int)InputOp.Pointer,kind,mapped,0);
        }
    }

	    /// <summary>
	    /// Keeps held in step with what the service was told, so Release and Compose can undo
	    /// presses.
	    /// </summary>
	    private void KeyCode(int code,int down){Send((int)InputOp.KeyboardScancode,code,down,0);if(down!=0)held.Add(code);else held.Remove(code);}
    private void TextKeyCode(Scene expected,int code,int down)
    {
        // This is the last owner-input boundary before the service sends another key stroke.
        // The gate must be checked before generating a stroke, in addition to checking the
        // returned scene. Otherwise an owner-desktop move could otherwise send the stroke
        // before a later scene check observes the change.
        if(!inputAllowed())throw new TextSceneChangedException();
        // Passes the expected generation and UID so the service can refuse the stroke if the scene
        // has moved. A refusal returns 4.
        int result=RuCaptureTextKey(handle,code,down,(int)expected.Generation,expected.Uid,ProtectedAccess,out var scene);
        if(result==4) throw new TextSceneChangedException();
        CheckScene(scene);
        if(result!=1)throw new IOException("Управление экраном недоступно.");
        if(down!=0)held.Add(code);else held.Remove(code);
    }

    internal Scene TextScene()
    {
        if(RuCaptureScene(handle,out var scene)!=1)throw new IOException("Служба доступа к экрану недоступна.");
        CheckScene(scene);
        return scene;
    }

    /// <summary>
    /// Compares generation, UID and protected flag. It returns false instead of throwing when the
    /// handle is closed or the query fails.
    /// </summary>
    internal bool SameTextScene(Scene expected)
    {
        return handle!=IntPtr.Zero&&RuCaptureScene(handle,out var current)==1&&
            current.Generation==expected.Generation&&current.Uid==expected.Uid&&current.Protected==expected.Protected;
    }

    internal void Scan(int code,int down)=>KeyCode(code,down);
    internal void Key(ulong symbol,int down)
    {
        // Symbols with no key code are dropped silently.
        if(SymbolKey(symbol)is int code&&code!=0)KeyCode(code,down);
    }

    internal void Text(uint value)
    {
        // Ignores control characters, DEL, surrogate code points and values beyond U+10FFFF.
        if(value<0x20||value==0x7f||value>0x10FFFF||value is>=0xD800 and<=0xDFFF)return;
        if(RuCaptureScene(handle,out var scene)!=1)throw new IOException("Служба доступа к экрану недоступна.");
        CheckScene(scene);
        // On the owner desktop, accessible text input is tried first, with a gate that rechecks
        // the same UID before sending. A result of 1 means sent. A result of -2, a closed gate or
        // a changed scene means the scene moved. Any other nonzero result fails, except 2 for
        // ASCII. UnicodeInput is then tried, and only ASCII may fall through to keystrokes.
        if(scene.Generation==0)
        {
            int accessible=accessibleText.Send(value,()=>inputAllowed()&&handle!=IntPtr.Zero&&
                RuCaptureScene(handle,out var current)==1&&current.Generation==0&&current.Uid==scene.Uid);
            if(accessible==1)return;
            if(accessible==-2||!inputAllowed()||!SameTextScene(scene))throw new TextSceneChangedException();
            if(accessible!=0&&(accessible!=2||value>0x7e))throw new TextInputUnavailableException(AccessibleTextInput.Enabled);
            if(textInput.Send(value))return;
            if(value>0x7e)throw new TextInputUnavailableException(AccessibleTextInput.Enabled);
        }
        textInput.Dispose();
        // Characters outside ASCII are entered through Compose. ASCII characters become individual
        // keystrokes.
        if(value>0x7e){Compose(value,scene);return;}
        char c=(char)value;bool shift=char.IsUpper(c);
        // Paired by position, so a shifted symbol becomes its base key plus Shift. For example,
        // '?' at index 19 becomes '/'.
        const string shifted="1234567890-=[];'`,./\\",plain="!@#$%^&*()_+{}:\"~<>?|";
        int shiftedIndex=plain.IndexOf(c);if(shiftedIndex>=0){c=shifted[shiftedIndex];shift=true;}
        int code=SymbolKey(char.ToLowerInvariant(c));if(code==0)return;
        // Shift is pressed only if neither Shift key is already held, and the finally block
        // releases it even if a stroke throws.
        bool temporarilyShift=shift&&!held.Contains(42)&&!held.Contains(54);
        if(temporarilyShift)TextKeyCode(scene,42,1);
        try{TextKeyCode(scene,code,1);TextKeyCode(scene,code,0);}
        finally{if(temporarilyShift)TextKeyCode(scene,42,0);}
    }

    // Any held modifiers are restored around the operation.
    const int keyLeftShift=42,keyRightShift=54,keyLeftCtrl=29,keyRightCtrl=97,keyLeftAlt=56,keyRightAlt=100,keyLeftSuper=125,keyRightSuper=126,keyEnter=28,keyU=22;
    /// <summary>
    /// Lifts every held modifier, types Ctrl+Shift+U, the code point in lowercase hex and then
    /// Enter, and re-presses the lifted modifiers afterwards. Example: U+00E9 types "e9". The
    /// finally block also releases U, Shift, Ctrl or Enter if an exception left one down.
    /// </summary>
    private void Compose(uint scalar,Scene scene)
    {
        void Key(int code,int down)=>TextKeyCode(scene,code,down);
        int[] modifiers=[keyLeftCtrl,keyRightCtrl,keyLeftShift,keyRightShift,keyLeftAlt,keyRightAlt,keyLeftSuper,keyRightSuper];
        List<int> released=[];
        foreach(int modifier in modifiers)
            if(held.Contains(modifier)){released.Add(modifier);Key(modifier,0);}
        try
        {
            Key(keyLeftCtrl,1);Key(keyLeftShift,1);Key(keyU,1);Key(keyU,0);Key(keyLeftShift,0);Key(keyLeftCtrl,0);
            string digits=scalar.ToString("x",System.Globalization.CultureInfo.InvariantCulture);
            for(int i=0;i<digits.Length;i++){int code=SymbolKey(digits[i]);Key(code,1);Key(code,0);}
            Key(keyEnter,1);Key(keyEnter,0);
            Thread.Sleep(35);
        }
        finally
        {
            foreach(int code in new[]{keyU,keyLeftShift,keyLeftCtrl,keyEnter})if(held.Contains(code))Key(code,0);
            foreach(int modifier in released)Key(modifier,1);
        }
    }

    /// <summary>
    /// ASCII below 128 is looked up in four keyboard rows, and the code is the row base plus the
    /// position. For example, 'q' gives 16 and 'a' gives 30. The symbol&lt;128 test stops larger
    /// values from matching after truncation to char. Keysyms 0xffbe–0xffc7 map to 59–68, the
    /// switch covers other named keys, and 0 means unmapped.
    /// </summary>
    private static int SymbolKey(ulong symbol)
    {
        const string digits="1234567890-=",upper="qwertyuiop[]",middle="asdfghjkl;'`",lower="zxcvbnm,./";
        int[] bases={2,16,30,44};uint c=(uint)symbol;
        for(int i=0;i<4;i++)
        {
            string row=i==0?digits:i==1?upper:i==2?middle:lower;
            int at=row.IndexOf((char)c);if(at>=0&&symbol<128)return bases[i]+at;
        }
        uint f=unchecked((uint)symbol-0xffbeu);if(symbol>=0xffbe&&symbol<=0xffc7)return 59+(int)f;
        return symbol switch{0xffc8=>87,0xffc9=>88,0x20=>57,0x5c=>43,0xff08=>14,0xff09=>15,0xff0d=>28,0xff1b=>1,
            0xffe1=>42,0xffe2=>54,0xffe3=>29,0xffe4=>97,0xffe9=>56,0xffea=>100,0xffeb=>125,0xffec=>126,
            0xff50=>102,0xff51=>105,0xff52=>103,0xff53=>106,0xff54=>108,0xff55=>104,0xff56=>109,0xff57=>107,0xff63=>110,0xffe5=>58,
            0xffff=>111,_=>0};
    }

    /// <summary>
    /// Clears local key state and tells the service to release input with protected access off. The
    /// result is ignored and the connection stays open.
    /// </summary>
    internal void Release() { textInput.Dispose();accessibleText.Dispose();held.Clear();if(handle!=IntPtr.Zero)_=RuCaptureInput(handle,(int)InputOp.ReleaseInput,0,0,0,0,out _); }
    /// <summary>
    /// Zeroing the handle makes a second call, and any later Release, skip the native call.
    /// </summary>
    public void Dispose()
    {
	        textInput.Dispose();accessibleText.Dispose();
        if(handle!=IntPtr.Zero){held.Clear();RuCaptureClose(handle);handle=IntPtr.Zero;}
    }

    /// <summary>
    /// Field order and the fixed 32-character Name must match the native layout filled by
    /// RuCaptureInfo. The low bit of Transform marks a quarter-turn rotation.
    /// </summary>
    private struct Display
    {
        public int X;
        public int Y;
        public uint Width;
        public uint Height;
        public uint Primary;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)]
        public string Name;
        public int LogicalX;
        public int LogicalY;
        public uint LogicalWidth;
        public uint LogicalHeight;
        public uint Transform;
        public uint LayoutKnown;
    }

    /// <summary>
    /// CheckScene treats Generation 0 as the owner desktop, 3 as another user and higher values as
    /// a desktop still starting. A nonzero Protected flag needs permission.
    /// </summary>
    internal struct Scene
    {
        public uint Magic;
        public uint Version;
        public uint Operation;
        public int Error;
        public uint Count;
        public uint Width;
        public uint Height;
        public uint Bytes;
        public uint Protected;
        public uint Uid;
        public uint Generation;
    }
}
