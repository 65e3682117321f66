/*
 * Runs an end-to-end test of a real `Runtime` in a fresh temporary directory. It sets a permanent
 * password, shares a folder holding one file, and installs an owner-approval callback that counts
 * its calls and denies. After the runtime reports ready, it runs the pending-authentication
 * scenarios. Next, a viewer must decode one video frame using only the password. Then, with
 * `XDG_SESSION_TYPE` set to wayland, a file-only viewer must list the shared file without
 * preparing the desktop or asking for screen permission. Any failure throws, each passed phase
 * prints a PASS line, and the finally block restores the environment variable and deletes the
 * directory.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

public static class RuntimeIntegrationTest {
  public static void Run() {
    var parent = Path.Combine(Path.GetTempPath(), "soldelin-runtime-" + Guid.NewGuid().ToString("N"));
    // Saved so the finally block can put it back even when a phase throws.
    var oldSession = Environment.GetEnvironmentVariable("XDG_SESSION_TYPE");
    try {
      using var profile = new Profile(parent, false);
      using var runtime = new Runtime(parent, false);
      using var ready = new ManualResetEvent(false);
      // The test runs only when the runtime's registration route is the laboratory one, and throws
      // otherwise.
      if (!runtime.Config.Routes.Registration.Laboratory) throw new Exception("Private authority required");
      runtime.SetAccess("RuntimePassword458", true);
      var access = runtime.AccessPolicy;
      access.FileRoot = Path.Combine(parent, "share");
      Directory.CreateDirectory(access.FileRoot);
      File.WriteAllText(Path.Combine(access.FileRoot, "allowed.txt"), "owned laboratory content");
      // File requests are not confirmed, so the file-only phase needs no owner answer. The changed
      // policy only takes effect through `SetPolicy`.
      access.ConfirmFiles = false;
      runtime.SetPolicy(access);
      var prompts = 0;
      // Every owner-approval request is counted and answered with every flag false. Later checks
      // require the count to stay zero, which shows the password alone was enough.
      runtime.Approve = (_, __) => { Interlocked.Increment(ref prompts); return Task.FromResult(new AccessDecision(false, false, false, false, false, false)); };
      // The wait below is released only when the status string equals this exact ready text.
      runtime.Status = value => { if (value == "Готов") ready.Set(); };
      runtime.Start();
      // Registration with the host gets 10 seconds.
      if (!ready.WaitOne(10_000)) throw new Exception("Application host registration deadline");
      PendingAuthentication(runtime);
      {
      // `finishing` is set after success, so faults raised while the viewer is disposed do not
      // overwrite the result.
      bool finishing = false; Exception? failure = null; bool decoded = false; VideoCodec? decoder = null;
      using (var first = new ManualResetEvent(false))
      using (var viewer = new ViewerDesktopSession(runtime.Identity.Id, runtime.Config.Routes, runtime.Config.Root, _ => Task.FromResult("RuntimePassword458".ToCharArray()), false, Runtime.Capabilities, null, null, 0, false, null, "735601151")) {
      viewer.Faulted += e => { if (!finishing) { failure = e; first.Set(); } };
      viewer.EncodedVideo += (kind, data, pts, key) => {
        if (decoded) return;
        // The decoder is made on the first packet, sized to the first monitor of the desktop info
        // and built for the codec kind of that packet.
        var monitor = viewer.DesktopInfo!.Monitors[0]; decoder ??= new VideoCodec(false, monitor.Width, monitor.Height, 20, kind);
        // The timestamp is cast with `unchecked`, so a large unsigned value wraps instead of
        // throwing.
        decoder.Input(data, unchecked((long)pts)); long width; bool changed;
        // The first frame that decodes to a non-null output ends the phase. The decoder is freed,
        // and `decoded` makes later packets return at once.
        if (decoder.Output(out width, out changed) is not null) { decoded = true; decoder.Dispose(); decoder = null; first.Set(); }
      };
      // A timeout of 15 seconds or a recorded fault throws, with the fault as the inner exception.
      viewer.Start(); if (!first.WaitOne(15_000) || failure is not null) throw new Exception("Application permanent-password first image", failure);
      // Success also needs zero approval prompts and control rights granted.
      if (prompts != 0 || !viewer.CanControl) throw new Exception("Explicit password-only policy not honored");
      Console.WriteLine("PASS actual runtime: permanent password + authorized X11 first frame"); finishing = true; }
      }
      // Drops the first viewer's host session before the environment switch, so the next phase
      // starts with no connection.
      runtime.DisconnectAll();
      Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", "wayland");
      // Desktop preparation is counted and refused, and the count must stay zero for a file-only
      // connection.
      var portalPrompts = 0; runtime.PrepareDesktop = () => { Interlocked.Increment(ref portalPrompts); return Task.FromResult(false); };
      using (var listed = new ManualResetEvent(false))
      using (var viewer = new ViewerDesktopSession(runtime.Identity.Id, runtime.Config.Routes, runtime.Config.Root, _ => Task.FromResult("RuntimePassword458".ToCharArray()), false, Runtime.Capabilities, null, null, 0, true, null, "735601152"))
      using (var files = new FileTransferClient(viewer.SendFile)) {
      var found = false; Exception? failure = null; bool finishing = false;
      // Any entry named allowed.txt sets `found`, and any listing releases the wait, so an empty
      // listing fails on `found`.
      files.Directory += (_, entries) => { foreach (var entry in entries) found |= entry.Name == "allowed.txt"; listed.Set(); };
      files.Failed += message => { failure = new IOException(message); listed.Set(); };
      viewer.FileMessage += files.Receive;
      // The root listing is asked for only once the viewer is connected, using an empty path.
      viewer.Connected += () => files.List("", false);
      viewer.Faulted += e => { if (!finishing) { failure = e; listed.Set(); } };
      viewer.Start(); if (!listed.WaitOne(12_000) || failure is not null || !found) throw new Exception("Application file-only listing", failure);
      // Besides no desktop preparation, the portal must not be ready and the earlier approval
      // counter must still be zero.
      if (portalPrompts != 0 || PortalAccess.Ready || prompts != 0) throw new Exception("File-only request acquired screen permission");
      Console.WriteLine("PASS actual runtime: encrypted file-only connection without Wayland screen permission"); finishing = true; }
    }
      finally {
      Environment.SetEnvironmentVariable("XDG_SESSION_TYPE", oldSession);
      if (Directory.Exists(parent)) Directory.Delete(parent, true);
    }
  }

  /// <summary>
  /// Polls the condition every 20 ms against a `TickCount64` deadline and throws with the message
  /// once the deadline passes.
  /// </summary>
  private static void Wait(Func<bool> condition, string message, int milliseconds = 10_000) {
    var deadline = Environment.TickCount64 + milliseconds;
    while (!condition()) {
      if (Environment.TickCount64 >= deadline) throw new Exception(message);
      Thread.Sleep(20);
    }
  }

  /// <summary>
  /// Starts four viewers whose password callbacks return one shared, never-completed task, so
  /// authentication stays pending. Interlocked counters record prompts, connections, video packets,
  /// file messages and host incoming notices. The check is that none of these attempts gets data or
  /// an incoming-viewing value.
  /// </summary>
  private static void PendingAuthentication(Runtime runtime) {
    string incoming = "";
    int notices = 0, connected = 0, video = 0, files = 0;
    // `RunContinuationsAsynchronously` keeps the sessions' continuations off the thread that
    // completes `held` in the finally block.
    var held = new TaskCompletionSource<char[]>(TaskCreationOptions.RunContinuationsAsynchronously);
    // Keeps the latest incoming value and counts notices. Cancelled or failed attempts must add a
    // notice but leave the value empty.
    runtime.Incoming = value => { Volatile.Write(ref incoming, value); Interlocked.Increment(ref notices); };
    ViewerDesktopSession Create(bool fileMode, Func<string, Task<char[]>> password) {
      var session = new ViewerDesktopSession(runtime.Identity.Id, runtime.Config.Routes, runtime.Config.Root, password, false,
        Runtime.Capabilities, null, null, 0, fileMode, null, "735601153");
      session.Connected += () => Interlocked.Increment(ref connected);
      session.EncodedVideo += (_, __, ___, ____) => Interlocked.Increment(ref video);
      session.FileMessage += _ => Interlocked.Increment(ref files);
      return session;
    }
    int firstAsked = 0, secondAsked = 0, wrongAsked = 0, fileAsked = 0;
    Task<char[]> Held(string _) { Interlocked.Increment(ref firstAsked); return held.Task; }
    Task<char[]> HeldTwo(string _) { Interlocked.Increment(ref secondAsked); return held.Task; }
    // The first call gives a wrong password, and every later call waits on `held`, so a second
    // call shows that the host refused and asked again.
    Task<char[]> WrongThenHeld(string _) => Interlocked.Increment(ref wrongAsked) == 1
      ? Task.FromResult("IncorrectPassword160".ToCharArray()) : held.Task;
    Task<char[]> HeldFile(string _) { Interlocked.Increment(ref fileAsked); return held.Task; }

    using var pending = Create(false, Held);
    using var concurrent = Create(false, HeldTwo);
    using var recovering = Create(false, WrongThenHeld);
    using var fileOnly = Create(true, HeldFile);
    try {
      pending.Start();
      Wait(() => Volatile.Read(ref firstAsked) > 0, "First pending password prompt");
      concurrent.Start();
      // Two attempts are pending at the same time here.
      Wait(() => Volatile.Read(ref secondAsked) > 0, "Concurrent pending password prompt");
      var noticesBeforeCancel = Volatile.Read(ref notices);
      // Disposing cancels the pending attempt, and the host must then send a notice without
      // reporting screen viewing.
      pending.Dispose(); pending.WaitStopped(3_000);
      Wait(() => Volatile.Read(ref notices) > noticesBeforeCancel, "Cancelled host attempt finished");
      if (Volatile.Read(ref incoming) != "") throw new Exception("A pending password attempt was reported as screen viewing");
      recovering.Start();
      Wait(() => Volatile.Read(ref wrongAsked) >= 2, "Wrong password was refused and requested again");
      fileOnly.Start();
      Wait(() => Volatile.Read(ref fileAsked) > 0, "File-only password remains pending");
      var noticesBeforeWrongExit = Volatile.Read(ref notices);
      recovering.Dispose(); recovering.WaitStopped(3_000);
      Wait(() => Volatile.Read(ref notices) > noticesBeforeWrongExit, "Wrong-password attempt finished");
      // Waits past five seconds, so any late delivery of frames, files or connection events would
      // be counted before the final check.
      Thread.Sleep(5_200);
      if (pending.Active || concurrent.Active || recovering.Active || fileOnly.Active ||
          Volatile.Read(ref connected) != 0 || Volatile.Read(ref video) != 0 || Volatile.Read(ref files) != 0 || Volatile.Read(ref incoming) != "")
        throw new Exception("Pre-authentication attempt obtained data or an active-viewing status");
      Console.WriteLine("PASS actual runtime: concurrent pending passwords, wrong password and cancellation deliver no screen/files or viewing notice after five seconds");
    } finally {
      // Completes `held` with null so any code awaiting a password finishes. Then every session is
      // disposed and awaited, and the incoming handler is removed.
      held.TrySetResult(null!);
      pending.Dispose(); concurrent.Dispose(); recovering.Dispose(); fileOnly.Dispose();
      pending.WaitStopped(3_000); concurrent.WaitStopped(3_000); recovering.WaitStopped(3_000); fileOnly.WaitStopped(3_000);
      runtime.DisconnectAll(); runtime.Incoming = null;
    }
  }
}
