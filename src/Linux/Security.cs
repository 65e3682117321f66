/*
 * Keeps passwords for connections to a remote ID, buffers file clipboard packets until a handler
 * exists, and checks a promo-code reply. PeerPasswordChoice first looks for a sealed file whose
 * name and 32-byte header come from a SHA-256 over the password authority, the ID and the peer's
 * verified 32-byte key. If there is none, it shows a dialog on the UI thread. A typed password is
 * only staged in memory; Connected writes it to disk, and only while the binding still matches.
 * One lock guards all its state, and Dispose or a successful connection makes later Request calls
 * cancel and closes an open prompt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

// Password handling for requests from paired devices.
internal sealed class PeerPasswordChoice : IDisposable
{
    readonly Runtime runtime;
    readonly string id;
    readonly object gate = new();
    /// <summary>
    /// Password and binding staged by Request when saving was chosen; Connected consumes them and
    /// Clear wipes both.
    /// </summary>
    char[]? pending;
    byte[]? binding;
    /// <summary>
    /// Set by Dispose and by Connected respectively; either one makes Request throw
    /// OperationCanceledException and Ask return null.
    /// </summary>
    bool closed;
    /// <summary>
    /// Set when a cached password was loaded or the save box was ticked on submit; Clear leaves it
    /// alone, and it seeds the checkbox's initial state.
    /// </summary>
    bool remember;
    bool connected;
    /// <summary>
    /// The prompt currently shown, kept so ClosePrompt can close it from any thread.
    /// </summary>
    Window? dialog;
    internal PeerPasswordChoice(Runtime runtime, string id)
    {
        if (!IdentityMessage.ValidId(id)) throw new ArgumentException("ID");
        this.runtime = runtime; this.id = id;
    }
    /// <summary>
    /// Throws IOException until the peer's key is verified, so no cached lookup or save can happen
    /// before verification. A different authority, ID or key gives a different hash and therefore a
    /// different file.
    /// </summary>
    byte[] Bind(ViewerDesktopSession peer)
    {
        var key = peer.VerifiedPeerKey;
        if (key == null || key.Length != 32) throw new IOException("Дождитесь проверки удалённого устройства.");
        return Crypto.Sha256(Encoding.UTF8.GetBytes("soldelin-linux-peer-password-v1\n" +
            runtime.Config.PasswordAuthority(peer.SourceIndex) + "\n" + id + "\n" + Convert.ToBase64String(key)));
    }
    /// <summary>
    /// The file name is the per-ID prefix plus the lowercase hex of the binding, so each ID and key
    /// pair gets its own file. The pw directory is refused if it is a link and is forced to
    /// owner-only access.
    /// </summary>
    string PathFor(byte[] value)
    {
        var path = System.IO.Path.Combine(runtime.ProfilePath, "pw");
        Profile.RejectLink(path);
        Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return System.IO.Path.Combine(path, DevicePrefix(id) + Convert.ToHexString(value).ToLowerInvariant() + ".sealed");
    }
    /// <summary>
    /// Hashing the ID keeps the raw ID out of file names while giving all files of one ID a shared
    /// dot-terminated prefix that Has and Forget match with a wildcard.
    /// </summary>
    static string DevicePrefix(string value)
    {
        if (!IdentityMessage.ValidId(value)) throw new ArgumentException("ID");
        return Convert.ToHexString(Crypto.Sha256(Encoding.UTF8.GetBytes("soldelin-password-device:" + value))).ToLowerInvariant() + ".";
    }
    /// <summary>
    /// Reports a saved password for this ID under any key binding; storage errors count as none.
    /// </summary>
    internal static bool Has(Runtime runtime, string id)
    {
        try
        {
            var directory = System.IO.Path.Combine(runtime.ProfilePath, "pw");
            Profile.RejectLink(directory);
            if (!Directory.Exists(directory)) return false;
            foreach (var file in Directory.EnumerateFiles(directory, DevicePrefix(id) + "*.sealed"))
            {
                Profile.RejectLink(file);
                return true;
            }
            return false;
        }
        catch (Exception e) when (StorageError(e)) { return false; }
    }
    /// <summary>
    /// Deletes every sealed file of this ID. Unlike Has, storage errors reach the caller.
    /// </summary>
    internal static void Forget(Runtime runtime, string id)
    {
        var directory = System.IO.Path.Combine(runtime.ProfilePath, "pw");
        Profile.RejectLink(directory);
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, DevicePrefix(id) + "*.sealed"))
        {
            Profile.RejectLink(file);
            File.Delete(file);
        }
    }
    void Clear()
    {
        if (pending != null) Array.Clear(pending);
        pending = null; Crypto.Clear(binding); binding = null;
    }
    /// <summary>
    /// Errors treated as missing or unreadable storage; any other exception propagates.
    /// </summary>
    static bool StorageError(Exception error) =>
        error is IOException || error is UnauthorizedAccessException || error is System.Security.Cryptography.CryptographicException ||
        error is DecoderFallbackException;
    char[]? Cached(ViewerDesktopSession peer, string? error)
    {
        var wanted = Bind(peer); byte[]? stored = null;
        try
        {
            var path = PathFor(wanted);
            // A non-empty error means the last attempt with this password failed, so the stored
            // file is deleted instead of being offered again.
            if (!string.IsNullOrEmpty(error))
            {
                Profile.RejectLink(path);
                if (File.Exists(path)) File.Delete(path);
                return null;
            }
            stored = SealedFile.Read(path);
            if (stored == null) return null;
            // The file must be the 32-byte binding followed by 1 to 16384 bytes, which is 4096
            // characters at up to 4 UTF-8 bytes each. A header that does not match counts as no
            // saved password.
            if (stored.Length < 33 || stored.Length > 32 + 4096 * 4 || !Crypto.Equal(stored.AsSpan(0, 32).ToArray(), wanted)) return null;
            // The strict decoder throws DecoderFallbackException on invalid bytes, and
            // StorageError turns that into a null result.
            var value = new UTF8Encoding(false, true).GetChars(stored, 32, stored.Length - 32);
            if (value.Length < 1 || value.Length > 4096) { Array.Clear(value); return null; }
            remember = true; return value;
        }
        catch (Exception e) when (StorageError(e)) { return null; }
        finally { Crypto.Clear(wanted); Crypto.Clear(stored); }
    }
    internal async Task<char[]> Request(Window owner, ViewerDesktopSession peer, string? error)
    {
        lock (gate)
        {
            if (closed || connected) throw new OperationCanceledException();
            Clear();
            // The cache is skipped only when the remote reports no permanent password; an unknown
            // (null) state still tries it.
            if (peer.RemoteHasPermanentPassword != false)
            {
                var saved = Cached(peer, error);
                if (saved != null) return saved;
            }
        }
        // The dialog runs outside the lock because Ask takes the gate itself, and Connected or
        // Dispose must be able to take it while the prompt is open.
        var result = await Dispatcher.UIThread.InvokeAsync(async () => await Ask(owner, error,
            peer.RemoteHasPermanentPassword, peer.RemoteOwnerApprovalAvailable));
        if (result == null) throw new OperationCanceledException();
        lock (gate)
        {
            // Checked again because Dispose or Connected may have run while the dialog was open.
            if (closed || connected) { Array.Clear(result); throw new OperationCanceledException(); }
            var path = Bind(peer);
            // Ownership of the hash passes to binding, so it is not cleared here; Connected
            // compares it with a fresh Bind before writing.
            if (remember) { pending = (char[])result.Clone(); binding = path; }
            else
            {
                // Saving not chosen: any file for this binding is removed so an unticked box
                // forgets an earlier saved password.
                try { var file = PathFor(path); Profile.RejectLink(file); if (File.Exists(file)) File.Delete(file); }
                catch (Exception e) when (StorageError(e)) { }
                finally { Crypto.Clear(path); }
            }
            return result;
        }
    }
    /// <summary>
    /// When permanent is false no password field is shown. The window waits for approval, or, when
    /// approval is also false, tells the user the owner must act and shows no animation. Returns
    /// the typed characters, or null on cancel, Escape, or when already closed or connected.
    /// </summary>
    async Task<char[]?> Ask(Window owner, string? error, bool? permanent, bool? approval)
    {
        var entering = permanent != false;
        var waitingApproval = !entering && approval == false;
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        lock (gate)
        {
            if (closed || connected) return null;
            dialog = window;
        }
        SecurityWindow.Protect(runtime, window);
        Ui.Window(window, "Подключение к " + MainWindow.FormatId(id), 520, entering ? 350 : 385);
        // MaxLength matches the 4096-character limit that Cached accepts.
        var password = new TextBox { PasswordChar = '●', MaxLength = 4096, Watermark = "Пароль", IsVisible = entering };
        var save = new CheckBox { Content = "Сохранить пароль", IsChecked = remember };
        var show = new CheckBox { Content = "Показать пароль" };
        show.IsCheckedChanged += (_, __) => password.PasswordChar = show.IsChecked == true ? '\0' : '●';
        var checks = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        checks.Children.Add(save); checks.Children.Add(show);
        var message = Ui.Text(error ?? "", 13);
        message.IsVisible = !string.IsNullOrEmpty(error);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = entering ? HorizontalAlignment.Right : HorizontalAlignment.Center };
        var cancel = Ui.Button("Отмена", () => window.Close(null)); buttons.Children.Add(cancel);
        DispatcherTimer? animation = null;
        Control content;
        if (entering)
        {
            buttons.Children.Add(Ui.Button("Подключиться", () =>
            {
                if (string.IsNullOrEmpty(password.Text))
                {
                    message.Text = "Введите пароль удалённого компьютера.";
                    message.IsVisible = true; password.Focus(); return;
                }
                // The text box is emptied before closing so it does not keep the password;
                // remember changes only on submit.
                remember = save.IsChecked == true; var value = password.Text.ToCharArray();
                password.Text = ""; window.Close(value);
            }, primary: true));
            content = Ui.Stack(Ui.Text("ID " + MainWindow.FormatId(id), 13), Ui.Text("Пароль удалённого компьютера", 13), password, checks, message);
        }
        else
        {
            var all = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 6) };
            for (var i = 0; i < 3; i++) all.Children.Add(new Ellipse { Width = 6, Height = 6, Fill = Ui.Accent, Opacity = .35 });
            // Every 200 ms one of the three dots is fully opaque in turn; for example, ticks 0, 1,
            // 2 light dots 0, 1, 2, and tick 3 lights dot 0 again.
            var animationTick = 0; animation = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            animation.Tick += (_, __) =>
            {
                for (var i = 0; i < 3; i++) all.Children[i].Opacity = i == animationTick % 3 ? 1 : .35;
                animationTick++;
            };
            if (!waitingApproval) animation.Start();
            all.IsVisible = !waitingApproval;
            var title = Ui.Text(waitingApproval ? "Нужно действие владельца" : "Ожидаем разрешения", 21, true);
            title.TextAlignment = TextAlignment.Center;
            var deviceId = Ui.Text("ID " + MainWindow.FormatId(id), 13);
            deviceId.Foreground = Ui.Muted; deviceId.TextAlignment = TextAlignment.Center;
            var body = Ui.Text(waitingApproval
                ? "На удалённом компьютере включён вход только по паролю. Попросите владельца установить постоянный пароль или разрешить подтверждение подключения."
                : "Подтвердите подключение\nна удалённом компьютере.", 14);
            body.Foreground = Ui.Muted; body.TextAlignment = TextAlignment.Center;
            content = new Border { Padding = new Thickness(10, 28, 10, 18), Child = Ui.Stack(deviceId, title, body, all) };
        }
        window.Content = Ui.Dialog(content, buttons);
        window.Opened += (_, __) => { if (entering) password.Focus(); else cancel.Focus(); };
        window.KeyDown += (_, e) =>
        {
            // Enter repeats the connect button's check and submit.
            if (e.Key == Key.Enter && entering)
            {
                e.Handled = true;
                if (string.IsNullOrEmpty(password.Text)) { message.Text = "Введите пароль удалённого компьютера."; message.IsVisible = true; password.Focus(); return; }
                remember = save.IsChecked == true;
                var value = password.Text.ToCharArray(); password.Text = ""; window.Close(value); return;
            }
            if (e.Key != Key.Escape) return;
            e.Handled = true; window.Close(null);
        };
        try { return await window.ShowDialog<char[]?>(owner); }
        finally
        {
            // Stops the timer and unregisters the dialog only if it is still this window, so a
            // newer prompt stays registered.
            animation?.Stop();
            password.Text = ""; lock (gate) if (dialog == window) dialog = null;
        }
    }
    /// <summary>
    /// Marks the session connected so later Requests cancel. The staged password is written only if
    /// the peer still hashes to the same binding, as the binding followed by UTF-8 bytes, which is
    /// the layout Cached reads back. Staged data is wiped whatever happens, and then the prompt is
    /// closed.
    /// </summary>
    internal void Connected(ViewerDesktopSession peer)
    {
        lock (gate)
        {
            // When already closed or the peer is inactive, nothing changes and the staged password
            // stays.
            if (closed || !peer.Active) return;
            connected = true; byte[]? current = null, stored = null, value = null;
            try
            {
                if (pending != null && binding != null)
                {
                    current = Bind(peer);
                    if (Crypto.Equal(current, binding))
                    {
                        value = Encoding.UTF8.GetBytes(pending);
                        stored = new byte[32 + value.Length];
                        Buffer.BlockCopy(binding, 0, stored, 0, 32);
                        Buffer.BlockCopy(value, 0, stored, 32, value.Length);
                        SealedFile.Write(PathFor(binding), stored);
                    }
                }
            }
            catch (Exception e) when (StorageError(e)) { }
            finally { Crypto.Clear(current); Crypto.Clear(value); Crypto.Clear(stored); Clear(); }
        }
        ClosePrompt();
    }
    /// <summary>
    /// Posted to the UI thread; the window is read under the lock and closed only if still visible.
    /// </summary>
    void ClosePrompt() =>
        Dispatcher.UIThread.Post(() => { Window? value; lock (gate) value = dialog; if (value?.IsVisible == true) value.Close(null); });
    /// <summary>
    /// Further requests cancel from now on, and staged secrets are wiped before the prompt closes.
    /// </summary>
    public void Dispose()
    {
        lock (gate) { closed = true; Clear(); }
        ClosePrompt();
    }
}

// File clipboard packets held in a bounded queue until a handler subscribes.
internal sealed class PendingClipboardPackets
{
    readonly object gate = new();
    readonly Queue<byte[]> queue = new();
    /// <summary>
    /// bytes is the total length of the queued packets.
    /// </summary>
    Action<byte[]>? handler; int bytes;
    /// <summary>
    /// Queued packets are replayed in FIFO order into the new handler while the lock is held, so a
    /// concurrent Send cannot overtake them.
    /// </summary>
    internal void Subscribe(Action<byte[]> value)
    {
        lock (gate) { handler += value; while (queue.Count > 0) { var old = queue.Dequeue(); bytes -= old.Length; handler(old); } }
    }
    internal void Unsubscribe(Action<byte[]> value) { lock (gate) handler -= value; }
    /// <summary>
    /// With a handler present, the packet goes straight through without size checks. Otherwise a
    /// copy is queued if it is 1 to 196608 bytes and the queue stays at 8 packets and 1048576 bytes
    /// at most. For example, six queued packets of 170000 bytes (1020000) leave no room for a
    /// 30000-byte seventh, since that makes 1050000.
    /// </summary>
    internal void Send(byte[] value)
    {
        lock (gate)
        {
            if (handler != null) { handler(value); return; }
            if (value == null || value.Length < 1 || value.Length > 3 * 65536 || queue.Count >= 8 || bytes + value.Length > 16 * 65536)
                throw new IOException("Буфер файлов ожидает открытия окна.");
            queue.Enqueue((byte[])value.Clone()); bytes += value.Length;
        }
    }
    /// <summary>
    /// Drops queued packets only; subscribed handlers remain.
    /// </summary>
    internal void Clear() { lock (gate) { queue.Clear(); bytes = 0; } }
}

/// <summary>
/// Accepts a promo reply only when it is valid and free (price 0 kopecks in RUB) and echoes the
/// requested number and device; missing fields default to values that fail these checks. The
/// returned promo_code must be 3 to 64 characters of uppercase letters, digits, underscore or
/// hyphen, and must start with a letter or digit.
/// </summary>
internal static class PromoQuote
{
    internal static string Code(Dictionary<string, object?> reply, string number, string device)
    {
        if (!SoldeLin.Client.AccountJson.Flag(reply, "valid") ||
            SoldeLin.Client.AccountJson.Number(reply, "price_kopecks", -1) != 0 ||
            SoldeLin.Client.AccountJson.Text(reply, "currency", "") != "RUB" ||
            SoldeLin.Client.AccountJson.Text(reply, "number", "") != number ||
            SoldeLin.Client.AccountJson.Text(reply, "device", "") != device)
            throw new InvalidDataException("Ответ промокода относится к другому ID или устройству.");
        var value = SoldeLin.Client.AccountJson.Text(reply, "promo_code", "");
        if (!Regex.IsMatch(value, "^[A-Z0-9][A-Z0-9_-]{2,63}$")) throw new InvalidDataException("Неверный ответ проверки промокода.");
        return value;
    }
}
