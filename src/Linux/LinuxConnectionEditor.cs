/*
 * Builds the proxy controls from the current global options and turns them back into ProxyOptions.
 * Validate reads the fields, checks them and keeps the result. Save applies the kept options
 * globally, persists them and, when a runtime was given, asks it to reload its network
 * preferences.
 */
using Avalonia.Controls;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>
/// Proxy and port-443 settings of new connections, shown in the settings window and in the
/// connection dialog. Validate checks the fields before anything is saved.
/// </summary>
sealed class LinuxConnectionEditor
{
    readonly Runtime? runtime;
    readonly ComboBox mode, kind;
    readonly TextBox host, port, user, secret;
    readonly CheckBox https;
    ProxyOptions? options;
    internal Control Body { get; }
    internal LinuxConnectionEditor(Window owner, Runtime? runtime)
    {
        this.runtime = runtime;
        ProxyOptions current = WindowsProxy.Options;
        // Index 0 is system, 1 is direct and 2 is manual; any other stored mode also shows as
        // system.
        mode = new ComboBox { ItemsSource = new[] { "Системные настройки", "Без прокси", "Указать прокси вручную" }, SelectedIndex = current.Mode == "manual" ? 2 : current.Mode == "direct" ? 1 : 0 };
        kind = new ComboBox { ItemsSource = new[] { "http", "https", "socks5" }, SelectedItem = current.Kind };
        host = new TextBox { Text = current.Host, Watermark = "Адрес прокси" };
        port = new TextBox { Text = current.Port.ToString(), Watermark = "Порт" };
        user = new TextBox { Text = current.Username, Watermark = "Логин (если нужен)" };
        secret = new TextBox { Text = current.Password, PasswordChar = '●', Watermark = "Пароль прокси" };
        https = new CheckBox { Content = "Использовать только защищённый порт 443", IsChecked = current.HttpsOnly };
        Body = Ui.Stack(mode,
            Ui.Text("Автоматически используются настройки прокси вашей системы. Для сети с ограничениями можно выбрать защищённый порт 443.", 13),
            kind, host, port, user, secret, https);
    }
    /// <summary>
    /// A port field that is not an integer makes int.Parse throw FormatException before
    /// options.Validate runs.
    /// </summary>
    internal void Validate()
    {
        ProxyOptions options = new ProxyOptions
        {
            Mode = mode.SelectedIndex == 2 ? "manual" : mode.SelectedIndex == 1 ? "direct" : "system",
            Kind = (string)kind.SelectedItem!,
            Host = host.Text ?? "",
            Port = int.Parse(port.Text!),
            Username = user.Text ?? "",
            Password = secret.Text ?? "",
            HttpsOnly = https.IsChecked == true
        };
        options.Validate();
        // The options are kept only after they pass validation.
        this.options = options;
    }
    internal void Save()
    {
        // Validate runs here only if it has never run; otherwise the options from the last
        // successful Validate are saved.
        if (options == null) Validate();
        // SetOptions stores a copy and calls DesktopProxy.Clear before the settings are persisted
        // and the runtime reloads them.
        WindowsProxy.SetOptions(options!);
        NetworkPreferences.Save();
        runtime?.ReloadNetworkPreferences();
    }
}
