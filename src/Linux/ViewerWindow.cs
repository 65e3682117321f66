/*
 * Runs one remote desktop viewing session in a window. It shows the remote screen, forwards local
 * mouse and keyboard input, and hosts chat, annotations, audio, recording and clipboard transfer.
 * Encoded video from session callbacks goes into a bounded queue. A background decoder thread
 * turns it into BGRA pixels and leaves only the newest frame for the UI thread, which copies it
 * into a WriteableBitmap. Local input becomes commands in a second bounded queue, sent in order by
 * a dedicated thread that drops commands made stale by a desktop change (desktopRevision) or a key
 * release sweep (inputEpoch). A one-second timer feeds latency, decode cost and frame rate to
 * AdaptiveVideoQuality and rewrites the session options from its results.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

public sealed class ViewerWindow:Window
{
  /// <summary>
  /// Tags for entries in held, so ReleaseKeys knows which call to replay: ScanModifier marks a scan
  /// code from layout mode, VirtualModifier marks a virtual key sent with the last Key argument
  /// true, and untagged entries are special keys. The low 16 bits keep the code, so scan 0x1E is
  /// stored as 0x2001E.
  /// </summary>
  private const uint ScanModifier=0x20000,VirtualModifier=0x10000;
  /// <summary>
  /// Button bits (1 left, 2 right, 4 middle) pressed locally and not yet released, so ReleaseKeys
  /// can send the matching releases.
  /// </summary>
  private readonly HashSet<uint> heldButtons=new();
  private ComboBox monitors=null!;
  /// <summary>
  /// choosingMonitor silences the monitor selector while UpdateMonitors fills it; physicalKeyboard
  /// switches Key to scan codes; localViewOnly blocks input without changing remote permissions.
  /// </summary>
  private bool choosingMonitor,physicalKeyboard,localViewOnly;
  private readonly AnnotationCanvas annotationCanvas=new(){IsHitTestVisible=false};
  private bool annotationMode,annotationDragging;
  private int annotationX,annotationY;
  private Button annotationButton=null!;
  /// <summary>
  /// Environment.TickCount64 value after which the 200 ms annotation timer removes the last sent
  /// shape from the overlay.
  /// </summary>
  private long annotationExpires;
  /// <summary>
  /// Holds at most 128 pending commands; when it is full, SendInput drops non-critical input and
  /// ends the session for critical input.
  /// </summary>
  private readonly BlockingCollection<InputCommand> inputCommands=new(128);
  private Thread? inputSender;
  /// <summary>
  /// Snapshot counter for queued input: ReleaseKeys and StopInputSender raise it, and the sender
  /// skips non-release commands captured under an older value and stops waiting on their
  /// preparation.
  /// </summary>
  private long inputEpoch=1;
  private readonly TextBlock clipboardTextNotice=new(){IsVisible=false,TextWrapping=TextWrapping.Wrap};
  /// <summary>
  /// 0 automatic, 1 high quality, 2 speed, 3 custom, matching the ViewMenu entries; the adaptive
  /// timer only acts in mode 0.
  /// </summary>
  private int qualityMode;
  private readonly TextBlock viewerIdentity=Ui.Text("");
  private readonly TextBlock statistics=Ui.Text("",12);
  private Button reconnect;
  /// <summary>
  /// Counters and timestamp from the previous statistics tick, so UpdateStatistics can show
  /// per-second rates.
  /// </summary>
  private long sampledBytes,sampledFrames,sampledAt=Stopwatch.GetTimestamp();
  private ViewerScale scaleMode;
  private Grid? viewportContent;
  private ScrollViewer? viewportScroll;
  private readonly RemoteCursorCanvas remoteCursor=new(){IsHitTestVisible=false};
  private DispatcherTimer cursorTimer=null!;
  /// <summary>
  /// Starts at -1 so the first cursor tick treats whatever revision the session reports as a
  /// change.
  /// </summary>
  private long cursorRevision=-1;
  /// <summary>
  /// Set after the first presented frame so the Thumbnail event fires once per window.
  /// </summary>
  private bool thumbnailSaved;
  /// <summary>
  /// Guards recording because EncodedVideo pushes from the session's callback thread while the UI
  /// thread starts and stops it.
  /// </summary>
  private readonly object recordGate=new();
  private SessionRecording? recording;
  private Button recordButton=null!;
  /// <summary>
  /// Guards audioOutput between AudioFrame callbacks and UI-side start and stop.
  /// </summary>
  private readonly object audioGate=new();
  private AudioOutput? audioOutput;
  private bool soundEnabled=true;
  private readonly string targetId;
  private ChatPanel chat;
  private readonly ViewerDesktopSession session;
  private readonly Runtime runtime;
  private readonly PeerPasswordChoice passwordChoice;
  private readonly Image image=new(){Stretch=Stretch.Uniform,Focusable=true};
  private readonly TextBlock state=Ui.Text("Подключение…");
  private readonly TextBlock banner=Ui.Text("");
  /// <summary>
  /// Up to 32 encoded frames waiting for the decoder; if the decoder falls that far behind,
  /// EncodedVideo disposes the session.
  /// </summary>
  private readonly BlockingCollection<Frame> queue=new(32);
  private readonly Thread decoderThread;
  private DesktopInfo? desktop;
  private WriteableBitmap? bitmap;
  /// <summary>
  /// updateQueued is read and written under the pixels lock so at most one Present is posted at a
  /// time.
  /// </summary>
  private bool closed,updateQueued,connectionFailed;
  /// <summary>
  /// Newest decoded frame not yet shown; a newer frame replaces it, so intermediate frames are
  /// skipped when the UI thread lags.
  /// </summary>
  private byte[]? latest;
  private int latestW,latestH;
  /// <summary>
  /// desktopRevision rises on every Desktop event, presentedRevision is the revision of the image
  /// on screen (0 after a monitor switch), and InputEnabled requires both to match so clicks are
  /// never mapped onto an outdated image.
  /// </summary>
  private long desktopRevision,presentedRevision,latestRevision;
  private readonly object pixels=new();
  private readonly AdaptiveVideoQuality adaptive=new();
  private readonly DispatcherTimer adaptiveTimer;
  /// <summary>
  /// Milliseconds spent on the last input frame, written by the decoder thread and read by the
  /// adaptive timer through Volatile.
  /// </summary>
  private double decodeCost;
  /// <summary>
  /// motionAt is when the decoder last saw a changed picture and serves as the motion signal when
  /// the host reports no content counter. adaptiveContent starts at -1 so the first reported
  /// counter counts as a change.
  /// </summary>
  private long motionAt,latencyAt,adaptiveFrames,adaptiveContent=-1,adaptiveAt=Stopwatch.GetTimestamp();
  private bool adaptiveConfigured;
  private readonly HashSet<uint> held=new();
  public event Action<DesktopInfo>? RemoteReady;
  public event Action<byte[]>? Thumbnail;
  /// <summary>
  /// Everything is wired before Opened calls session.Start, so no session event can fire against an
  /// unbuilt window. The decoder and input threads start here and are stopped only in Closed.
  /// </summary>
  public ViewerWindow(Runtime runtime,string target,Func<ClipboardPacket,Task> receiveClipboard)
  {
    this.runtime=runtime;
    Ui.Window(this,"Подключение к "+target,1120,760);
    passwordChoice=new PeerPasswordChoice(runtime,target);
    session=runtime.Viewer(target,Password,false,false);
    session.Connected+=()=>passwordChoice.Connected(session);
    runtime.ClipboardUi?.Attach(session);
    session.AuthenticatorProvider=error=>AuthenticatorWindow.Request(this,error);
    var options=session.Options;
    // Starting options: audio on, 20 fps, custom quality 35, 500 kbit/s, VP8 preferred; the
    // adaptive timer later rewrites quality, fps and bitrate while in automatic mode.
    options.Audio=true;options.Fps=20;options.Quality=3;options.CustomQuality=35;
    options.VideoBitrateKbps=500;options.PreferredCodec=VideoKind.Vp8;
    session.SetOptions(options);
    chat=new ChatPanel(text=>session.SendChat(text),()=>chat.IsVisible=false){IsVisible=false};
    targetId=target;
    var toolbar=BuildToolbar(target);
    adaptiveTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
    adaptiveTimer.Tick+=(_,_)=>
    {
      // Adaptation pauses until the session is active and a desktop is known, and stays off
      // whenever a manual quality mode is chosen.
      if(!session.Active||desktop==null||qualityMode!=0)return;
      // Configured once per automatic period with the current monitor size; SetQuality clears the
      // flag so a later return to automatic configures again.
      if(!adaptiveConfigured)
      {
        var monitor=desktop.Monitors[desktop.Current];
        adaptive.Configure(session.IsDirect,monitor.Width,monitor.Height);
        adaptiveConfigured=true;
      }
      var now=Stopwatch.GetTimestamp();
      var frames=session.ReceivedFrames;
      var content=session.HostContentChanges;
      var pending=session.PendingRoundTripMilliseconds;
      // A negative host counter means the host does not report content changes, so motion falls
      // back to the decoder seeing a changed frame within the last two seconds.
      var changed=content>=0&&content>adaptiveContent;
      var moving=content>=0?changed:now-Interlocked.Read(ref motionAt)<Stopwatch.Frequency*2;
      // While a round trip has been pending over 1500 ms, that pending time is passed as the
      // latency and the sample counts as fresh, so a stalled link lowers quality without waiting
      // for a reply.
      var stalled=pending>1500;
      // Elapsed time is floored at 0.1 s to keep the rate finite; 30 new frames over 1.5 s give a
      // rate of 20.
      var seconds=Math.Max(0.1,(now-adaptiveAt)/(double)Stopwatch.Frequency);
      var rate=(frames-adaptiveFrames)/seconds;
      // Queue delay is estimated as queued frames times decode cost, with at least 1 ms per frame:
      // 5 frames at 8 ms give 40.
      var reconfigure=adaptive.Sample(stalled?pending:session.RoundTripMilliseconds,Volatile.Read(ref decodeCost),
        queue.Count*Math.Max(1d,Volatile.Read(ref decodeCost)),moving,rate,frames>adaptiveFrames|changed,
        session.HostVideoCostMilliseconds,stalled||session.RoundTripSampleTimestamp!=latencyAt,
        session.HostVideoSendMilliseconds,session.HostVideoBudgetLimited);
      adaptiveFrames=frames;adaptiveContent=content;adaptiveAt=now;
      latencyAt=session.RoundTripSampleTimestamp;
      // The adaptive frame rate never exceeds the session's MaxAutoFps.
      var fps=Math.Min(session.Options.MaxAutoFps,adaptive.Fps);
      // Options are resent only when Sample asks for it or the quality or fps differs, not on
      // every tick; errors land in the status line through Try.
      if(reconfigure||session.Options.CustomQuality!=adaptive.Percent||session.Options.Fps!=fps)
      {
        var value=session.Options;
        value.CustomQuality=adaptive.Percent;value.Fps=fps;value.VideoBitrateKbps=adaptive.BitrateKbps;
        Try(()=>session.SetOptions(value));
      }
      banner.Text=adaptive.NetworkLimited?"Качество временно снижено из-за задержек в сети.":
        session.CanControl?"Управление разрешено":"Только просмотр";
    };
    adaptiveTimer.Start();
    // The quality monitor line starts in the state saved in user preferences.
    statistics.IsVisible=UiPreferences.Load().ShowQualityMonitor;
    reconnect=Ui.Button("Подключиться ещё раз",()=>
    {
      // Reconnecting opens a fresh window with a new session for the same target, joined to the main
      // window like the first, then closes this one.
      var next=new ViewerWindow(runtime,targetId,receiveClipboard);
      // A window owned by MainWindow hands the new one to Join; otherwise it is shown under the
      // same owner, or unowned.
      if(Owner is MainWindow main)main.Join(next,targetId);else if(Owner is Window owner)next.Show(owner);else next.Show();
      Close();
    },false);
    reconnect.IsVisible=false;
    // Refreshes the statistics every second; returning false once the window is closed ends the
    // timer.
    DispatcherTimer.Run(()=>
    {
      if(closed)return false;
      UpdateStatistics();
      return true;
    },TimeSpan.FromSeconds(1));
    var dock=new DockPanel();
    DockPanel.SetDock(toolbar,Dock.Top);
    dock.Children.Add(toolbar);
    var status=new Border{Padding=new Thickness(12,6),
      Child=Ui.Stack(statistics,state,banner,clipboardTextNotice,reconnect)};
    DockPanel.SetDock(status,Dock.Bottom);
    dock.Children.Add(status);
    DockPanel.SetDock(chat,Dock.Right);
    dock.Children.Add(chat);
    dock.Children.Add(new Border{Background=Brushes.Black,Child=BuildViewport()});
    Content=dock;
    // Progress arrives off the UI thread; during approval with password checks throttled, a longer
    // explanation replaces the stage text.
    session.Progress+=stage=>Dispatcher.UIThread.Post(()=>
      state.Text=stage==ConnectionStage.Approval&&session.PasswordThrottled?
        "Проверка пароля временно заблокирована после неудачных попыток. Владелец может подтвердить этот запрос на удалённом устройстве.":
        Stage(stage));
    session.Desktop+=value=>
    {
      // A new desktop description may change the monitor size, so any recording with the old
      // dimensions is stopped. The revision is raised on the session thread before posting, so the
      // decoder and input sender discard old work at once.
      if(desktop!=null)StopRecording();
      desktop=value;
      Interlocked.Increment(ref desktopRevision);
      Dispatcher.UIThread.Post(()=>
      {
        // UI-side reset for the new desktop: release held input, cancel a drag, refresh title and
        // monitor list, and reapply the scale for the new size.
        ReleaseKeys();
        CancelAnnotationGesture();
        Title=value.User+"@"+value.Host+" · РуЭкран";
        UpdateMonitors(value);
        viewerIdentity.Text=value.User+"@"+value.Host;
        ToolTip.SetTip(viewerIdentity,viewerIdentity.Text+"\nID "+MainWindow.FormatId(targetId));
        ApplyScale(scaleMode);
        RemoteReady?.Invoke(value);
      });
    };
    // connectionFailed keeps the Ended handler from replacing the error text.
    session.Faulted+=ex=>Dispatcher.UIThread.Post(()=>
    {
      connectionFailed=true;
      state.Text="Не удалось подключиться: "+ex.Message;
      reconnect.IsVisible=true;
    });
    session.Ended+=_=>Dispatcher.UIThread.Post(()=>
    {
      passwordChoice.Dispose();
      StopRecording();
      StopAudio();
      if(!connectionFailed)state.Text="Соединение завершено";
      image.IsEnabled=false;
      reconnect.IsVisible=true;
      chat.End();
    });
    // Runs on the session's callback thread. Every frame goes to an active recording before the
    // queue. Sizes are rounded down to even numbers, so 1366×767 is decoded as 1366×766.
    session.EncodedVideo+=(kind,data,pts,key)=>
    {
      var info=session.DesktopInfo;
      if(info==null)return;
      var monitor=info.Monitors[info.Current];
      var revision=Interlocked.Read(ref desktopRevision);
      lock(recordGate)recording?.Push(kind,data,pts,key);
      // A full queue means the decoder cannot keep up, and the session is disposed rather than
      // blocking the network thread.
      if(!closed&&!queue.TryAdd(new Frame{Kind=kind,Data=data,Pts=pts,
        Width=monitor.Width&~1,Height=monitor.Height&~1,Revision=revision}))
        session.Dispose();
    };
    session.AudioFormat+=StartAudio;
    session.AudioFrame+=packet=>{lock(audioGate)audioOutput?.Push(packet);};
    // Audio and recording stop as soon as their permissions are withdrawn.
    session.PermissionsChanged+=()=>
    {
      if(!session.HasPermission(3))StopAudio();
      if(!session.HasPermission(6))StopRecording();
    };
    // Incoming clipboard data is handed to the caller's handler on the UI thread.
    session.Clipboard+=value=>Dispatcher.UIThread.Post(async()=>await receiveClipboard(value));
    session.Chat+=text=>Dispatcher.UIThread.Post(()=>
    {
      chat.Append(desktop?.User??"Собеседник",text);
      chat.IsVisible=true;
    });
    session.ControlChanged+=enabled=>Dispatcher.UIThread.Post(()=>
      banner.Text=enabled?"Управление разрешено":"Только просмотр");
    // Annotation mode takes moves first; plain moves are non-critical, so a full input queue drops
    // them.
    image.PointerMoved+=(_,e)=>
    {
      if(AnnotationMove(e)||!InputEnabled)return;
      if(Position(e.GetPosition(image),out var x,out var y))
        SendInput(()=>session.Mouse(0u,x,y),critical:false);
    };
    image.PointerPressed+=(_,e)=>
    {
      image.Focus();
      if(AnnotationDown(e))return;
      if(!InputEnabled||!Position(e.GetPosition(image),out var x,out var y))return;
      // Mouse command word: bits 0–2 hold the action (1 press, 2 release, 3 wheel, 0 move) and the
      // button bit is shifted left by 3, so a right press is 1|2<<3 = 17 and its release 18.
      uint button=e.GetCurrentPoint(image).Properties.PointerUpdateKind switch
      {
        PointerUpdateKind.LeftButtonPressed=>1u,PointerUpdateKind.RightButtonPressed=>2u,
        PointerUpdateKind.MiddleButtonPressed=>4u,_=>0u
      };
      if(button!=0)
      {
        heldButtons.Add(button);
        // A move to the pointer position is sent before the press so the press lands where the
        // user clicked.
        SendInput(()=>{session.Mouse(0u,x,y);session.Mouse(1u|button<<3,0,0);});
      }
      e.Handled=true;
    };
    image.PointerReleased+=(_,e)=>
    {
      if(AnnotationUp(e)||!InputEnabled)return;
      uint button=e.GetCurrentPoint(image).Properties.PointerUpdateKind switch
      {
        PointerUpdateKind.LeftButtonReleased=>1u,PointerUpdateKind.RightButtonReleased=>2u,
        PointerUpdateKind.MiddleButtonReleased=>4u,_=>0u
      };
      if(button!=0)
      {
        heldButtons.Remove(button);
        SendInput(()=>session.Mouse(2u|button<<3,0,0),release:true);
      }
      e.Handled=true;
    };
    image.PointerWheelChanged+=(_,e)=>
    {
      if(InputEnabled)
        SendInput(()=>session.Mouse(3u,Math.Clamp((int)e.Delta.X,-10,10),Math.Clamp((int)e.Delta.Y,-10,10)),
          critical:false);
      e.Handled=true;
    };
    // In text mode typed characters go as text; a lone space is not sent here. The event is marked
    // handled in every case.
    image.TextInput+=(_,e)=>
    {
      if(InputEnabled&&!physicalKeyboard&&!string.IsNullOrEmpty(e.Text)&&e.Text!=" ")
        SendInput(()=>session.Text(e.Text));
      e.Handled=true;
    };
    image.KeyDown+=(_,e)=>Key(e,true);
    image.KeyUp+=(_,e)=>Key(e,false);
    // Keys and buttons held when focus leaves would never see their release locally, so they are
    // released remotely here.
    Deactivated+=(_,_)=>{ReleaseKeys();CancelAnnotationGesture();};
    decoderThread=new Thread(Decode){IsBackground=true,Name="Video decoder"};
    decoderThread.Start();
    StartInputSender();
    Opened+=(_,_)=>session.Start();
    // Shutdown order: the closed flag first so both threads bail out, then session and input
    // sender stop, then CompleteAdding ends the decoder loop, which gets up to 2 s to finish
    // before its bitmap is disposed.
    Closed+=(_,_)=>
    {
      closed=true;
      passwordChoice.Dispose();
      adaptiveTimer.Stop();
      session.Dispose();
      StopInputSender();
      StopRecording();
      StopAudio();
      queue.CompleteAdding();
      decoderThread.Join(2000);
      bitmap?.Dispose();
    };
  }
  /// <summary>
  /// Input needs remote control rights, local view-only off, and a presented image from the current
  /// desktop revision.
  /// </summary>
  private bool InputEnabled=>session.CanControl&&!localViewOnly&&
    presentedRevision>0&&presentedRevision==Interlocked.Read(ref desktopRevision);
  /// <summary>
  /// Labels read "Экран n · W×H"; the selector is hidden for a single monitor, and choosingMonitor
  /// stops the selection change from asking the session to switch.
  /// </summary>
  private void UpdateMonitors(DesktopInfo info)
  {
    choosingMonitor=true;
    try
    {
      var labels=new string[info.Monitors.Length];
      for(var i=0;i<labels.Length;i++){var m=info.Monitors[i];labels[i]="Экран "+(i+1)+" · "+m.Width+"×"+m.Height;}
      monitors.ItemsSource=labels;
      monitors.SelectedIndex=info.Current;
      monitors.IsVisible=labels.Length>1;
    }
    finally{choosingMonitor=false;}
  }
  /// <summary>
  /// Returns true only for the confirm button; closing the dialog any other way gives the default
  /// false.
  /// </summary>
  private async Task<bool> ConfirmRestart()
  {
    var dialog=new Window{WindowStartupLocation=WindowStartupLocation.CenterOwner};
    Ui.Window(dialog,"Перезапуск компьютера",520,300);
    var buttons=new WrapPanel{Orientation=Orientation.Horizontal};
    buttons.Children.Add(Ui.Button("Отмена",()=>dialog.Close(false),false));
    buttons.Children.Add(Ui.Button("Перезапустить",()=>dialog.Close(true),true));
    dialog.Content=Ui.Dialog(Ui.Stack(Ui.Text("Перезапустить удалённый компьютер?",21,true),
      Ui.Text("Соединение прервётся. Сохраните открытые документы. Для подключения после перезапуска нужен постоянный пароль и разрешённый доступ к экрану входа.")),
      buttons);
    return await dialog.ShowDialog<bool>(this);
  }
  /// <summary>
  /// The epoch is raised first so queued presses and moves are discarded, then releases are queued
  /// with release:true, which lets them pass the sender's staleness checks. Both sets are cleared
  /// even when control has been lost.
  /// </summary>
  private void ReleaseKeys()
  {
    Interlocked.Increment(ref inputEpoch);
    foreach(var key in held)
    {
      if(!session.CanControl)continue;
      SendInput(()=>{if((key&ScanModifier)!=0)session.ScanKey(key&ushort.MaxValue,false);
                     else session.Key(key&ushort.MaxValue,false,false,(key&VirtualModifier)!=0);},
                release:true);
    }
    held.Clear();
    foreach(var button in heldButtons)
    {
      if(!session.CanControl)continue;
      SendInput(()=>session.Mouse(2u|button<<3,0,0),release:true);
    }
    heldButtons.Clear();
  }
  /// <summary>
  /// Enabling requires annotation rights, disabling is always allowed; held input is released
  /// because annotation mode stops forwarding pointer input.
  /// </summary>
  private void SetAnnotationMode(bool enabled)
  {
    if(enabled&&!session.CanAnnotate)
    {
      state.Text="Выделение доступно при управлении рабочим столом.";
      return;
    }
    ReleaseKeys();
    annotationMode=enabled;
    ToolTip.SetTip(annotationButton,enabled?"Завершить выделение":"Выделить на экране: рамка или указатель");
    annotationButton.Background=enabled?Ui.Accent:Brushes.Transparent;
    image.Cursor=enabled?new Cursor(StandardCursorType.Cross):Cursor.Default;
    CancelAnnotationGesture();
  }
  /// <summary>
  /// Clear is sent with all numeric fields zero.
  /// </summary>
  private void ClearAnnotation()
  {
    CancelAnnotationGesture();
    if(session.CanAnnotate)
      Try(()=>session.SendAnnotation(new DesktopAnnotation(AnnotationKind.Clear,0,0,0,0,0,0,0)));
  }
  private void AddAnnotationAction(WrapPanel bar)
  {
    annotationButton=Icons.Tool("highlight",
      "Выделить на экране: рамка или указатель",()=>SetAnnotationMode(!annotationMode));
    bar.Children.Add(annotationButton);
    // Every 200 ms the shown shape is removed once it expires and no drag is running, and the
    // overlay is cleared whenever annotation rights are gone.
    DispatcherTimer.Run(()=>
    {
      if(closed)return false;
      if(annotationCanvas.Shape!=null&&Environment.TickCount64>=annotationExpires&&!annotationDragging)
        annotationCanvas.Set(null);
      if(!session.CanAnnotate)
      {
        CancelAnnotationGesture();
        annotationCanvas.Set(null);
      }
      return true;
    },TimeSpan.FromMilliseconds(200));
  }
  private void CancelAnnotationGesture()
  {
    annotationDragging=false;
    // AnnotationDown subscribes on each drag, so unsubscribing here keeps handlers from piling up.
    image.PointerCaptureLost-=AnnotationCaptureLost;
    annotationCanvas.Set(null);
  }
  private void AnnotationCaptureLost(object? sender,PointerCaptureLostEventArgs e)
  {
    annotationDragging=false;
    annotationCanvas.Set(null);
  }
  /// <summary>
  /// Builds the shape from the drag start and the current remote point, made relative to the
  /// monitor origin and normalized by its size. A drag under 5 px on both axes, or one that
  /// normalizes to zero width or height, becomes a Point at the current position: start (100,100)
  /// to (103,102) is a point.
  /// </summary>
  private DesktopAnnotation AnnotationShape(int x,int y)
  {
    var info=desktop!;var monitor=info.Monitors[info.Current];
    var startX=DesktopAnnotation.Normalize(Math.Min(annotationX,x)-monitor.X,monitor.Width);
    var startY=DesktopAnnotation.Normalize(Math.Min(annotationY,y)-monitor.Y,monitor.Height);
    var endX=DesktopAnnotation.Normalize(Math.Max(annotationX,x)-monitor.X,monitor.Width);
    var endY=DesktopAnnotation.Normalize(Math.Max(annotationY,y)-monitor.Y,monitor.Height);
    if((Math.Abs(annotationX-x)<5&&Math.Abs(annotationY-y)<5)||startX==endX||startY==endY)
    {
      startX=DesktopAnnotation.Normalize(x-monitor.X,monitor.Width);
      startY=DesktopAnnotation.Normalize(y-monitor.Y,monitor.Height);
      return new DesktopAnnotation(AnnotationKind.Point,info.Current,monitor.Width,monitor.Height,
        startX,startY,startX,startY);
    }
    return new DesktopAnnotation(AnnotationKind.Rectangle,info.Current,monitor.Width,monitor.Height,
      startX,startY,endX,endY);
  }
  /// <summary>
  /// In annotation mode every press is consumed so none reaches the remote machine. Right button
  /// clears the remote annotation; left button starts a drag and captures the pointer.
  /// </summary>
  private bool AnnotationDown(PointerPressedEventArgs e)
  {
    if(!annotationMode)return false;
    e.Handled=true;
    if(!InputEnabled||!session.CanAnnotate)return true;
    if(e.GetCurrentPoint(image).Properties.PointerUpdateKind==PointerUpdateKind.RightButtonPressed)
    {
      CancelAnnotationGesture();
      Try(()=>session.SendAnnotation(new DesktopAnnotation(AnnotationKind.Clear,0,0,0,0,0,0,0)));
      return true;
    }
    if(e.GetCurrentPoint(image).Properties.PointerUpdateKind==PointerUpdateKind.LeftButtonPressed&&
      Position(e.GetPosition(image),out annotationX,out annotationY))
    {
      annotationDragging=true;
      image.PointerCaptureLost+=AnnotationCaptureLost;
      e.Pointer.Capture(image);
      annotationCanvas.Set(AnnotationShape(annotationX,annotationY));
    }
    return true;
  }
  private bool AnnotationMove(PointerEventArgs e)
  {
    if(!annotationMode)return false;
    e.Handled=true;
    if(annotationDragging&&InputEnabled&&session.CanAnnotate&&
      Position(e.GetPosition(image),out var x,out var y))
    {
      annotationCanvas.Set(AnnotationShape(x,y));
    }
    return true;
  }
  /// <summary>
  /// Only a left release ends the drag. The shape stays on screen for 10 s only if
  /// TrySendAnnotation accepts it; any other end cancels the gesture and drops capture.
  /// </summary>
  private bool AnnotationUp(PointerReleasedEventArgs e)
  {
    if(!annotationMode)return false;
    e.Handled=true;
    if(e.GetCurrentPoint(image).Properties.PointerUpdateKind!=PointerUpdateKind.LeftButtonReleased)return true;
    if(annotationDragging&&InputEnabled&&session.CanAnnotate&&
      Position(e.GetPosition(image),out var x,out var y))
    {
      var shape=AnnotationShape(x,y);
      annotationDragging=false;
      image.PointerCaptureLost-=AnnotationCaptureLost;
      e.Pointer.Capture(null);
      if(session.TrySendAnnotation(shape))
      {
        annotationCanvas.Set(shape);
        annotationExpires=Environment.TickCount64+10000;
      }
      else annotationCanvas.Set(null);
    }
    else
    {
      CancelAnnotationGesture();e.Pointer.Capture(null);
    }
    return true;
  }
  /// <summary>
  /// One thread sends all input, so commands reach the session in the order they were queued.
  /// </summary>
  private void StartInputSender()
  {
    inputSender=new Thread(()=>
    {
      foreach(var command in inputCommands.GetConsumingEnumerable())
      {
        if(closed)return;
        try
        {
          // Preparation (the clipboard work before a paste) is polled every 25 ms for up to 16 s.
          // The command is abandoned without error if the window closes or the epoch changes, and
          // a timeout shows in the status line.
          if(command.Prepare!=null)
          {
            var deadline=Environment.TickCount64+16000;
            while(!command.Prepare.IsCompleted)
            {
              if(closed||command.Epoch!=Interlocked.Read(ref inputEpoch))break;
              if(Environment.TickCount64>=deadline)
                throw new TimeoutException("Не удалось подготовить файлы к вставке.");
              Thread.Sleep(25);
            }
            if(!command.Prepare.IsCompleted)continue;
            // Rethrows a failed preparation, which reaches the status line through the catch
            // below.
            command.Prepare.GetAwaiter().GetResult();
          }
          // Without control nothing is sent. Releases are otherwise always sent so remote keys and
          // buttons do not stay down, while other commands are dropped under view-only or when
          // their desktop revision or epoch is out of date.
          if(!session.CanControl||!command.Release&&
            (localViewOnly||command.Desktop!=Interlocked.Read(ref desktopRevision)||
             command.Epoch!=Interlocked.Read(ref inputEpoch)))
          {
            continue;
          }
          command.Send();
        }
        catch(Exception error)
        {
          Dispatcher.UIThread.Post(()=>{if(!closed)state.Text=error.Message;});
        }
      }
    }){IsBackground=true,Name="SoldeLin ordered input"};
    inputSender.Start();
  }
  /// <summary>
  /// The desktop revision and epoch are captured when the command is queued, not when it is sent.
  /// </summary>
  private void SendInput(Action action,Task? prepare=null,bool release=false,bool critical=true)
  {
    if(closed)return;
    var command=new InputCommand{Send=action,Prepare=prepare,Release=release,
      Desktop=Interlocked.Read(ref desktopRevision),
      Epoch=Interlocked.Read(ref inputEpoch)};
    if(inputCommands.TryAdd(command))return;
    // A critical command that cannot be queued ends the session, because silently losing a press
    // or release would leave the remote state wrong.
    if(critical)
    {
      session.Dispose();
      state.Text="Отправка управления остановилась. Подключитесь снова.";
    }
  }
  /// <summary>
  /// Raising the epoch aborts any preparation wait, CompleteAdding ends the consuming loop, and the
  /// join is capped at 1 s.
  /// </summary>
  private void StopInputSender()
  {
    Interlocked.Increment(ref inputEpoch);
    inputCommands.CompleteAdding();
    if(inputSender?.IsAlive==true)inputSender.Join(1000);
  }
  private void Key(KeyEventArgs e,bool down)
  {
    if(!InputEnabled)return;
    // On key down, Ctrl+V (by key or physical position) or Shift+Insert first asks ClipboardUi to
    // prepare, and the key is held in the queue until that task completes.
    var prepare=down&&((e.Key==Avalonia.Input.Key.V||e.PhysicalKey==PhysicalKey.V)&&e.KeyModifiers.HasFlag(KeyModifiers.Control)||
      e.Key==Avalonia.Input.Key.Insert&&e.KeyModifiers.HasFlag(KeyModifiers.Shift))?
      runtime.ClipboardUi?.BeforePaste(session):null;
    // Layout mode sends scan codes for every mapped physical key and swallows the event, so no
    // TextInput follows.
    if(physicalKeyboard)
    {
      var scan=KeyboardLayout.Scan(e.PhysicalKey);
      if(scan!=0)
      {
        SendInput(()=>session.ScanKey(scan,down),prepare,release:!down);
        if(down)held.Add(ScanModifier|scan);else held.Remove(ScanModifier|scan);
      }
      e.Handled=true;return;
    }
    // Special keys are sent by their mapped code in both directions and tracked untagged in held.
    var special=KeyMap.Special(e.Key);
    if(special!=0)
    {
      SendInput(()=>session.Key(special,down),prepare,release:!down);
      if(down)held.Add(special);else held.Remove(special);
      e.Handled=true;return;
    }
    var vk=KeyMap.Virtual(e.Key);
    // Virtual keys are sent only with Ctrl, Alt or Meta, or when the same key was pressed that
    // way, so its release still goes after the modifier is let go. Plain keys stay unhandled and
    // arrive through TextInput.
    if(vk!=0&&((e.KeyModifiers&(KeyModifiers.Control|KeyModifiers.Alt|KeyModifiers.Meta))!=0||held.Contains(VirtualModifier|vk)))
    {
      SendInput(()=>session.Key(vk,down,false,true),prepare,release:!down);
      if(down)held.Add(VirtualModifier|vk);else held.Remove(VirtualModifier|vk);
      e.Handled=true;
    }
  }
  /// <summary>
  /// Manual video dialog with ranges 10–100 %, 1–30 fps and 128–5000 kbit/s in steps of 64.
  /// Applying turns off automatic quality and fps; a SetOptions error stays in the dialog, and the
  /// result is true only after a successful apply.
  /// </summary>
  private async Task<bool> CustomVideo()
  {
    var options=session.Options;
    var dialog=new Window{WindowStartupLocation=WindowStartupLocation.CenterOwner};
    Ui.Window(dialog,"Качество изображения",520,560);
    var clarity=new NumericUpDown{Minimum=10,Maximum=100,Increment=1,Value=options.CustomQuality,FormatString="0"};
    var frames=new NumericUpDown
      {Minimum=1,Maximum=30,Increment=1,Value=options.Fps,FormatString="0"};
    var bitrate=new NumericUpDown{Minimum=128,Maximum=5000,Increment=64,
      Value=options.VideoBitrateKbps>0?options.VideoBitrateKbps:500,FormatString="0"};
    var codec=new ComboBox{ItemsSource=new[]{"VP8","VP9"},
      SelectedIndex=options.PreferredCodec==VideoKind.Vp9?1:0};
    var error=Ui.Text("");
    var buttons=new WrapPanel{Orientation=Orientation.Horizontal};
    buttons.Children.Add(Ui.Button("Отмена",()=>dialog.Close(false),false));
    buttons.Children.Add(Ui.Button("Применить",()=>
    {
      try
      {
        var value=session.Options;
        value.AutomaticQuality=value.AutomaticFps=false;
        value.Quality=0;
        value.CustomQuality=(int)(clarity.Value??35);
        value.Fps=(int)(frames.Value??20);
        value.VideoBitrateKbps=(int)(bitrate.Value??500);
        value.PreferredCodec=codec.SelectedIndex==1?VideoKind.Vp9:VideoKind.Vp8;
        session.SetOptions(value);
        dialog.Close(true);
      }
      catch(Exception ex)
      {
        error.Text=ex.Message;
      }
    },true));
    dialog.Content=Ui.Dialog(Ui.Stack(Ui.Text("Качество изображения",22,true),
      Ui.Text("На слабом соединении уменьшите чёткость и частоту кадров."),Ui.Text("Чёткость, %"),clarity,
      Ui.Text("Кадров в секунду"),frames,Ui.Text("Ограничение трафика, кбит/с"),bitrate,
      Ui.Text("Видеокодек"),codec,error),buttons);
    return await dialog.ShowDialog<bool>(this);
  }
  /// <summary>
  /// Fits the window to the remote monitor plus 100 px of height for the bars and 310 px of width
  /// for visible chat, capped by the screen's working area (1280×820 without one). A 1920×1080
  /// monitor on a 1920×1040 work area gives 1920×1040.
  /// </summary>
  private void FitWindow()
  {
    if(desktop==null)return;
    WindowState=WindowState.Normal;
    var monitor=desktop.Monitors[desktop.Current];
    var working=Screens.ScreenFromWindow(this)?.WorkingArea;
    Width=Math.Min(working?.Width??1280,monitor.Width+(chat.IsVisible?310:0));
    Height=Math.Min(working?.Height??820,monitor.Height+100);
  }
  private void ShareTextNotice(string message)
  {
    clipboardTextNotice.Text=message;
    clipboardTextNotice.IsVisible=true;
  }
  /// <summary>
  /// Text sharing needs input enabled, DesktopAccess of 0, permission 2 and the clipboard option
  /// on.
  /// </summary>
  private bool CanShareText=>InputEnabled&&
    session.DesktopAccess==0&&session.HasPermission(2)&&
    session.Options.Clipboard;
  /// <summary>
  /// Conditions are checked on open, on click and again inside the background send, because
  /// permissions can change while the dialog is open. The UTF-8 copy is cleared after sending, the
  /// text box is emptied on close, and the sending flag blocks double clicks.
  /// </summary>
  private async Task ShareText()
  {
    if(!CanShareText)
    {
      ShareTextNotice("Для передачи текста нужны управление и общий буфер обмена на рабочем столе.");
      return;
    }
    clipboardTextNotice.IsVisible=false;
    var dialog=new Window{WindowStartupLocation=WindowStartupLocation.CenterOwner};
    Ui.Window(dialog,"Передать текст в буфер",620,480);
    var text=new TextBox{AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,
      MinHeight=210,MaxLength=65536,Watermark="Введите или вставьте текст"};
    var error=Ui.Text("");
    var sending=false;
    var send=Ui.Button("Передать в буфер",async()=>
    {
      if(sending)return;
      if(!CanShareText)
      {
        error.Text="Доступ изменился. Проверьте разрешения подключения.";
        return;
      }
      var message=text.Text??"";
      if(message.Length==0)
      {
        error.Text="Сначала введите текст.";
        return;
      }
      var bytes=System.Text.Encoding.UTF8.GetBytes(message);
      message=null;
      sending=true;
      text.IsEnabled=false;
      try
      {
        await Task.Run(()=>
        {
          if(!CanShareText)throw new IOException("Доступ изменился. Текст не отправлен.");
          session.SendClipboard(bytes);
        });
        text.Text="";
        ShareTextNotice("Текст отправлен. Вставьте его в нужное окно на удалённом компьютере.");
        dialog.Close();
        image.Focus();
      }
      catch(Exception ex) when(ex is IOException or InvalidOperationException or UnauthorizedAccessException)
      {
        error.Text=ex.Message;
      }
      finally
      {
        Array.Clear(bytes);
        sending=false;
        text.IsEnabled=true;
      }
    },true);
    dialog.Content=Ui.Dialog(Ui.Stack(Ui.Text("Передать текст в буфер",22,true),
      Ui.Text("Текст заменит содержимое буфера обмена на удалённом компьютере. Затем вставьте его в нужное окно. В терминале обычно используется Ctrl+Shift+V.",13,false),
      text,error),send);
    dialog.Closed+=(_,_)=>text.Text="";
    await dialog.ShowDialog(this);
  }
  private Control BuildToolbar(string target)
  {
    var toolbar=new WrapPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(10,4)};
    toolbar.Children.Add(Icons.Brand(24));
    toolbar.Children.Add(Icons.Tool("full","Полный экран",
      ()=>WindowState=WindowState==WindowState.FullScreen?WindowState.Normal:WindowState.FullScreen));
    var shield=Icons.Glyph("shield");
    ToolTip.SetTip(shield,"Защищённое соединение");
    toolbar.Children.Add(shield);
    viewerIdentity.Text=MainWindow.FormatId(target);
    viewerIdentity.MaxWidth=220;
    viewerIdentity.MaxLines=1;
    viewerIdentity.TextTrimming=TextTrimming.CharacterEllipsis;
    toolbar.Children.Add(viewerIdentity);
    monitors=new ComboBox{MinWidth=140,MaxWidth=205,IsVisible=false};
    // Programmatic selection changes are ignored. presentedRevision goes to 0 so input stays off
    // until a frame of the new monitor is shown.
    monitors.SelectionChanged+=(_,_)=>
    {
      if(!choosingMonitor&&desktop!=null&&monitors.SelectedIndex>=0&&
        monitors.SelectedIndex!=desktop.Current)
      {
        ReleaseKeys();
        presentedRevision=0;
        Try(()=>session.SwitchMonitor(monitors.SelectedIndex));
      }
    };
    toolbar.Children.Add(monitors);
    AddAnnotationAction(toolbar);
    toolbar.Children.Add(Icons.Tool("audio","Включить или отключить звук",ToggleAudio));
    toolbar.Children.Add(Icons.Tool("chat","Чат",()=>chat.IsVisible=!chat.IsVisible));
    toolbar.Children.Add(Popup("actions","Действия",ActionsMenu));
    toolbar.Children.Add(Popup("screen","Настройки изображения",ViewMenu));
    toolbar.Children.Add(Popup("keyboard","Клавиатура",KeyboardMenu));
    recordButton=Icons.Tool("record","Запись сеанса",async()=>await ToggleRecording());
    toolbar.Children.Add(recordButton);
    toolbar.Children.Add(Icons.Tool("close","Закрыть сеанс",Close));
    // Uniform spacing for all toolbar items, plus a fixed 38×36 transparent style for buttons.
    foreach(var child in toolbar.Children)
    {
      child.Margin=new Thickness(0,0,3,0);child.VerticalAlignment=VerticalAlignment.Center;
      if(child is Button button){button.Width=38;button.Height=button.MinHeight=36;button.Padding=new Thickness(8);button.Background=Brushes.Transparent;}
    }
    return toolbar;
  }
  /// <summary>
  /// The button is captured by its own click handler so the menu opens anchored to it; the menu is
  /// built fresh each time so checkmarks reflect current state.
  /// </summary>
  private Button Popup(string glyph,string title,Func<ContextMenu> items)
  {
    Button? button=null;
    button=Icons.Tool(glyph,title,()=>items().Open(button!));
    return button;
  }
  /// <summary>
  /// A null selected gives a plain item; any value makes it a checkbox item in that state.
  /// </summary>
  private static MenuItem Item(string title,Action action,bool? selected=null,bool enabled=true)
  {
    var item=new MenuItem{Header=title,IsEnabled=enabled};
    if(selected!=null){item.ToggleType=MenuItemToggleType.CheckBox;item.IsChecked=selected.Value;}
    item.Click+=(_,_)=>action();
    return item;
  }
  private static ContextMenu Menu(params Control[] controls)=>new(){ItemsSource=controls};
  /// <summary>
  /// Errors from SetOptions go to the status line instead of propagating.
  /// </summary>
  private void Change(Action<ViewerOptions> change)
  {
    var options=session.Options;
    change(options);
    Try(()=>session.SetOptions(options));
  }
  /// <summary>
  /// Presets: mode 0 automatic at 35 % / 20 fps / 500 kbit/s, 1 at 80 % / 20 / 1500, 2 at 17 % / 10
  /// / 256, and 35 % / 20 / 500 otherwise. Clearing adaptiveConfigured makes the next automatic
  /// tick reconfigure.
  /// </summary>
  private void SetQuality(int mode)
  {
    qualityMode=mode;
    adaptiveConfigured=false;
    Change(options=>
    {
      options.Quality=0;
      options.AutomaticQuality=options.AutomaticFps=mode==0;
      options.CustomQuality=mode==1?80:mode==2?17:35;
      options.Fps=mode==2?10:20;
      options.VideoBitrateKbps=mode==2?256:mode==1?1500:500;
    });
  }
  /// <summary>
  /// The new state is the opposite of the session's audio option. Turning sound on during an active
  /// session starts output right away with the session's current format.
  /// </summary>
  private void ToggleAudio()
  {
    soundEnabled=!session.Options.Audio;
    Change(value=>value.Audio=soundEnabled);
    if(!soundEnabled)StopAudio();
    else if(session.Active)
    {
      session.GetAudioFormat(out var rate,out var channels);
      StartAudio(rate,channels);
    }
  }
  private ContextMenu ViewMenu()
  {
    var options=session.Options;
    var items=new List<Control>
    {
      Item("Полный экран",()=>WindowState=WindowState==WindowState.FullScreen?WindowState.Normal:WindowState.FullScreen,
        WindowState==WindowState.FullScreen),
      Item("Подогнать окно",FitWindow),new Separator()
    };
    // Each label's index is cast to ViewerScale, so their order follows the enum's numbering.
    var labels=new[]{"Адаптивный","Оригинальный","Уменьшить","Растянуть"};
    for(var i=0;i<labels.Length;i++)
    {
      var mode=(ViewerScale)i;
      items.Add(Item(labels[i],()=>ApplyScale(mode),scaleMode==mode));
    }
    items.Add(new Separator());
    items.Add(Item("Автоматический баланс",()=>SetQuality(0),qualityMode==0));
    items.Add(Item("Высокое качество",()=>SetQuality(1),qualityMode==1));
    items.Add(Item("Оптимизация скорости",()=>SetQuality(2),qualityMode==2));
    items.Add(Item("Своё качество…",async()=>{if(await CustomVideo())qualityMode=3;},qualityMode==3));
    items.Add(new Separator());
    items.Add(Item("Видеокодек: автоматически",()=>Change(v=>v.PreferredCodec=VideoKind.None),
      options.PreferredCodec==VideoKind.None));
    items.Add(Item("VP8",()=>Change(v=>v.PreferredCodec=VideoKind.Vp8),
      options.PreferredCodec==VideoKind.Vp8));
    items.Add(Item("VP9",()=>Change(v=>v.PreferredCodec=VideoKind.Vp9),
      options.PreferredCodec==VideoKind.Vp9));
    items.Add(Item("H.264 — недоступен",()=>{},false,false));
    items.Add(new Separator());
    items.Add(Item("Показывать удалённый курсор",()=>Change(v=>v.ShowCursor=!v.ShowCursor),options.ShowCursor));
    items.Add(Item("Следовать за удалённым курсором",()=>Change(v=>v.FollowCursor=!v.FollowCursor),options.FollowCursor));
    items.Add(Item("Следовать за фокусом удалённого окна",()=>Change(v=>v.FollowWindow=!v.FollowWindow),options.FollowWindow));
    items.Add(Item("Показывать монитор качества",()=>
    {
      statistics.IsVisible=!statistics.IsVisible;
      var pref=UiPreferences.Load();
      pref.ShowQualityMonitor=statistics.IsVisible;
      pref.Save();
    },statistics.IsVisible));
    // Sound and clipboard toggles are enabled only in an active session with the matching
    // permission; account locking after the session needs control rights.
    items.Add(Item("Отключить звук",ToggleAudio,!options.Audio,session.Active&&session.HasPermission(3)));
    items.Add(Item("Отключить буфер обмена",()=>Change(v=>v.Clipboard=!v.Clipboard),
      !options.Clipboard,session.Active&&session.HasPermission(2)));
    items.Add(Item("Заблокировать учётную запись после сеанса",()=>
      Change(v=>v.LockAfter=!v.LockAfter.GetValueOrDefault()),
      options.LockAfter??false,session.CanControl));
    // Privacy mode is offered only with permission 8.
    if(session.HasPermission(8))
    {
      items.Add(Item("Режим конфиденциальности",()=>Change(v=>v.Privacy=!v.Privacy.GetValueOrDefault()),
        options.Privacy??false,session.Active));
    }
    return new ContextMenu{ItemsSource=items};
  }
  /// <summary>
  /// Switching keyboard mode releases held keys first, since held codes are tagged by the mode that
  /// pressed them.
  /// </summary>
  private ContextMenu KeyboardMenu()=>Menu(Item("Ввод текста",()=>{ReleaseKeys();physicalKeyboard=false;image.Focus();},!physicalKeyboard),
    Item("Расположение клавиш",()=>{ReleaseKeys();physicalKeyboard=true;image.Focus();},physicalKeyboard),new Separator(),
    Item("Передать текст в буфер…",async()=>await ShareText(),
      enabled:session.Active&&session.HasPermission(2)));
  /// <summary>
  /// Entries are rebuilt on each open, so enabled states follow current permissions and input
  /// state.
  /// </summary>
  private ContextMenu ActionsMenu()
  {
    var options=session.Options;var items=new List<Control>
    {
      Item("Выделить на экране: рамка или указатель",()=>SetAnnotationMode(!annotationMode),
        annotationMode,session.CanAnnotate),
      Item("Убрать подсветку",ClearAnnotation,enabled:session.CanAnnotate),
      new Separator(),Item("Чат",()=>chat.IsVisible=!chat.IsVisible,chat.IsVisible),
      Item("Настройки изображения",()=>ViewMenu().Open(this)),Item("Клавиатура",()=>KeyboardMenu().Open(this)),
      Item(recording==null?"Запись сеанса":"Остановить запись",async()=>await ToggleRecording(),
        recording!=null,session.Active&&session.HasPermission(6)),
      new Separator(),Item("Передать файлы",()=>new FileWindow(runtime,targetId).Show(this),
        enabled:session.Active&&session.HasPermission(4)),new Separator(),
      Item("Ctrl + Alt + Del",()=>{ReleaseKeys();SendInput(()=>session.Key(100u,false,true));},
        enabled:InputEnabled&&session.SasAvailable),
      Item("Перезапустить удалённое устройство",async()=>
      {
        // Restart needs input enabled and permission 5, and runs only after the user confirms.
        if(InputEnabled&&session.HasPermission(5)&&
          await ConfirmRestart())
        {
          Try(session.RestartRemote);
        }
      },enabled:InputEnabled&&session.HasPermission(5)),
      Item("Заблокировать учётную запись",()=>
      {ReleaseKeys();SendInput(()=>session.Key(101u,false,true));},enabled:InputEnabled)
    };
    // Remote input blocking is offered only with permission 7.
    if(session.HasPermission(7))
    {
      items.Add(Item("Заблокировать ввод на удалённом устройстве",
        ()=>Change(v=>v.BlockInput=!v.BlockInput.GetValueOrDefault()),
        options.BlockInput??false,session.Active));
    }
    items.AddRange(new Control[]{new Separator(),Item("Только просмотр",()=>{ReleaseKeys();localViewOnly=!localViewOnly;},localViewOnly),
      Item("Сделать снимок экрана",async()=>await Screenshot(),enabled:bitmap!=null),
      Item("Обновить",()=>Try(session.RefreshVideo),enabled:session.Active)});
    return new ContextMenu{ItemsSource=items};
  }
  /// <summary>
  /// Rates cover the time since the last sample, floored at 1 ms. Bandwidth is bytes × 8 / seconds
  /// / 1000, so 250 000 bytes in one second show as 2000 kbit/s.
  /// </summary>
  private void UpdateStatistics()
  {
    if(!session.Active)return;
    var time=Stopwatch.GetTimestamp();
    var bytes=session.ReceivedBytes;var frames=session.ReceivedFrames;
    var seconds=Math.Max(0.001,(time-sampledAt)/(double)Stopwatch.Frequency);
    statistics.Text=(session.IsDirect?"Прямое соединение":"Реле "+session.RelayName)+
      " · "+session.Codec+" · "+
      ((frames-sampledFrames)/seconds).ToString("0.#")+" кадр/с · "+
      (((bytes-sampledBytes)*8)/seconds/1000).ToString("0")+" кбит/с · Задержка "+
      session.RoundTripMilliseconds.ToString("0")+" мс";
    sampledAt=time;sampledBytes=bytes;sampledFrames=frames;
  }
  /// <summary>
  /// Uses the bitmap size once a frame exists and the monitor size before that, laid out for the
  /// current scale mode.
  /// </summary>
  private Rect ImageBounds()
  {
    if(desktop==null)return default;
    var monitor=desktop.Monitors[desktop.Current];
    var size=image.Bounds.Size;
    return ViewerGeometry.ImageBounds(size,bitmap?.PixelSize.Width??monitor.Width,
      bitmap?.PixelSize.Height??monitor.Height,scaleMode);
  }
  /// <summary>
  /// The grid stacks image, remote cursor and annotation overlay; both overlays ignore hit testing
  /// so pointer events reach the image. Scrolling stays disabled until ApplyScale picks Original.
  /// </summary>
  private Control BuildViewport()
  {
    viewportContent=new Grid();
    viewportContent.Children.Add(image);
    viewportContent.Children.Add(remoteCursor);
    viewportContent.Children.Add(annotationCanvas);
    annotationCanvas.ImageBounds=ImageBounds;
    remoteCursor.ImageBounds=ImageBounds;
    viewportScroll=new ScrollViewer{Content=viewportContent,HorizontalScrollBarVisibility=
      Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=
      Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
      HorizontalContentAlignment=HorizontalAlignment.Stretch,VerticalContentAlignment=VerticalAlignment.Stretch};
    image.PointerEntered+=(_,_)=>{remoteCursor.LocalPointer=InputEnabled;remoteCursor.InvalidateVisual();};
    image.PointerExited+=(_,_)=>{remoteCursor.LocalPointer=false;remoteCursor.InvalidateVisual();};
    // Every 32 ms the cursor overlay takes the session's cursor shape and position; shapes are
    // fetched only when the overlay has not cached that id.
    cursorTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(32)};
    cursorTimer.Tick+=(_,_)=>
    {
      if(closed||desktop==null)return;
      var monitor=desktop.Monitors[desktop.Current];
      remoteCursor.Monitor=monitor;
      remoteCursor.ShowPointer=session.Options.ShowCursor;
      if(!InputEnabled)remoteCursor.LocalPointer=false;
      var identity=session.CurrentCursorId;
      if(!remoteCursor.Has(identity))
      {
        var shape=session.CursorShape(identity);
        if(shape!=null)remoteCursor.Shape(shape);
      }
      remoteCursor.Selected=identity;
      session.GetCursorPosition(out var x,out var y,out var revision);
      remoteCursor.X=x;remoteCursor.Y=y;
      if(revision!=cursorRevision)
      {
        cursorRevision=revision;
        // Following only applies at original scale while the local pointer is not over the image.
        // When the cursor is within 24 px of a visible edge the view recenters on it: with an 800
        // px wide view at offset 0, a cursor at x 790 moves the offset to 390.
        if(session.Options.FollowCursor&&!remoteCursor.LocalPointer&&scaleMode==ViewerScale.Original)
        {
          var cursorX=x-monitor.X;var cursorY=y-monitor.Y;
          var left=viewportScroll.Offset.X;var top=viewportScroll.Offset.Y;
          var viewport=viewportScroll.Viewport;
          if(cursorX<left+24||cursorX>left+viewport.Width-24||cursorY<top+24||cursorY>top+viewport.Height-24)
          {
            viewportScroll.Offset=new Vector(Math.Max(0,cursorX-viewport.Width/2),
              Math.Max(0,cursorY-viewport.Height/2));
          }
        }
      }
      remoteCursor.InvalidateVisual();
    };
    cursorTimer.Start();
    Closed+=(_,_)=>{cursorTimer.Stop();remoteCursor.Dispose();};
    return viewportScroll!;
  }
  /// <summary>
  /// Original scale fixes the content at monitor size with scrollbars and centering; the other
  /// modes stretch to fit, with Shrink only scaling down. The scroll offset resets each time.
  /// </summary>
  private void ApplyScale(ViewerScale mode)
  {
    scaleMode=mode;
    if(viewportContent==null)return;
    var original=mode==ViewerScale.Original;
    viewportContent.Width=original&&desktop!=null?desktop.Monitors[desktop.Current].Width:double.NaN;
    viewportContent.Height=original&&desktop!=null?desktop.Monitors[desktop.Current].Height:double.NaN;
    viewportScroll!.HorizontalScrollBarVisibility=viewportScroll.VerticalScrollBarVisibility=original?
      Avalonia.Controls.Primitives.ScrollBarVisibility.Auto:Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
    viewportScroll.HorizontalContentAlignment=original?HorizontalAlignment.Center:HorizontalAlignment.Stretch;
    viewportScroll.VerticalContentAlignment=original?VerticalAlignment.Center:VerticalAlignment.Stretch;
    image.Stretch=mode==ViewerScale.Stretch?Stretch.Fill:original?Stretch.None:Stretch.Uniform;
    image.StretchDirection=mode==ViewerScale.Shrink?StretchDirection.DownOnly:StretchDirection.Both;
    viewportScroll.Offset=default;
    annotationCanvas.InvalidateVisual();remoteCursor.InvalidateVisual();
  }
  /// <summary>
  /// Saves the on-screen bitmap as PNG; storage items without a local path are ignored.
  /// </summary>
  private async Task Screenshot()
  {
    if(bitmap==null){state.Text="Изображение ещё не получено.";return;}
    var file=await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      Title="Снимок экрана",SuggestedFileName="РуЭкран-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".png",ShowOverwritePrompt=true
    });
    if(file==null)return;
    var path=file.TryGetLocalPath();
    if(path==null)return;
    try{bitmap.Save(path);}catch(IOException){state.Text="Не удалось сохранить снимок экрана.";}
  }
  /// <summary>
  /// A running recording is stopped instead. Session state and permission are checked again after
  /// the file picker, since the session may end while it is open. The recording uses the same
  /// even-rounded size as decoded frames, and the session is asked to refresh video once recording
  /// starts.
  /// </summary>
  private async Task ToggleRecording()
  {
    lock(recordGate)
    {
      if(recording!=null){StopRecording();return;}
    }
    if(!session.Active||desktop==null||bitmap==null)
    {
      state.Text="Сначала подключитесь к удалённому компьютеру.";return;
    }
    if(!session.HasPermission(6))
    {
      state.Text="Владелец не разрешил запись сеанса.";return;
    }
    var file=await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
    {
      Title="Запись сеанса",SuggestedFileName="РуЭкран-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".webm",
      DefaultExtension="webm",ShowOverwritePrompt=true,
      FileTypeChoices=new[]{new FilePickerFileType("Запись WebM"){Patterns=new[]{"*.webm"}}}
    });
    if(file==null)return;
    var path=file.TryGetLocalPath();
    if(path==null)return;
    try
    {
      if(!session.Active||!session.HasPermission(6))
        throw new IOException("Сеанс завершён или запись запрещена.");
      var monitor=desktop.Monitors[desktop.Current];
      lock(recordGate)recording=new SessionRecording(path,session.Codec,
        monitor.Width&~1,monitor.Height&~1,message=>
      {
        Dispatcher.UIThread.Post(()=>{state.Text=message;StopRecording();});
      });
      ToolTip.SetTip(recordButton,"Остановить запись");
      recordButton.Background=Ui.Accent;
      session.RefreshVideo();
    }
    catch(Exception ex) when(ex is IOException or InvalidOperationException or UnauthorizedAccessException)
    {
      state.Text="Не удалось начать запись. Выберите новый файл в доступной папке.";
    }
  }
  /// <summary>
  /// The recording is taken out under the lock and disposed on the thread pool; the button reset is
  /// posted because this runs from session callbacks too.
  /// </summary>
  private void StopRecording()
  {
    SessionRecording? finished;
    lock(recordGate){finished=recording;recording=null;}
    if(finished!=null)Task.Run(finished.Dispose);
    Dispatcher.UIThread.Post(()=>
    {
      if(recordButton!=null)
      {ToolTip.SetTip(recordButton,"Запись сеанса");recordButton.Background=Brushes.Transparent;}
    });
  }
  /// <summary>
  /// Called from the AudioFormat event and ToggleAudio; a zero rate or channel count, muted sound
  /// or missing permission skips it, and an existing output is replaced.
  /// </summary>
  private void StartAudio(int rate,int channels)
  {
    if(!soundEnabled||closed||!session.HasPermission(3)||rate==0||channels==0)
      return;
    try
    {
      lock(audioGate)
      {
        audioOutput?.Dispose();audioOutput=null;
        audioOutput=new AudioOutput(rate,channels,message=>
          Dispatcher.UIThread.Post(()=>state.Text=message));
      }
    }
    catch(Exception ex) when(ex is IOException or InvalidOperationException or Win32Exception)
    {
      Dispatcher.UIThread.Post(()=>state.Text="Звук недоступен. Проверьте звуковое устройство.");
    }
  }
  private void StopAudio()
  {
    lock(audioGate){audioOutput?.Dispose();audioOutput=null;}
  }
  /// <summary>
  /// Only allowed when Program.RenderTest is set; otherwise it throws.
  /// </summary>
  internal void RenderChat()
  {
    if(!Program.RenderTest)throw new InvalidOperationException("Isolated rendering required");
    chat.Append("Собеседник","Тестовое сообщение");chat.IsVisible=true;
  }
  /// <summary>
  /// Output is zero and the result false when no desktop is known or the point falls outside the
  /// mapped image.
  /// </summary>
  private bool Position(Point p,out int x,out int y)
  {
    x=y=0;var info=desktop;return info!=null&&ViewerGeometry.RemotePoint(p,ImageBounds(),info.Monitors[info.Current],out x,out y);
  }
  private Task<char[]?> Password(string prompt)
  {
    return passwordChoice.Request(this,session,prompt);
  }
  public void SendClipboard(string text)
  {
    if(session.Active&&session.HasPermission(2))
      Try(()=>session.SendClipboard(System.Text.Encoding.UTF8.GetBytes(text)));
  }
  private void Try(Action action){try{action();}catch(Exception ex){state.Text=ex.Message;}}
  /// <summary>
  /// Decoder thread loop. Frames from an old desktop revision are skipped, and the codec is rebuilt
  /// whenever size, codec kind or revision changes. Each output is compared with the previous one
  /// to detect motion, converted to BGRA outside the lock, and stored as the newest frame, with
  /// Present posted only if none is pending. Any failure aborts the session unless the window is
  /// closing.
  /// </summary>
  private void Decode()
  {
    VideoCodec? codec=null;int width=0,height=0;long revision=-1;VideoKind kind=VideoKind.None;
    byte[]? previousImage=null;
    try
    {
      foreach(var frame in queue.GetConsumingEnumerable())
      {
        if(closed)break;
        if(frame.Revision!=Interlocked.Read(ref desktopRevision))continue;
        if(codec==null||frame.Width!=width||frame.Height!=height||kind!=frame.Kind||revision!=frame.Revision)
        {
          codec?.Dispose();width=frame.Width;height=frame.Height;kind=frame.Kind;
          revision=frame.Revision;previousImage=null;
          codec=new VideoCodec(false,width,height,20,kind);
        }
        var decodeTime=Stopwatch.StartNew();
        codec.Input(frame.Data,(long)frame.Pts);
        while(codec.Output(out _,out _) is {} decoded)
        {
          if(previousImage==null||!decoded.AsSpan().SequenceEqual(previousImage))
            Interlocked.Exchange(ref motionAt,Stopwatch.GetTimestamp());
          previousImage=decoded;
          var pixelsForFrame=NativeDesktop.Bgra(decoded,width,height);
          lock(pixels)
          {
            latest=pixelsForFrame;latestW=width;latestH=height;
            latestRevision=revision;
            if(!updateQueued){updateQueued=true;Dispatcher.UIThread.Post(Present);}
          }
        }
        // Decode cost covers input plus all outputs produced by this frame.
        Volatile.Write(ref decodeCost,decodeTime.Elapsed.TotalMilliseconds);
      }
    }
    catch(Exception ex){if(!closed)session.Abort(ex);}
    finally{codec?.Dispose();}
  }
  /// <summary>
  /// Takes the newest frame under the lock and clears updateQueued so the decoder can post again.
  /// Frames from an old revision are dropped, and the bitmap is recreated only when the size
  /// changes.
  /// </summary>
  private void Present()
  {
    byte[]? frame;int width,height;long revision;
    lock(pixels)
    {
      frame=latest;width=latestW;height=latestH;revision=latestRevision;latest=null;updateQueued=false;
    }
    if(closed||frame==null||revision!=Interlocked.Read(ref desktopRevision)) return;
    if(bitmap==null||bitmap.PixelSize.Width!=width||bitmap.PixelSize.Height!=height)
    {
      bitmap?.Dispose();
      bitmap=new WriteableBitmap(new PixelSize(width,height),new Avalonia.Vector(96,96),
        PixelFormat.Bgra8888,AlphaFormat.Opaque);
      image.Source=bitmap;
    }
    // Copied row by row because the locked buffer's RowBytes can exceed width × 4.
    using(var buffer=bitmap.Lock())
    for(var row=0;row<height;row++)
      Marshal.Copy(frame,row*width*4,buffer.Address+row*buffer.RowBytes,width*4);
    image.InvalidateVisual();
    // Matching revisions from here on enable input for this desktop.
    presentedRevision=revision;
    // A single thumbnail fitted within 160×90 with aspect kept and nearest-pixel sampling:
    // 1920×1080 gives 160×90, and 1280×1024 gives height 128, capped to 90 with width 112.
    if(!thumbnailSaved)
    {
      thumbnailSaved=true;
      var thumbWidth=160;var thumbHeight=Math.Max(1,160*height/width);
      if(thumbHeight>90){thumbHeight=90;thumbWidth=Math.Max(1,90*width/height);}
      using(var small=new WriteableBitmap(new PixelSize(thumbWidth,thumbHeight),new Avalonia.Vector(96,96),
        PixelFormat.Bgra8888,AlphaFormat.Opaque))
      {
        using(var buffer=small.Lock())
        {
          var row=new byte[thumbWidth*4];
          for(var y=0;y<thumbHeight;y++)
          {
            for(var x=0;x<thumbWidth;x++)
              Buffer.BlockCopy(frame,(y*height/thumbHeight*width+x*width/thumbWidth)*4,row,x*4,4);
            Marshal.Copy(row,0,buffer.Address+y*buffer.RowBytes,row.Length);
          }
        }
        using(var stream=new MemoryStream())
        {
          small.Save(stream);Thumbnail?.Invoke(stream.ToArray());
        }
      }
    }
    state.Text=(session.IsDirect?"Прямое соединение":"Через реле "+session.RelayName)+
      " · Защищено · "+session.Codec+" · "+width+"×"+height;
  }
  /// <summary>
  /// Stages not listed fall through to the connected text.
  /// </summary>
  private static string Stage(ConnectionStage stage)=>stage switch
  {
    ConnectionStage.Searching=>"Поиск устройства…",ConnectionStage.Connecting=>"Подключение…",
    ConnectionStage.Securing=>"Защита соединения…",ConnectionStage.Password=>"Подтверждение подключения…",
    ConnectionStage.Approval=>"Ожидаем разрешения подключения на удалённом компьютере…",
    ConnectionStage.Video=>"Получение изображения…",_=>"Подключено"
  };
  /// <summary>
  /// One queued input action with its optional preparation task, the desktop revision and epoch
  /// captured at queue time, and whether it is a release that bypasses staleness checks.
  /// </summary>
  private sealed class InputCommand
  {
    internal Action Send=null!;
    internal Task? Prepare;
    internal long Desktop,Epoch;
    internal bool Release;
  }
  /// <summary>
  /// One encoded frame with its even-rounded decode size and the desktop revision it belongs to.
  /// </summary>
  private struct Frame
  {
    public VideoKind Kind;
    public byte[] Data;
    public ulong Pts;
    public int Width,Height;
    public long Revision;
  }
}
