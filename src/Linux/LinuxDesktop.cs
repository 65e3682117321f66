/*
 * Starts the desktop application and provides a small set of UI helpers. App installs the Fluent
 * light theme and text box styling, applies any saved theme, creates the main window and binds the
 * activation callback to restoring that window. Ui holds shared brushes that Theme recolours in
 * place, so every control built with them follows light and dark switches. Theme saves the choice
 * to a sealed profile file, and LoadTheme reads it back. The remaining helpers build text,
 * buttons, cards, stacks, dialogs and two modal windows with one consistent look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

namespace SoldeLin.Linux;

public sealed class App : Application
{
    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        RequestedThemeVariant = ThemeVariant.Light;
        // Text boxes take their border and fill from the shared Ui brushes, so they follow theme
        // changes too.
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TextBox.BorderBrushProperty, Ui.Line),
                new Setter(TextBox.BackgroundProperty, Ui.CardFill),
                new Setter(TextBox.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(TextBox.PaddingProperty, new Thickness(12, 10)),
            },
        });
    }

    public override void OnFrameworkInitializationCompleted()
    {
        Ui.LoadTheme();
        // In render-test mode an environment variable forces the dark theme, and save is false so
        // the stored setting is left unchanged.
        if (Program.RenderTest && Environment.GetEnvironmentVariable("SOLDELIN_RENDER_DARK") == "1")
            Ui.Theme(true, false);
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // The callback may run on a background thread, so it posts to the UI thread; there it
            // shows the window, restores it from minimized and activates it.
            Program.Activation?.Bind(() => Dispatcher.UIThread.Post(() =>
            {
                desktop.MainWindow.Show();
                if (desktop.MainWindow.WindowState == WindowState.Minimized)
                    desktop.MainWindow.WindowState = WindowState.Normal;
                desktop.MainWindow.Activate();
            }));
        }
        base.OnFrameworkInitializationCompleted();
    }
}

public static class Ui
{
    public static readonly SolidColorBrush Ink = new(Color.Parse("#182B43"));
    public static readonly SolidColorBrush Muted = new(Color.Parse("#677A91"));
    public static readonly SolidColorBrush Accent = new(Color.Parse("#B82D40"));
    public static readonly SolidColorBrush Canvas = new(Color.Parse("#EDF1F6"));
    public static readonly SolidColorBrush CardFill = new(Color.Parse("#F5F7FA"));
    public static readonly SolidColorBrush Secondary = new(Color.Parse("#EDF2F9"));
    public static readonly SolidColorBrush Sidebar = new(Color.Parse("#E6ECF3"));
    public static readonly SolidColorBrush Line = new(Color.Parse("#DDE3EB"));
    public static bool Dark { get; private set; }
    public static event Action? ThemeChanged;

    /// <summary>
    /// Changes the Color of the existing brush objects instead of replacing them, so controls
    /// holding these brushes repaint in the new colours; Accent stays the same in both themes. When
    /// save is true and a profile exists, one byte is stored: 1 for dark, 0 for light.
    /// </summary>
    public static void Theme(bool dark, bool save = true)
    {
        Dark = dark;
        Ink.Color = Color.Parse(dark ? "#E9EFF8" : "#182B43");
        Muted.Color = Color.Parse(dark ? "#A5B5CA" : "#677A91");
        Canvas.Color = Color.Parse(dark ? "#191F29" : "#EDF1F6");
        CardFill.Color = Color.Parse(dark ? "#27313F" : "#F5F7FA");
        Secondary.Color = Color.Parse(dark ? "#2E3848" : "#EDF2F9");
        Sidebar.Color = Color.Parse(dark ? "#222D3B" : "#E6ECF3");
        Line.Color = Color.Parse(dark ? "#3F4A5B" : "#DDE3EB");
        if (Application.Current != null)
            Application.Current.RequestedThemeVariant = dark ? ThemeVariant.Dark : ThemeVariant.Light;
        ThemeChanged?.Invoke();
        if (save && Program.Profile != null) SealedFile.Write(
            Path.Combine(Program.Profile.Path, "theme.sealed"), [dark ? (byte)1 : (byte)0]);
    }

    public static void LoadTheme()
    {
        // A null result leaves the default light theme in place.
        var data = SealedFile.Read(Path.Combine(Program.Profile.Path, "theme.sealed"));
        if (data == null) return;
        try
        {
            // Any content other than a single byte of 0 or 1 throws InvalidDataException, and the
            // buffer is cleared either way.
            if (data.Length != 1 || data[0] > 1) throw new InvalidDataException("Настройки темы");
            // Passing save as false avoids rewriting the file that was just read.
            Theme(data[0] == 1, false);
        }
        finally { Array.Clear(data); }
    }

    public static TextBlock Text(string text, double size = 14, bool bold = false) => new()
    {
        Text = text, FontSize = size, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        Foreground = Ui.Ink, TextWrapping = TextWrapping.Wrap,
    };

    public static Button Button(string text, Action action, bool primary = false)
    {
        var button = new Button
        {
            Content = text, MinHeight = 40, Padding = new(16, 8),
            CornerRadius = new(7),
            Background = primary ? Accent : Secondary,
            Foreground = primary ? Brushes.White : Ui.Ink,
        };
        button.Click += (_, _) => action();
        return button;
    }

    public static Border Card(Control child) => new()
    {
        Child = child, Background = CardFill,
        CornerRadius = new(9), BorderBrush = Line, BorderThickness = new(1), Padding = new(22),
    };

    public static StackPanel Stack(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 13 };
        foreach (var item in children) panel.Children.Add(item);
        return panel;
    }

    public static Border Dialog(Control body, Control buttons)
    {
        var panel = new DockPanel();
        // This overwrites any margin the caller set on the buttons control.
        buttons.Margin = new(0, 14, 0, 0);
        DockPanel.SetDock(buttons, Dock.Bottom);
        // Buttons are added before the scroll viewer because the last DockPanel child fills the
        // remaining space, which leaves the body scrolling above the buttons docked at the bottom.
        panel.Children.Add(buttons);
        panel.Children.Add(new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        });
        return new() { Padding = new(24), Child = panel };
    }

    public static void Window(Window window, string title, int width, int height)
    {
        // The suffix is added unless the title already equals it.
        window.Title = title == "РуЭкран" ? title : $"{title} · РуЭкран";
        window.Width = width; window.Height = height;
        // The minimum size is 480 by 320 unless the window is smaller: a width of 400 gives
        // MinWidth 400, and 520 gives 480.
        window.MinWidth = Math.Min(480, width); window.MinHeight = Math.Min(320, height);
        window.Background = Canvas;
        window.FontFamily = FontFamily.Default;
        window.Foreground = Ink;
        window.Icon = Icons.WindowIcon();
    }

    public static async Task<string?> Prompt(Window parent, string title, string message,
        bool password = false, string? placeholder = null, string? actionText = null,
        int maximum = 1024)
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
        Window(window, title, 480, 270);
        // A PasswordChar of '\0' means plain prompts show their text unmasked.
        var box = new TextBox
        {
            Watermark = placeholder ?? (password ? "Пароль удалённого компьютера" : "Введите текст"),
            PasswordChar = password ? '●' : '\0',
            MaxLength = maximum,
        };
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        buttons.Children.Add(Button("Отмена", () => window.Close(null)));
        // The result is the box text from the action button and null from Cancel.
        buttons.Children.Add(Button(actionText ?? (password ? "Подключиться" : "Отправить"),
            () => window.Close(box.Text), true));
        window.Content = Dialog(Stack(Text(title, 22, true), Text(message), box), buttons);
        // Focus is set only once the window has opened.
        window.Opened += (_, _) => box.Focus();
        return await window.ShowDialog<string?>(parent);
    }

    public static async Task Notice(Window parent, string title, string message)
    {
        // Unlike Prompt, this window stays resizable, and the task completes when it closes.
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Window(window, title, 520, 300);
        window.Content = Dialog(Stack(Text(title, 22, true), Text(message)),
            Button("Закрыть", () => window.Close(), true));
        await window.ShowDialog(parent);
    }
}
