/*
 * Builds a four-tab settings dialog (security, permissions, connection, about) from the runtime's
 * access policy and the locally loaded UI preferences. The constructor stores the runtime, passes
 * the window to SecurityWindow.Protect, sizes it and calls BuildSettings, which creates every
 * control and wires buttons as closures over those controls. Some buttons act at once: password
 * editing, two-factor setup, service start and stop, and enabling text input. The policy,
 * connection editor, preferences and autostart are committed together only by the Save handler. A
 * Save failure shows its message in a hidden footer label and leaves the window open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SoldeLin.Client;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SoldeLin.Linux;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Read by BuildSettings and by the button closures it creates. Save reads runtime.AccessPolicy
    /// again when clicked, not the value captured while building.
    /// </summary>
    private readonly Runtime runtime;

    /// <summary>
    /// The checkbox starts from a stored flag; Save treats an indeterminate (null) state as false.
    /// </summary>
    private static CheckBox Choice(string title, bool value) =>
        new CheckBox { Content = title, IsChecked = value };

    private static void Heading(StackPanel panel, string title) =>
        panel.Children.Add(Ui.Text(title, 16, true));

    private static void Note(StackPanel panel, string text)
    {
        TextBlock note = Ui.Text(text, 13, false);
        note.Foreground = Ui.Muted;
        panel.Children.Add(note);
    }

    /// <summary>
    /// Shows the text LegalDocuments.Read returns for the name in a modal child window centred on
    /// this one. The await finishes only when that child is closed.
    /// </summary>
    private async Task Document(string name, string title)
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Window(window, title, 740, 620);
        window.Content = Ui.Dialog(Ui.Text(LegalDocuments.Read(name), 14, false), Ui.Button("Закрыть", window.Close));
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Must run after runtime is assigned, because every initial control value is read from it; it
    /// finishes by replacing the window Content.
    /// </summary>
    private void BuildSettings()
    {
        var policy = runtime.AccessPolicy;
        var preferences = UiPreferences.Load();
        var security = Ui.Stack();
        var permissions = Ui.Stack();
        var connection = Ui.Stack();
        var general = Ui.Stack();
        // Parallel to the combo item lists below: item i of the approval combo means modes[i], and
        // item i of the password combo means kinds[i]. Reordering one without the other changes
        // what Save writes.
        string[] modes = { "password", "approval", "both", "password-and-approval" };
        string[] kinds = { "both", "temporary", "permanent" };

        Heading(security, "Защита подключения к этому компьютеру");
        Note(security, "Эти параметры защищают удалённый доступ к компьютеру. Защита входа в личный кабинет настраивается отдельно: Личный кабинет → Безопасность.");

        Heading(security, "Подтверждение подключения");
        // If ApprovalMode matches none of the four strings, IndexOf returns -1 and nothing is
        // selected, so Save refuses until the user picks an item. For example, "both" selects
        // index 2, password or confirmation.
        ComboBox approval = new ComboBox
        {
            ItemsSource = new[]
            {
                "По паролю — без подтверждения на компьютере",
                "Подтверждать вручную",
                "Пароль или подтверждение",
                "Пароль и подтверждение владельца"
            },
            SelectedIndex = Array.IndexOf(modes, policy.ApprovalMode),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        security.Children.Add(approval);

        Heading(security, "Пароли для подключения");
        // Same mapping as for approval: "temporary" selects index 1 (one-time only), and an
        // unknown value leaves the selection at -1.
        ComboBox passwords = new ComboBox
        {
            ItemsSource = new[]
            {
                "Одноразовый и постоянный",
                "Только одноразовый",
                "Только постоянный"
            },
            SelectedIndex = Array.IndexOf(kinds, policy.PasswordKinds),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        security.Children.Add(passwords);
        Note(security, "Одноразовый пароль показан в главном окне. Постоянный пароль задаёте вы — он используется для подключения к этому компьютеру.");
        // Opens the password editor straight away, outside Save. The label is chosen once here and
        // is not refreshed after a password is set.
        security.Children.Add(Ui.Button(runtime.HasPermanentPassword ? "Изменить пароль" : "Постоянный пароль", async () => await AccessSettings.Edit(this, runtime)));

        Heading(security, "Двухфакторная защита подключения");
        TextBlock authState = Ui.Text(
            runtime.RemoteAuthenticatorEnabled
                ? "Включена. После пароля потребуется код из приложения-аутентификатора."
                : "Добавьте код из приложения-аутентификатора к паролю или разрешению владельца.", 13, false);
        security.Children.Add(authState);
        // The status text is re-read from the runtime after Setup returns, so it shows whether
        // two-factor protection really ended up enabled.
        security.Children.Add(Ui.Button("Подключить двухфакторную защиту", async () =>
        {
            await AuthenticatorWindow.Setup(this, runtime);
            authState.Text = runtime.RemoteAuthenticatorEnabled ? "Двухфакторная защита включена" : "Двухфакторная защита выключена";
        }));

        Heading(security, "Экран входа Linux");
        Note(security, "Даёт доступ до входа в Linux, после перезагрузки и на заблокированном компьютере. Для подключения без подтверждения настройте постоянный пароль.");
        CheckBox login = Choice("Разрешить управление экраном входа", policy.AllowLoginScreen);
        security.Children.Add(login);

        Heading(permissions, "Что разрешено во время подключения");
        Note(permissions, "Выберите, какие действия доступны подключившемуся пользователю.");
        CheckBox control = Choice("Управление мышью и клавиатурой", policy.AllowControl);
        CheckBox files = Choice("Передача файлов", policy.AllowFiles);
        CheckBox write = Choice("Отправка и изменение файлов", policy.AllowFileWrite);
        CheckBox audio = Choice("Звук компьютера", policy.AllowAudio);
        CheckBox clipboard = Choice("Обмен буфером", policy.AllowClipboard);
        CheckBox recording = Choice("Запись сеанса", policy.AllowRecording);
        CheckBox restart = Choice("Перезапуск удалённого компьютера", policy.AllowRestart);
        CheckBox confirm = Choice("Всегда подтверждать запрос передачи файлов", policy.ConfirmFiles);
        // Array order sets the display order; Save reads each checkbox through its own variable.
        foreach (CheckBox item in new[] { control, files, write, audio, clipboard, recording, restart, confirm })
        {
            permissions.Children.Add(item);
        }
        Heading(permissions, "Доступные файлы");
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty FileRoot falls back to Downloads/SoldeLin under the home folder. For example,
        // with home "/home/u" that gives "/home/u/Downloads/SoldeLin".
        string custom = policy.FileRoot.Length > 0 ? policy.FileRoot : Path.Combine(home, "Downloads", "SoldeLin");
        // The index comes from the path: "/" gives 0 (all drives), the exact home path gives 1,
        // and anything else gives 2 (chosen folder).
        ComboBox scope = new ComboBox
        {
            ItemsSource = new[] { "Все локальные диски", "Мои файлы", "Выбранная папка" },
            SelectedIndex = custom == "/" ? 0 : custom == home ? 1 : 2,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        TextBlock folder = Ui.Text(custom, 13, false);
        folder.Foreground = Ui.Muted;
        permissions.Children.Add(scope);
        permissions.Children.Add(folder);
        permissions.Children.Add(Ui.Button("Выбрать папку…", async () =>
        {
            // custom is a captured local, so a folder picked here is what Save writes when index 2
            // is selected. A cancelled picker, or a folder with no local path, changes nothing.
            var folders = await StorageProvider.OpenFolderPickerAsync(new()
            {
                Title = "Доступная удалённо папка",
                AllowMultiple = false
            });
            if (folders.Count > 0 && folders[0].TryGetLocalPath() is string path)
            {
                custom = path;
                folder.Text = path;
                scope.SelectedIndex = 2;
            }
        }));

        Heading(connection, "Подключение");
        Note(connection, "Автоматический выбор находит подходящее доступное реле. При возможности клиенты соединяются напрямую.");
        // relayChoices is relayNames with an automatic entry in front, so choice index equals
        // relay index plus one. Known internal names get display labels; other names are shown as
        // they are.
        string[] relayNames = runtime.Config.Routes.RelayNames;
        string[] relayChoices = new[] { "Автоматически" }.Concat(relayNames.Select(name =>
            name == "tomsk" ? "Томск-1" : name == "tomsk-2" ? "Томск 2" : name == "moscow-1" ? "Москва-1" : name == "moscow-2" ? "Москва-2" : name)).ToArray();
        Heading(connection, "Реле");
        // A missing or empty preferred relay makes IndexOf return -1, and adding one gives 0,
        // automatic. A preference equal to relayNames[1] selects index 2.
        ComboBox relay = new ComboBox
        {
            ItemsSource = relayChoices,
            SelectedIndex = Array.IndexOf(relayNames, preferences.PreferredRelay) + 1,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        connection.Children.Add(relay);
        // The editor keeps its own controls. Save calls its Validate before writing anything and
        // its Save after the policy.
        var connectionEditor = new LinuxConnectionEditor(this, runtime);
        connection.Children.Add(connectionEditor.Body);

        Heading(connection, "Совместимый ввод текста");
        TextBlock textState = Ui.Text(AccessibleTextInput.Enabled ? "Совместимый ввод текста включён" : "Совместимый ввод текста выключен", 13, false);
        Note(connection, "Помогает вводить русский текст и другие символы в полях ввода и редакторах KDE. Включается только по вашему действию.");
        connection.Children.Add(textState);
        // Enable runs on a pool thread so the window stays responsive. The continuation after
        // await updates the status on the UI context, and any exception message replaces the
        // status text.
        connection.Children.Add(Ui.Button("Включить совместимый ввод текста", async () =>
        {
            try
            {
                await Task.Run(AccessibleTextInput.Enable);
                textState.Text = "Совместимый ввод текста включён. При необходимости заново откройте приложение.";
            }
            catch (Exception failure)
            {
                textState.Text = failure.Message;
            }
        }));

        Heading(general, "EvveRa");
        Note(general, "Версия 0.1.5 · сборка 160 · Linux");
        Note(general, "Ваш компьютер рядом, где бы вы ни были");
        Note(general, "Удалённый доступ к компьютерам и телефонам, управление устройствами и передача файлов.");
        general.Children.Add(Ui.Button("Сайт EvveRa", () => OpenPage("https://soldelin.example/")));

        Heading(general, "Фоновая служба");
        TextBlock service = Ui.Text(runtime.RegistrationHealthy ? "Служба работает. Входящие подключения доступны и после закрытия окна." : "Служба не подключена. Проверьте её состояние и соединение.", 13, false);
        general.Children.Add(service);
        // A zero result from SystemSetup.Run counts as success and triggers
        // InstalledOwner.ReloadAfterSetup. Any other value is reported as cancelled.
        general.Children.Add(Ui.Button("Запустить службу", async () =>
        {
            int result = await Task.Run(() => SystemSetup.Run(true));
            if (result == 0) InstalledOwner.ReloadAfterSetup();
            service.Text = result == 0 ? "Служба запущена" : "Запуск службы отменён";
        }));
        general.Children.Add(Ui.Button("Остановить службу", async () =>
        {
            int result = await Task.Run(() => SystemSetup.Run(false));
            if (result == 0) InstalledOwner.ReloadAfterSetup();
            service.Text = result == 0 ? "Служба остановлена. Входящие подключения недоступны." : "Остановка службы отменена";
        }));
        // Shows the update instructions in a notice; nothing is installed from here.
        general.Children.Add(Ui.Button("Обновления EvveRa", async () =>
            await Ui.Notice(this, "Обновления EvveRa", LinuxPackageUpdates.CurrentInstructions())));

        Heading(general, "История подключений");
        CheckBox history = Choice("Сохранять последние сеансы", preferences.SaveHistory);
        general.Children.Add(history);
        CheckBox startup = Choice("Открывать окно EvveRa при входе в систему", Autostart.Enabled);
        general.Children.Add(startup);
        // Each pair holds an internal document name and a button title. They are copied into loop
        // locals so that each closure keeps its own pair.
        foreach (string[] page in new[]
        {
            new[] { "privacy", "Политика конфиденциальности" },
            new[] { "terms", "Условия использования" },
            new[] { "components", "Лицензии компонентов" }
        })
        {
            string name = page[0];
            string title = page[1];
            general.Children.Add(Ui.Button(title, async () => await Document(name, title)));
        }

        var tabs = new TabControl
        {
            ItemsSource = new[]
            {
                Tab("Безопасность", security),
                Tab("Разрешения", permissions),
                Tab("Подключение", connection),
                Tab("О программе", general)
            }
        };

        // Stays hidden until a Save attempt fails.
        TextBlock errorLabel = Ui.Text("", 14, false);
        errorLabel.IsVisible = false;
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Stretch };
        bar.Children.Add(Ui.Button("Отмена", Close));
        // All checks run before any write: a selection in both combos, the permanent-password
        // rule, then connectionEditor.Validate. A failure there leaves everything unchanged. Later
        // steps run in order, so if connectionEditor.Save or preferences.Save throws, the policy
        // has already been applied.
        bar.Children.Add(Ui.Button("Сохранить", () =>
        {
            try
            {
                if (approval.SelectedIndex < 0 || passwords.SelectedIndex < 0)
                {
                    throw new IOException("Выберите способ подключения.");
                }
                // For example, picking only permanent (kinds[2]) with no permanent password set
                // stops Save with a message in the label.
                if (kinds[passwords.SelectedIndex] == "permanent" && !runtime.HasPermanentPassword)
                {
                    throw new IOException("Сначала установите постоянный пароль.");
                }
                connectionEditor.Validate();
                // Begins from the runtime's policy at click time and overwrites only the fields
                // this window shows before calling SetPolicy.
                var updated = runtime.AccessPolicy;
                updated.ApprovalMode = modes[approval.SelectedIndex];
                updated.PasswordKinds = kinds[passwords.SelectedIndex];
                updated.AllowLoginScreen = login.IsChecked ?? false;
                updated.AllowControl = control.IsChecked ?? false;
                updated.AllowFiles = files.IsChecked ?? false;
                updated.AllowFileWrite = write.IsChecked ?? false;
                updated.AllowAudio = audio.IsChecked ?? false;
                updated.AllowClipboard = clipboard.IsChecked ?? false;
                updated.AllowRecording = recording.IsChecked ?? false;
                updated.AllowRestart = restart.IsChecked ?? false;
                updated.ConfirmFiles = confirm.IsChecked ?? false;
                // Index 0 writes "/", index 1 the home path, and index 2 custom, which is the
                // picked folder or the Downloads fallback.
                updated.FileRoot = scope.SelectedIndex == 0 ? "/" : scope.SelectedIndex == 1 ? home : custom;
                runtime.SetPolicy(updated);
                connectionEditor.Save();
                preferences.SaveHistory = history.IsChecked ?? false;
                // Index 0 (automatic) or -1 saves an empty string; otherwise one is subtracted to
                // undo the automatic entry's offset.
                preferences.PreferredRelay = relay.SelectedIndex <= 0 ? "" : relayNames[relay.SelectedIndex - 1];
                preferences.Save();
                Autostart.Set(startup.IsChecked ?? false);
                // Reached only when every earlier step succeeded; any exception skips it and keeps
                // the window open.
                Close();
            }
            catch (Exception failure)
            {
                errorLabel.Text = failure.Message;
                errorLabel.IsVisible = true;
            }
        }, true));
        // The footer is docked to the bottom and added before the tabs, so the last-added tabs
        // fill the remaining space.
        var footer = Ui.Stack(errorLabel, bar);
        var content = new DockPanel { Margin = new Thickness(20) };
        DockPanel.SetDock(footer, Dock.Bottom);
        footer.Margin = new Thickness(0, 12, 0, 0);
        content.Children.Add(footer);
        content.Children.Add(tabs);
        Content = content;
    }

    /// <summary>
    /// Runs xdg-open directly, without a shell, passing the URL as a single argument, and disposes
    /// the process handle without waiting for it. A failure to start is shown in a notice whose
    /// task is not awaited.
    /// </summary>
    private void OpenPage(string url)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("/usr/bin/xdg-open") { UseShellExecute = false, ArgumentList = { url } });
        }
        catch (Exception failure)
        {
            _ = Ui.Notice(this, "Сайт EvveRa", failure.Message);
        }
    }

    public SettingsWindow(Runtime runtime, Action connection)
    {
        // Assigned before BuildSettings, which reads runtime for every initial value.
        this.runtime = runtime;
        SecurityWindow.Protect(runtime, this);
        Ui.Window(this, "Настройки", 740, 660);
        BuildSettings();
    }

    /// <summary>
    /// Horizontal scrolling is disabled, so each panel is held to the window width and scrolls only
    /// vertically.
    /// </summary>
    private static TabItem Tab(string title, Control body)
    {
        return new TabItem
        {
            Header = Ui.Text(title, 14, false),
            FontSize = 14,
            Content = new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = new Border { Padding = new Thickness(16), Child = body }
            }
        };
    }
}
