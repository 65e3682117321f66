/*
 * Wraps the native soldelin-portal library and keeps one screen-access session handle shared by
 * the whole process. Start creates a session on a worker thread and waits for it to open. Stop
 * increments a generation counter and cancels any session still opening, so a concurrent Start
 * discards its result and throws OperationCanceledException. The gate lock serializes every native
 * call on the handle, and the operation semaphore allows one Start at a time. Input calls do
 * nothing when there is no session, while Size and Capture throw.
 */
using System.Runtime.InteropServices;

namespace SoldeLin.Linux;

public static class PortalAccess{
    const string Library="soldelin-portal";
    static readonly object gate=new();
    /// <summary>
    /// Stop does not take this semaphore, so it can run during a Start.
    /// </summary>
    static readonly SemaphoreSlim operation=new(1,1);
    static IntPtr handle;
    /// <summary>
    /// Holds the session being waited on, so Stop can cancel it from another thread.
    /// </summary>
    static IntPtr opening;
    static int generation;
    [DllImport(Library)]static extern IntPtr RuPortalCreate();
    [DllImport(Library)]static extern int RuPortalWait(IntPtr p);
    [DllImport(Library)]static extern void RuPortalCancel(IntPtr p);
    [DllImport(Library)]static extern IntPtr RuPortalError();
    [DllImport(Library)]static extern void RuPortalClose(IntPtr p);
    [DllImport(Library)]static extern int RuPortalSize(IntPtr p,out int w,out int h);
    [DllImport(Library)]static extern int RuPortalCanControl(IntPtr p);
    [DllImport(Library)]static extern int RuPortalCapture(IntPtr p,byte[] output,int size,int w,int h);
    [DllImport(Library)]static extern int RuPortalPointer(IntPtr p,int kind,int button,int x,int y);
    [DllImport(Library)]static extern int RuPortalKey(IntPtr p,ulong sym,int down);
    [DllImport(Library)]static extern void RuPortalRelease(IntPtr p);
    [DllImport(Library)]static extern int RuPortalScan(IntPtr p,int code,int down);
    public static bool Ready{get{lock(gate)return handle!=0&&RuPortalSize(handle,out _,out _)==1;}}
    public static bool CanControl{get{lock(gate)return handle!=0&&RuPortalCanControl(handle)==1;}}
    public static async Task Start(){
        await operation.WaitAsync();
        try{
            int epoch;
            lock(gate){
                epoch=generation;
                if(handle!=0){
                    // A live session is reused; a dead one is closed before a new one is created.
                    if(RuPortalSize(handle,out _,out _)==1)return;
                    RuPortalClose(handle);handle=0;
                }
            }
            var (created,error)=await Task.Run<(IntPtr,string?)>(()=>{
                var source=RuPortalCreate();
                if(source==0)return(IntPtr.Zero,Marshal.PtrToStringUTF8(RuPortalError()));
                lock(gate){
                    opening=source;
                    // If Stop ran after the epoch snapshot, it could not see this session, so it
                    // is cancelled here.
                    if(epoch!=generation)RuPortalCancel(source);
                }
                var opened=false;
                try{
                    if(RuPortalWait(source)==1){opened=true;return(source,null);}
                    return(IntPtr.Zero,Marshal.PtrToStringUTF8(RuPortalError()));
                }finally{
                    lock(gate)if(opening==source)opening=0;
                    // Failed or cancelled sessions are closed here; only a successfully opened one
                    // passes to the caller.
                    if(!opened)RuPortalClose(source);
                }
            });
            lock(gate){
                // Stop ran during the wait, so even a successful session is closed and the start
                // reports cancellation.
                if(epoch!=generation){
                    if(created!=0)RuPortalClose(created);
                    throw new OperationCanceledException();
                }
                if(created==0)throw new InvalidOperationException(error??"Доступ к экрану не разрешён.");
                handle=created;
            }
        }finally{
            operation.Release();
        }
    }
    public static void Stop(){
        lock(gate){
            ++generation;
            if(opening!=0)RuPortalCancel(opening);
            if(handle!=0){RuPortalClose(handle);handle=0;}
        }
    }
    public static void Size(out int w,out int h){
        lock(gate){
            w=h=0;
            if(handle==0||RuPortalSize(handle,out w,out h)!=1)throw new InvalidOperationException("Разрешите доступ к экрану в главном окне РуЭкран.");
        }
    }
    public static byte[]Capture(int w,int h){
        lock(gate){
            // The size uses integer math: w=4, h=2 gives 4*2*3/2 = 12 bytes. Holding gate keeps
            // Stop from closing the handle mid-capture.
            var output=new byte[w*h*3/2];
            if(handle==0||RuPortalCapture(handle,output,output.Length,w,h)!=1)throw new InvalidOperationException("Системный доступ к экрану остановлен. Разрешите его снова в главном окне.");
            return output;
        }
    }
    public static void Pointer(int kind,int button,int x,int y){lock(gate)if(handle!=0)RuPortalPointer(handle,kind,button,x,y);}
    public static void Key(ulong sym,int down){lock(gate)if(handle!=0)RuPortalKey(handle,sym,down);}
    public static void Scan(int code,int down){lock(gate)if(handle!=0)RuPortalScan(handle,code,down);}
    public static void Text(uint unicode){
        // Code points below 32 and above 0x10FFFF are ignored.
        if(unicode<32||unicode>0x10ffff)return;
        // Example: 'A' (65) is sent as 65, and U+0416 is sent as 0x01000416; each is pressed, then
        // released.
        var key=unicode<0x100?unicode:unicode|0x01000000UL;
        Key(key,1);Key(key,0);
    }
    public static void Release(){lock(gate)if(handle!=0)RuPortalRelease(handle);}
}
