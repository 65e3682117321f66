/*
 * Handles per-user storage and local access policy. Profile prepares an owner-only folder that
 * rejects links, takes an exclusive lock file unless attaching, and configures ProtectedData for
 * it. SealedFile stores small ProtectedData-sealed blobs with size caps and an atomic replace.
 * AccessSettings validates, loads, saves and edits the connection password policy in access.sealed
 * through SealedFile. The file also defines two exceptions and AccessibleTextInput, a wrapper over
 * the native portal library that sends text one character at a time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>
/// The profile folder of one user: owner-only, never reached through a link. An owner holds
/// profile.lock exclusively; a GUI attached to the running service shares the folder without it.
/// </summary>
public sealed class Profile : IDisposable
{
    /// <summary>
    /// Holds the profile.lock stream while this instance is the owner; it stays null when attached
    /// and after Dispose.
    /// </summary>
    FileStream? owner;
    public string Path { get; }
    public Profile(string? path, bool attach)
    {
        // The link check runs before creation and again after it, so a link present at either
        // moment is refused.
        Path = System.IO.Path.GetFullPath(path ?? Default);
        RejectLink(Path);
        Directory.CreateDirectory(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        RejectLink(Path);
        // The mode given to CreateDirectory applies only when the folder is created, so 0700 is
        // set again for an existing folder.
        File.SetUnixFileMode(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        if (!attach) Lock();
        ProtectedData.Configure(Path);
    }
    /// <summary>Takes (again) the owner lock; FileShare.None refuses a second owner, in this process or another.</summary>
    internal void Lock()
    {
        var lockPath = System.IO.Path.Combine(Path, "profile.lock"); RejectLink(lockPath);
        owner = new FileStream(lockPath, new FileStreamOptions { Mode = FileMode.OpenOrCreate, Access = FileAccess.ReadWrite,
            Share = FileShare.None, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite });
    }
    /// <summary>The installed owner's profile for that owner, else the per-user folder.</summary>
    public static string Default => InstalledOwner.Current.IsCurrentUser ? InstalledOwner.Current.ProfilePath
        : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "soldelin");
    /// <summary>An existing link is refused; a missing path is left to the caller.</summary>
    public static void RejectLink(string? path)
    {
        if (path != null && new FileInfo(path).LinkTarget != null) throw new IOException("Ссылки в профиле запрещены.");
    }
    /// <summary>
    /// Releases the owner lock; a second call does nothing.
    /// </summary>
    public void Dispose() { owner?.Dispose(); owner = null; }
}

public static class SealedFile
{
    /// <summary>
    /// A missing file gives null. A file over 65536 bytes is refused before decryption is
    /// attempted.
    /// </summary>
    public static byte[]? Read(string path) { Profile.RejectLink(path); if (!File.Exists(path)) return null;
        if (new FileInfo(path).Length > 65536) throw new InvalidDataException("Размер настроек");
        return ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser); }
    /// <summary>
    /// Writes the sealed bytes to a unique 0600 temporary file created with CreateNew and flushed
    /// to disk, then moves it over the target. In every case, the sealed buffer is zeroed and any
    /// leftover temporary file is removed.
    /// </summary>
    public static void Write(string path, byte[] value)
    {
        if (value.Length > 65508) throw new InvalidDataException("Размер сохраняемых настроек превышен.");
        Profile.RejectLink(path);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var sealed_ = ProtectedData.Protect(value, null, DataProtectionScope.CurrentUser);
        try { using (var output = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew,
                Access = FileAccess.Write, Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            { output.Write(sealed_); output.Flush(true); }
            File.Move(temporary, path, true);
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        } finally { CryptographicOperations.ZeroMemory(sealed_); if (File.Exists(temporary)) File.Delete(temporary); }
    }
}

/// <summary>
/// The local connection policy, serialized as JSON with System.Text.Json into access.sealed.
/// </summary>
public sealed class AccessSettings
{
    public string Password { get; set; } = "";
    public string ApprovalMode { get; set; } = "both";
    public string PasswordKinds { get; set; } = "both";
    public bool AllowLoginScreen { get; set; } = true;
    public bool AllowRestart { get; set; } = true;
    public bool AllowControl { get; set; } = true;
    public bool AllowAudio { get; set; } = true;
    public bool AllowRecording { get; set; } = true;
    public bool AllowClipboard { get; set; } = true;
    public bool AllowFiles { get; set; } = true;
    public bool AllowFileWrite { get; set; } = true;
    public bool ConfirmFiles { get; set; } = true;
    public string FileRoot { get; set; } = "";
    /// <summary>
    /// Not serialized; it is a view of ApprovalMode. Setting false selects "password-and-approval",
    /// not the default "both".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool WithoutConfirmation
    {
        get => ApprovalMode == "password"; set => ApprovalMode = value ? "password" : "password-and-approval";
    }
    /// <summary>
    /// A shallow copy is enough because every property is a string or a bool.
    /// </summary>
    public AccessSettings Copy() => (AccessSettings)MemberwiseClone();
    /// <summary>
    /// Needs 8 to 128 characters with at least one letter and one digit, so "abcdefg1" passes and
    /// "abcdefgh" fails.
    /// </summary>
    public static void Validate(string password)
    {
        var letter = false; var digit = false;
        foreach (var c in password) { letter |= char.IsLetter(c); digit |= char.IsDigit(c); }
        if (password.Length < 8 || password.Length > 128 || !letter || !digit)
            throw new ArgumentException("Пароль должен содержать от 8 до 128 символов, буквы и цифры.");
    }
    public void ValidatePolicy()
    {
        if (Password == null || FileRoot == null || Password.Length > 128)
            throw new InvalidDataException("Настройки доступа");
        // An empty password is allowed and means no permanent password is set.
        if (Password.Length > 0) Validate(Password);
        if (ApprovalMode != "both" && ApprovalMode != "password" && ApprovalMode != "approval" &&
            ApprovalMode != "password-and-approval") throw new InvalidDataException("Способ подтверждения подключения");
        if (PasswordKinds != "both" && PasswordKinds != "permanent" && PasswordKinds != "temporary")
            throw new InvalidDataException("Тип пароля подключения");
    }
    internal static AccessSettings Decode(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        var settings = JsonSerializer.Deserialize<AccessSettings>(document.RootElement) ??
            throw new InvalidDataException("Настройки доступа");
        // For JSON that lacks ApprovalMode, the mode is derived from WithoutConfirmation: true
        // gives "password", and anything else gives "password-and-approval".
        if (!document.RootElement.TryGetProperty("ApprovalMode", out _))
            settings.ApprovalMode = document.RootElement.TryGetProperty("WithoutConfirmation", out var bypass) &&
                bypass.ValueKind == JsonValueKind.True ? "password" : "password-and-approval";
        settings.ValidatePolicy();
        return settings;
    }
    public static AccessSettings Load(string profile)
    {
        var bytes = SealedFile.Read(Path.Combine(profile, "access.sealed"));
        if (bytes == null) return new();
        // The decrypted JSON is cleared whether or not decoding succeeds.
        try { return Decode(bytes); } finally { Crypto.Clear(bytes); }
    }
    public void Save(string profile)
    {
        // The policy is validated before serializing, so an invalid state is never written.
        ValidatePolicy();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(this);
        try { SealedFile.Write(Path.Combine(profile, "access.sealed"), bytes); }
        finally { Crypto.Clear(bytes); }
    }
    /// <summary>
    /// A modal dialog for the permanent password. Delete passes an empty string to the runtime.
    /// Save requires both fields to match and to pass Validate. On any error, the dialog shows the
    /// message and stays open.
    /// </summary>
    public static async Task Edit(Window owner, Runtime runtime)
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        SecurityWindow.Protect(runtime, window);
        Ui.Window(window, "Постоянный пароль", 540, 460);
        var password = new TextBox { PasswordChar = '●', Watermark = "Новый постоянный пароль" };
        var repeat = new TextBox { PasswordChar = '●', Watermark = "Повторите пароль" };
        var error = Ui.Text("");
        var actions = new WrapPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
        actions.Children.Add(Ui.Button("Удалить пароль", () => {
            try { runtime.SetPermanentPassword(""); window.Close(); } catch (Exception ex) { error.Text = ex.Message; }
        }));
        actions.Children.Add(Ui.Button("Отмена", window.Close));
        actions.Children.Add(Ui.Button("Сохранить", () => {
            try { if (password.Text != repeat.Text) throw new ArgumentException("Пароли не совпадают.");
                Validate(password.Text ?? ""); runtime.SetPermanentPassword(password.Text); password.Text = repeat.Text = ""; window.Close();
            } catch (Exception ex) { error.Text = ex.Message; }
        }, true));
        window.Content = Ui.Dialog(Ui.Stack(Ui.Text("Постоянный доступ", 24, true),
            Ui.Text(runtime.HasPermanentPassword ? "Постоянный пароль установлен" : "Постоянный пароль не установлен"),
            Ui.Text("Этот пароль защищает подключения к компьютеру. Он не меняет пароль личного кабинета."),
            password, repeat, Ui.Text("Для доступа к экрану входа нужен постоянный пароль. Способ подтверждения подключения выберите в настройках безопасности.", 13),
            error), actions);
        await window.ShowDialog(owner);
    }
}
sealed class TextSceneChangedException : Exception { }
sealed class TextInputUnavailableException : IOException
{
    /// <summary>
    /// configured picks which of the two messages is shown.
    /// </summary>
    internal TextInputUnavailableException(bool configured = false)
        : base(configured
            ? "Это окно не принимает ввод по символам. Смените режим клавиатуры в меню сеанса."
            : "Не удалось ввести текст. Владелец может включить «Совместимый ввод текста» в настройках РуЭкрана.") { }
}

/// <summary>
/// Opens the native handle lazily and retries at most once every 3 s after a failed open.
/// </summary>
sealed class AccessibleTextInput : IDisposable
{
    const string Library = "soldelin-portal";
    IntPtr handle;
    long retryAt;
    internal static bool Enabled => RuAccessibleTextEnabled() == 1;
    internal static void Enable()
    {
        if (RuAccessibleTextEnable() != 1)
            throw new IOException("Не удалось включить совместимый ввод текста. Проверьте настройки специальных возможностей Linux.");
    }
    [System.Runtime.InteropServices.DllImport(Library)] static extern IntPtr RuAccessibleTextOpen();
    [System.Runtime.InteropServices.UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
    delegate int Admission();
    [System.Runtime.InteropServices.DllImport(Library)]
    static extern int RuAccessibleTextScalar(IntPtr handle, uint scalar, Admission admitted);
    [System.Runtime.InteropServices.DllImport(Library)] static extern void RuAccessibleTextClose(IntPtr handle);
    [System.Runtime.InteropServices.DllImport(Library)] static extern int RuAccessibleTextEnabled();
    [System.Runtime.InteropServices.DllImport(Library)] static extern int RuAccessibleTextEnable();
    /// <summary>
    /// Returns 0 without calling native code while no handle can be opened; otherwise it returns
    /// the native result.
    /// </summary>
    internal int Send(uint scalar, Func<bool> admitted)
    {
        if (handle == IntPtr.Zero)
        {
            if (Environment.TickCount64 < retryAt) return 0;
            handle = RuAccessibleTextOpen();
            if (handle == IntPtr.Zero) { retryAt = Environment.TickCount64 + 3000; return 0; }
        }
        // A null delegate or an exception counts as refusal (0), so no managed exception escapes
        // into native code.
        Admission admission = () => { try { return admitted != null && admitted() ? 1 : 0; } catch { return 0; } };
        return RuAccessibleTextScalar(handle, scalar, admission);
    }
    public void Dispose()
    {
        // Closes the handle once and resets it, so the next Send would open a new one.
        if (handle != IntPtr.Zero) { RuAccessibleTextClose(handle); handle = IntPtr.Zero; }
    }
}
