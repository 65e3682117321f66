/*
 * Builds the account window for the Linux client. If the account is unavailable or signed out, it
 * shows a message or a login form in one body control; once signed in, it shows a tabbed view of
 * contacts, personal IDs, security settings and devices. Button actions are mostly wrapped in Run.
 * Run blocks re-entry, disables the body, shows errors in the bottom status line, re-attaches the
 * device, calls the changed callback and re-renders from the account's state. A 428 reply stores a
 * second-factor challenge and goes back to the login form. External sign-in polls the server after
 * opening the browser and stops once the window has closed.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using System.Text.RegularExpressions;

namespace SoldeLin.Linux;

public sealed class AccountWindow : Window
{
    /// <summary>
    /// accountHeader holds the signed-in header row and is hidden while signed out. body is the
    /// single slot whose content each render replaces.
    /// </summary>
    private readonly ContentControl accountHeader = new(), body = new();
    /// <summary>
    /// Bottom status line for progress and error text. Run and StartProvider overwrite it.
    /// </summary>
    private readonly TextBlock message = Ui.Text("");
    private readonly Runtime runtime;
    private readonly LinuxAccount account;
    private readonly Action changed;
    private readonly Action<string, bool> connect;
    /// <summary>
    /// Null until the first AccountSize call, so the first layout is always applied. After that the
    /// window is resized only when the signed-in state flips.
    /// </summary>
    private bool? accountLayoutSigned;
    /// <summary>
    /// busy makes Run ignore a second action while one is pending. accountClosed is set by the
    /// Closed handler and stops the external sign-in polling loop.
    /// </summary>
    private bool busy, accountClosed;
    /// <summary>
    /// Tab index restored on each signed-in render. It is updated by the tab control's selection
    /// handler and by ShowIds.
    /// </summary>
    private int preferredTab = 0;
    /// <summary>
    /// challenge is the second-factor token taken from a 428 reply and sent with the next password
    /// login. loginName keeps the typed email so it survives re-renders of the login form.
    /// </summary>
    private string? challenge, loginName = "";
    /// <summary>
    /// Lowercase hex of this machine's public identity key. It is compared with each device's "key"
    /// field to find and mark the current computer.
    /// </summary>
    internal string DeviceKey => Convert.ToHexString(runtime.Identity.PublicKey).ToLowerInvariant();

    /// <summary>
    /// Builds the ownership-transfer block shown on the devices tab. The "send code" button appears
    /// only when the account reports a device issue. The "enter code" button is always present.
    /// </summary>
    private Control AccountActions()
    {
        var panel = Ui.Stack();
        if (!string.IsNullOrEmpty(account.DeviceIssue))
        {
            panel.Children.Add(Ui.Text(account.DeviceIssue, 14));
            panel.Children.Add(Ui.Button("Отправить код на почту прежнего владельца", () => Run(async () =>
            {
                // MoveMail runs on a worker thread. Its reply's "message" text is shown, falling
                // back to a fixed notice when the reply has none.
                var reply = await Task.Run(() => account.MoveMail(runtime));
                await Ui.Notice(this, "Перенос компьютера", AccountJson.Text(reply, "message", "Код отправлен на почту прежнего владельца."));
            })));
        }
        panel.Children.Add(Ui.Button("Ввести код переноса", async () =>
        {
            var code = await Ui.Prompt(this, "Перенести компьютер в этот аккаунт", "Введите код из письма на почту прежнего владельца.", false, null, "Перенести компьютер", 128);
            // A cancelled prompt returns null and nothing runs. Otherwise FinishMove goes through
            // Run, so the view refreshes afterwards.
            if (code != null) await Run(() => Task.Run(() => account.FinishMove(runtime, code)));
        }));
        return panel;
    }

    /// <summary>
    /// Builds the action buttons for one device row. Which buttons appear depends on the device's
    /// "personal" and "hidden" flags and on the account-level "can_hide_devices" flag.
    /// </summary>
    private Control DeviceActions(Dictionary<string, object?> device)
    {
        var key = AccountJson.Text(device, "key");
        var id = AccountJson.Text(device, "id");
        var actions = new WrapPanel { Orientation = Orientation.Horizontal };
        if (AccountJson.Flag(device!, "personal"))
        {
            actions.Children.Add(Ui.Button("Перенести ID", () => NumberDialog(id, key)));
            actions.Children.Add(Ui.Button("Открепить ID", async () =>
            {
                // Nothing is sent unless the confirmation dialog returns true.
                if (await ConfirmAction("Открепить ID?", "Номер останется в аккаунте, а устройство получит обычный ID.")) await Run(() => Task.Run(() =>
                {
                    account.Execute("release-number", new { device = key });
                    // After releasing the number of this same machine, the runtime reloads its
                    // identity plan so the local ID follows the change.
                    if (key == DeviceKey) runtime.RefreshIdentityPlan();
                }));
            }));
        }
        actions.Children.Add(Ui.Button("Перенести в другой аккаунт", async () =>
        {
            var email = await Ui.Prompt(this, "Перенос компьютера", "Укажите почту нового аккаунта РуЭкран.", false, null, "Получить код", 254);
            // Blank or cancelled input skips the request. Otherwise the server's one-time "code"
            // from the reply is shown for the user to type on the other computer.
            if (!string.IsNullOrWhiteSpace(email)) await Run(async () =>
            {
                var reply = await Task.Run(() => account.Execute("device-move-begin", new { device = key, email }));
                await Ui.Notice(this, "Код переноса", "Введите код " + AccountJson.Text(reply, "code") + " в новом аккаунте на переносимом компьютере. Код действует 10 минут.");
            });
        }));
        if (AccountJson.Flag(account.State!, "can_hide_devices")) actions.Children.Add(Ui.Button(AccountJson.Flag(device!, "hidden") ? "Вернуть в список" : "Убрать из списка",
            () => Run(() => Task.Run(() => account.Execute("device-hide", new { device = key, hidden = !AccountJson.Flag(device, "hidden") })))));
        return actions;
    }

    /// <summary>
    /// Lists personal numbers from the "numbers" rows. Each entry opens the number dialog preset to
    /// that number and its current device.
    /// </summary>
    private StackPanel NumberList()
    {
        var panel = Ui.Stack(Ui.Text("Ваши персональные ID", 18, true), Ui.Button("Выбрать персональный ID", async () => await NumberDialog(null, DeviceKey), true));
        foreach (var number in AccountJson.Rows(account.State, "numbers"))
        {
            var id = AccountJson.Text(number, "id");
            panel.Children.Add(Ui.Card(Ui.Stack(Ui.Text(id, 22, true), Ui.Button("Закрепить за устройством", async () =>
                await NumberDialog(id, AccountJson.Text(number, "device"))))));
        }
        // The panel starts with exactly two children, the heading and the pick button. A count of
        // 2 therefore means no numbers were added, and the placeholder is shown.
        if (panel.Children.Count == 2) panel.Children.Add(Ui.Text("У вас пока нет персональных ID.", 14));
        return panel;
    }

    /// <summary>
    /// Opens the personal-number dialog for the given number and device, with null meaning none
    /// chosen yet. After it closes, the account is refreshed through Run so the tabs reflect any
    /// purchase or binding.
    /// </summary>
    private async Task NumberDialog(string? number, string? device)
    {
        await new PersonalNumberWindow(runtime, number, device).ShowDialog(this);
        await Run(() => Task.Run(account.Refresh));
    }

    /// <summary>
    /// Modal yes/no dialog. Cancel closes with false and Confirm with true; closing the window by
    /// other means yields the default false.
    /// </summary>
    private async Task<bool> ConfirmAction(string title, string text)
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Window(window, title, 520, 320);
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Ui.Button("Отмена", () => window.Close(false)));
        buttons.Children.Add(Ui.Button("Подтвердить", () => window.Close(true), true));
        window.Content = Ui.Dialog(Ui.Stack(Ui.Text(title, 21, true), Ui.Text(text, 14)), buttons);
        return await window.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Switches the window between the compact login size and the larger dashboard size. For
    /// example, signed in gives 1060×790 with a 900×650 minimum and resizing enabled; signed out
    /// gives 540×560 with a 480×400 minimum and a fixed size.
    /// </summary>
    private void AccountSize(bool signed)
    {
        accountHeader.IsVisible = signed;
        if (accountLayoutSigned == signed) return;
        accountLayoutSigned = signed;
        Title = signed ? "Личный кабинет · РуЭкран" : "Войти в РуЭкран";
        Width = signed ? 1060 : 540;
        Height = signed ? 790 : 560;
        MinWidth = signed ? 900 : 480;
        MinHeight = signed ? 650 : 400;
        CanResize = signed;
    }

    /// <summary>
    /// Builds one card: a single-line title that is trimmed with an ellipsis, a muted subtitle, and
    /// the action controls in an auto-width right column. The current device gets the accent
    /// border.
    /// </summary>
    private Control AccountRow(string title, string subtitle, Control actions, bool current = false)
    {
        var text = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 18 };
        var name = Ui.Text(title, 15, true);
        name.MaxLines = 1;
        name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        var details = Ui.Text(subtitle, 13);
        details.Foreground = Ui.Muted;
        var content = Ui.Stack(name, details);
        content.Spacing = 5;
        content.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(content);
        Grid.SetColumn(actions, 1);
        actions.VerticalAlignment = VerticalAlignment.Center;
        text.Children.Add(actions);
        var border = Ui.Card(text);
        border.Padding = new Avalonia.Thickness(18, 12);
        if (current) border.BorderBrush = Ui.Accent;
        return border;
    }

    /// <summary>
    /// Rebuilds the whole signed-in view from account.State on every call. The header row, all four
    /// tabs and their buttons are recreated, so no control survives a Render.
    /// </summary>
    private void RenderConnected()
    {
        AccountSize(true);
        // Three columns: the username fills the remaining width, the purchase button gets 270 and
        // the exit button 84.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,270,84"), ColumnSpacing = 14, Margin = new Avalonia.Thickness(0, 0, 0, 18) };
        header.Children.Add(Ui.Text(account.Username, 18, true));
        var purchase = Ui.Button("Купить персональный ID", async () => await NumberDialog(null, DeviceKey), true);
        Grid.SetColumn(purchase, 1);
        header.Children.Add(purchase);
        var exit = Ui.Button("Выйти", async () => await Run(() => Task.Run(account.Logout)));
        Grid.SetColumn(exit, 2);
        header.Children.Add(exit);
        accountHeader.Content = header;
        var addressBook = Ui.Stack();
        var bookActions = new DockPanel();
        var add = Ui.Button("Добавить устройство", async () => await Run(() => EditContact(null)), true);
        DockPanel.SetDock(add, Dock.Right);
        bookActions.Children.Add(add);
        bookActions.Children.Add(Ui.Text("Ваши компьютеры", 17, true));
        addressBook.Children.Add(bookActions);
        foreach (var contact in AccountJson.Rows(account.State, "contacts"))
        {
            var id = AccountJson.Text(contact, "id");
            var name = AccountJson.Text(contact, "name", id);
            var row = new WrapPanel { Orientation = Orientation.Horizontal };
            // Connecting bypasses Run and hands the raw ID to the connect callback, with false as
            // the second argument.
            row.Children.Add(Ui.Button("Подключиться", () => connect(id, false), true));
            row.Children.Add(Ui.Button("Переименовать", async () => await Run(() => EditContact(contact))));
            addressBook.Children.Add(AccountRow(name, MainWindow.FormatId(id), row));
        }
        // Only the heading row is present, so the contact list was empty.
        if (addressBook.Children.Count == 1) addressBook.Children.Add(Ui.Text("Добавьте устройство в адресную книгу."));
        var security = Ui.Stack(Ui.Text("Защита входа в личный кабинет", 18, true),
            Ui.Card(Ui.Stack(Ui.Text("Двухфакторная защита аккаунта", 17, true), Ui.Text("После пароля аккаунта потребуется текущий код с телефона. Эта настройка не меняет защиту удалённого подключения к компьютеру.", 13), Ui.Button("Настроить двухфакторную защиту", () => Run(async () =>
                await new AccountProtectionWindow(runtime).ShowDialog(this))))), Ui.Card(ProviderButtons(true)));
        var devices = Ui.Stack(Ui.Text("Ваши устройства", 18, true));
        var deviceActions = new WrapPanel { Orientation = Orientation.Horizontal };
        deviceActions.Children.Add(Ui.Button("Добавить этот компьютер", async () => await Run(() => Task.Run(() => account.Attach(runtime)))));
        deviceActions.Children.Add(Ui.Button("Обновить", async () => await Run(() => Task.Run(account.Refresh))));
        devices.Children.Add(deviceActions);
        devices.Children.Add(AccountActions());
        // Devices flagged hidden are left out of the list entirely.
        foreach (var device in AccountJson.Rows(account.State, "devices").Where(d => !AccountJson.Flag(d, "hidden")))
        {
            // Prefers the device's "current" ID and falls back to "id". Rows whose resulting ID
            // fails IdentityMessage.ValidId are skipped rather than shown.
            var id = AccountJson.Text(device, "current", AccountJson.Text(device, "id"));
            var key = AccountJson.Text(device, "key");
            if (!IdentityMessage.ValidId(id)) continue;
            devices.Children.Add(AccountRow(AccountJson.Text(device, "name", id), MainWindow.FormatId(id) +
                (key == DeviceKey ? " · этот компьютер" : ""), DeviceActions(device!), key == DeviceKey));
        }
        // Earlier clients of the account are listed as well. Only personal numbers among them get
        // a button to bind that number to this machine.
        foreach (var previous in AccountJson.Rows(account.State, "previous_devices"))
        {
            var id = AccountJson.Text(previous, "id");
            if (!IdentityMessage.ValidId(id)) continue;
            var row = new WrapPanel { Orientation = Orientation.Horizontal };
            if (AccountJson.Flag(previous!, "personal")) row.Children.Add(Ui.Button("Закрепить здесь", async () => await NumberDialog(id, DeviceKey)));
            devices.Children.Add(AccountRow(AccountJson.Text(previous, "name", id), MainWindow.FormatId(id) + " · прежний клиент", row));
        }
        // Tab order fixes the indices: 0 contacts, 1 IDs, 2 security, 3 devices. ShowIds relies on
        // index 1.
        var tabs = new TabControl { ItemsSource = new[]
        {
            Tab("Адресная книга", addressBook), Tab("Мои ID", NumberList()), Tab("Безопасность", security), Tab("Устройства", devices)
        }, SelectedIndex = preferredTab };
        // A negative index occurs while selection is cleared and is ignored, so the last real tab
        // is kept for the next render.
        tabs.SelectionChanged += (_, _) => { if (tabs.SelectedIndex >= 0) preferredTab = tabs.SelectedIndex; };
        body.Content = tabs;
    }

    /// <summary>
    /// One button per provider key. With link true they attach a provider to the signed-in account;
    /// with false they start a sign-in. Each goes through Run, so the whole polling flow holds the
    /// busy flag.
    /// </summary>
    private Control ProviderButtons(bool link)
    {
        var panel = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var provider in new[] { "yandex", "vk", "mail" })
        {
            var name = provider == "yandex" ? "Яндекс" : provider == "vk" ? "VK ID" : "Mail.ru";
            panel.Children.Add(Ui.Button((link ? "Привязать " : "Войти через ") + name,
                () => Run(() => StartProvider(provider, link))));
        }
        return panel;
    }

    /// <summary>
    /// Runs the external sign-in flow. It gets an authorize URL and a claim from the server,
    /// validates both, opens the browser, then polls "oauth-finish" every 2000 ms. Polling lasts
    /// until the reply settles, the window closes, or 300000 ms pass; that is 5 minutes, roughly
    /// 150 polls.
    /// </summary>
    private async Task StartProvider(string provider, bool link, bool requestEmail = false)
    {
        var reply = await Task.Run(() => account.ProviderRequest("oauth-start", new { provider, email = requestEmail }, link));
        // The yandex key must return oauth.yandex.ru. Every other key must return id.vk.com.
        var host = provider == "yandex" ? "oauth.yandex.ru" : "id.vk.com";
        // The URL must be absolute https on port 443 with the expected host, path /authorize, no
        // user info and no fragment. Anything else throws before the browser opens.
        if (!Uri.TryCreate(AccountJson.Text(reply, "url"), UriKind.Absolute, out var url) || url.Scheme != "https" ||
            url.Port != 443 || url.Host != host || url.AbsolutePath != "/authorize" || url.UserInfo.Length > 0 || url.Fragment.Length > 0)
            throw new InvalidDataException("Не удалось проверить ссылку входа.");
        var claim = AccountJson.Text(reply, "claim");
        // The claim must be exactly 43 base64url characters, the unpadded length of 32 bytes.
        if (!Regex.IsMatch(claim, "^[A-Za-z0-9_-]{43}$")) throw new InvalidDataException("Не удалось проверить запрос входа.");
        // The window may have closed during the request, so the browser is not opened.
        if (accountClosed) return;
        AccountBrowser.Open(url);
        message.Text = "Подтвердите вход в браузере и вернитесь в РуЭкран.";
        var until = Environment.TickCount64 + 300000L;
        while (!accountClosed && Environment.TickCount64 < until)
        {
            await Task.Delay(2000);
            if (accountClosed) return;
            var done = await Task.Run(() => account.ProviderRequest("oauth-finish", new { claim }, link));
            // Checked again after each network call because closing can happen while it runs.
            // Returning then skips any dialogs on a closed window.
            if (accountClosed) return;
            if (AccountJson.Flag(done!, "pending")) continue;
            if (AccountJson.Flag(done!, "linked"))
            {
                await Ui.Notice(this, "Способ входа", "Способ входа привязан к аккаунту.");
                return;
            }
            if (AccountJson.Flag(done!, "registration_required"))
            {
                // Providers other than yandex that gave no email trigger one restart with
                // requestEmail true. Because requestEmail is then true, this restart cannot
                // repeat.
                if (provider != "yandex" && !requestEmail && AccountJson.Text(done, "email").Length == 0)
                {
                    await StartProvider(provider, link, true);
                    return;
                }
                if (AccountJson.Flag(done!, "existing_account")) await ProviderLink(claim, AccountJson.Text(done, "email"));
                else await ProviderRegistration(claim, AccountJson.Text(done, "email"));
                return;
            }
            // Any other settled reply is treated as a sign-in result.
            await CompleteProvider(done!);
            return;
        }
        if (!accountClosed) await Ui.Notice(this, "Вход не завершён", "Время входа истекло. Начните заново.");
    }

    /// <summary>
    /// Completes a provider sign-in. Without a second factor, the reply goes to
    /// AcceptProviderLogin. With one, up to 5 authenticator codes are tried, re-prompting with the
    /// server's message after each 400. Cancelling the code prompt ends quietly; a sixth failure
    /// throws.
    /// </summary>
    private async Task CompleteProvider(Dictionary<string, object?> reply)
    {
        if (AccountJson.Flag(reply!, "two_factor_required"))
        {
            // These locals shadow the challenge and message fields. The field status line and
            // stored challenge are left untouched here.
            var challenge = AccountJson.Text(reply, "challenge");
            var owner = AccountJson.Text(reply, "username");
            var message = "";
            for (var attempt = 0; attempt < 5; attempt++)
            {
                var code = await AuthenticatorWindow.Request(this, message);
                if (code == null) return;
                try
                {
                    // The code is copied into a string for the call. The returned array itself is
                    // cleared in finally after every attempt, whether it succeeded or failed.
                    await Task.Run(() => account.Login(owner, null, challenge, new string(code)));
                    return;
                }
                catch (AccountException failure) when (failure.Status == 400)
                {
                    message = failure.Message;
                }
                finally { Array.Clear(code); }
            }
            throw new AccountException(400, "Повторите вход в аккаунт.");
        }
        await Task.Run(() => account.AcceptProviderLogin(reply));
    }

    /// <summary>
    /// Confirms that a provider sign-in should join an existing account. The server mails a code to
    /// the address; the prompt allows at most 6 characters. The trimmed code and claim are then
    /// exchanged for a sign-in reply. Cancelling the prompt stops the flow.
    /// </summary>
    private async Task ProviderLink(string claim, string address)
    {
        await Task.Run(() => account.ProviderRequest("oauth-link-send", new { claim, address }, false));
        var code = await Ui.Prompt(this, "Подтвердите вход", $"Код отправлен на {address}. Введите его, чтобы войти в существующий кабинет. Ваши ID и контакты сохранятся.",
            false, "Код из письма", "Подтвердить", 6);
        if (code == null) return;
        var reply = await Task.Run(() => account.ProviderRequest("oauth-link-confirm", new { claim, address, code = code.Trim() }, false));
        await CompleteProvider(reply!);
    }

    /// <summary>
    /// Modal form for creating an account from a provider claim. The email is read-only when the
    /// provider supplied one. The consent checkbox must be ticked. The server's registration reply
    /// becomes the dialog result.
    /// </summary>
    private async Task ProviderRegistration(string claim, string address)
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Window(window, "Создать кабинет РуЭкран", 560, 500);
        var email = new TextBox { Text = address, IsReadOnly = address.Length > 0, Watermark = "Электронная почта", MaxLength = 254 };
        var agree = new CheckBox { Content = "Принимаю условия и даю согласие на обработку данных" };
        var error = Ui.Text("");
        var saving = false;
        var create = Ui.Button("Создать кабинет", async () =>
        {
            // saving blocks double submission while the request is in flight. It is reset in
            // finally, so a failure allows a retry.
            if (saving) return;
            if (agree.IsChecked != true) { error.Text = "Подтвердите согласие."; return; }
            saving = true;
            try
            {
                var selected = email.Text?.Trim() ?? "";
                var created = await Task.Run(() => account.ProviderRequest("oauth-register", new
                {
                    claim, address = selected, consent = true, consent_version = LegalDocuments.Version("consent")
                }, false));
                // Closing with the server reply hands it to the branches below. A dialog closed
                // any other way yields null and ends the flow.
                window.Close(created);
            }
            catch (Exception failure) { error.Text = failure.Message; }
            finally { saving = false; }
        }, true);
        window.Content = Ui.Dialog(Ui.Stack(Ui.Text("Создать кабинет РуЭкран", 23, true), email, agree,
            Ui.Button("Согласие на обработку данных", async () => await Ui.Notice(window, "Согласие", LegalDocuments.Read("consent"))),
            Ui.Button("Политика конфиденциальности", async () => await Ui.Notice(window, "Конфиденциальность", LegalDocuments.Read("privacy"))), error), create);
        var done = await window.ShowDialog<Dictionary<string, object?>?>(this);
        if (done == null) return;
        // link_required routes to the existing-account confirmation, using the email the server
        // returned.
        if (AccountJson.Flag(done, "link_required"))
        {
            await ProviderLink(claim, AccountJson.Text(done, "email"));
            return;
        }
        // A token or a second-factor requirement means sign-in can finish now. Otherwise the
        // server expects the address to be confirmed by mail first.
        if (done.ContainsKey("token") || AccountJson.Flag(done, "two_factor_required"))
        {
            await CompleteProvider(done);
            return;
        }
        await Ui.Notice(this, "Проверьте почту", "Откройте ссылку из письма, чтобы подтвердить адрес и завершить создание кабинета.");
    }

    /// <summary>
    /// Selects the IDs tab (index 1). It re-renders at once only when signed in; otherwise the
    /// choice waits for a later signed-in render.
    /// </summary>
    public void ShowIds()
    {
        preferredTab = 1;
        if (account.SignedIn) Render();
    }

    public AccountWindow(Runtime runtime, Action changed, Action<string, bool> connect)
    {
        this.runtime = runtime;
        account = runtime.Account;
        // Sets accountClosed so the provider polling loop and its post-await checks stop working
        // on a closed window.
        Closed += (_, _) => accountClosed = true;
        this.changed = changed;
        this.connect = connect;
        // Called before any content is built. What it does to the window is defined by
        // SecurityWindow.
        SecurityWindow.Protect(runtime, this);
        Ui.Window(this, "Личный кабинет", 540, 560);
        var root = new DockPanel();
        DockPanel.SetDock(accountHeader, Dock.Top);
        root.Children.Add(accountHeader);
        // The status line is docked before body is added, so body fills the space left between
        // header and status.
        DockPanel.SetDock(message, Dock.Bottom);
        message.Margin = new Avalonia.Thickness(0, 10, 0, 0);
        root.Children.Add(message);
        root.Children.Add(body);
        Content = new Border { Padding = new Avalonia.Thickness(24, 18), Child = root };
        Render();
    }

    /// <summary>
    /// Wraps a UI action. The body stays disabled and busy stays set until the action and follow-up
    /// work finish. Calls arriving meanwhile return at once and are dropped, not queued.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        body.IsEnabled = false;
        message.Text = "Пожалуйста, подождите…";
        try
        {
            await action();
            // After any successful action while signed in, the device is attached if needed. The
            // changed callback then runs, followed by a full re-render.
            if (account.SignedIn) await Task.Run(() => account.TryAttach(runtime));
            message.Text = "";
            changed();
            Render();
        }
        catch (AccountException failure) when (failure.Status == 428)
        {
            var next = AccountJson.Text(failure.Reply, "challenge");
            if (!Regex.IsMatch(next, "^[A-Za-z0-9_-]{43}$"))
            {
                message.Text = "Не удалось проверить запрос второго фактора.";
                return;
            }
            challenge = next;
            message.Text = failure.Message;
            RenderLogin();
        }
        catch (Exception failure)
        {
            message.Text = failure.Message;
            // Other failures keep the current dashboard when still signed in. A sign-out or
            // expired session re-renders to the login form.
            if (!account.SignedIn) Render();
        }
        finally
        {
            busy = false;
            body.IsEnabled = true;
        }
    }

    /// <summary>
    /// Chooses one of three views: unavailable, login, or dashboard. It does so from
    /// account.Available and account.SignedIn alone.
    /// </summary>
    private void Render()
    {
        if (!account.Available)
        {
            AccountSize(false);
            body.Content = Ui.Text("Личный кабинет недоступен в этой конфигурации.");
        }
        else if (!account.SignedIn)
        {
            AccountSize(false);
            RenderLogin();
        }
        else RenderConnected();
    }

    /// <summary>
    /// Wraps each tab's content in a vertical-only scroll viewer, so wide rows wrap or trim instead
    /// of scrolling sideways.
    /// </summary>
    private static TabItem Tab(string title, Control child) =>
        new() { Header = Ui.Text(title), FontSize = 14, Content = new ScrollViewer { Content = child, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };

    /// <summary>
    /// Rebuilds the login form. The code field shows only while a challenge is stored, so after a
    /// 428 the same form collects the authenticator code.
    /// </summary>
    private void RenderLogin()
    {
        var name = new TextBox { Watermark = "Адрес электронной почты", Text = loginName };
        var password = new TextBox { Watermark = "Пароль личного кабинета", PasswordChar = '●' };
        var code = new TextBox { Watermark = "Код из приложения-аутентификатора", IsVisible = challenge != null };
        var login = Ui.Button("Войти", async () => await Run(async () =>
        {
            var email = name.Text;
            var secret = password.Text;
            var otp = code.Text;
            // Remembered before the call, so the typed email stays in the field even if login
            // fails and the form is rebuilt.
            loginName = email ?? "";
            try
            {
                await Task.Run(() => account.Login(email, secret, challenge, otp));
                // Cleared only after a successful login. A failed code keeps the challenge so the
                // user can retry.
                challenge = null;
            }
            finally { password.Text = ""; }
        }), true);
        var register = new WrapPanel { Orientation = Orientation.Horizontal };
        register.Children.Add(Ui.Button("Создать аккаунт", async () => await Run(Register)));
        register.Children.Add(Ui.Button("Забыли пароль?", async () =>
        {
            var email = await Ui.Prompt(this, "Восстановление пароля", "Укажите адрес электронной почты", false, null, null, 1024);
            if (string.IsNullOrWhiteSpace(email)) return;
            await Run(async () =>
            {
                // The same notice follows a successful request whether or not the address exists.
                await Task.Run(() => account.Public("forgot", new { email }));
                await Ui.Notice(this, "Проверьте почту", "Если этот адрес зарегистрирован, на него придёт письмо со ссылкой для восстановления пароля.");
            });
        }));
        body.Content = new ScrollViewer
        {
            Content = Ui.Stack(Ui.Text("Вход в РуЭкран", 21, true), name, password, code, login, ProviderButtons(false),
                register, Ui.Text("Пароль личного кабинета отличается от пароля для подключения к компьютеру.", 13)),
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
        };
    }

    /// <summary>
    /// Shows the registration form with the consent text from an embedded resource. The SHA-256
    /// hash of that text is sent with the request.
    /// </summary>
    private async Task Register()
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Window(window, "Создание аккаунта", 590, 620);
        var email = new TextBox { Watermark = "Электронная почта" };
        var password = new TextBox { Watermark = "Пароль", PasswordChar = '●' };
        string consent;
        using (var stream = typeof(AccountWindow).Assembly.GetManifestResourceStream("SoldeLin.Legal.consent.txt")!)
        using (var reader = new StreamReader(stream)) consent = reader.ReadToEnd().Replace("\r\n", "\n");
        // The last non-blank line must be a revision tag: a four-digit year beginning with 20, two
        // two-digit fields, a fixed marker and a version number starting from 1. Otherwise
        // registration stops before the form opens, and Run shows the exception text.
        if (!Regex.IsMatch(consent.TrimEnd().Split('\n').Last().Trim(), @"^20[0-9]{2}-[0-9]{2}-[0-9]{2}-cymetra-v[1-9][0-9]*$"))
            throw new InvalidDataException("Редакция согласия");
        var agree = new CheckBox { Content = "Принимаю условия и даю согласие на обработку данных" };
        var saving = false;
        var error = Ui.Text("");
        // Runs as an event handler. Every exception from the request is caught and shown in the
        // form, and saving is reset in finally.
        async void CreateAccount()
        {
            if (agree.IsChecked != true) { error.Text = "Подтвердите согласие."; return; }
            if (saving) return;
            saving = true;
            var request = new
            {
                email = email.Text,
                password = password.Text,
                consent_sha256 = AccountStorage.Hash(consent)
            };
            try
            {
                await Task.Run(() => account.Public("register", request));
                password.Text = "";
                await Ui.Notice(window, "Проверьте почту", "Откройте ссылку в письме, чтобы подтвердить адрес, затем войдите в аккаунт.");
                window.Close();
            }
            catch (Exception failure)
            {
                error.Text = failure.Message;
            }
            finally
            {
                saving = false;
            }
        }
        var create = Ui.Button("Создать аккаунт", CreateAccount, true);
        window.Content = Ui.Dialog(Ui.Stack(email, password,
            new ScrollViewer { Content = Ui.Text(consent, 12), Height = 220 }, agree, error), create);
        // Awaited inside Run, so busy stays set and the dashboard stays disabled until this dialog
        // closes.
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Adds or edits an address-book contact. A null current means a new contact with an editable
    /// ID and revision 0. An existing contact keeps its ID read-only and sends its stored revision
    /// with both save and delete.
    /// </summary>
    public async Task EditContact(Dictionary<string, object?>? current)
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Window(window, "Контакт", 490, 390);
        var id = new TextBox { Watermark = "ID устройства", Text = current == null ? "" : AccountJson.Text(current, "id"), IsReadOnly = current != null };
        var name = new TextBox { Watermark = "Название", Text = current == null ? "" : AccountJson.Text(current, "name") };
        var favorite = new CheckBox { Content = "Избранное", IsChecked = current != null && AccountJson.Flag(current, "favorite") };
        var saving = false;
        var error = Ui.Text("");
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Ui.Button("Сохранить", async () =>
        {
            if (saving) return;
            saving = true;
            // Field values are read on the UI thread before the background call.
            var selectedId = id.Text; var selectedName = name.Text; var selectedFavorite = favorite.IsChecked == true;
            try
            {
                // The fourth argument false means save. The delete button below passes true with
                // favorite forced to false.
                await Task.Run(() => account.Contact(selectedId, selectedName, selectedFavorite, false, current == null ? 0 : AccountJson.Number(current, "revision")));
                changed();
                window.Close();
                // On success the dialog closes and the view is rebuilt. Errors stay in the dialog
                // so the user can correct the input.
                Render();
            }
            catch (Exception failure) { error.Text = failure.Message; }
            finally { saving = false; }
        }, true));
        if (current != null) buttons.Children.Add(Ui.Button("Удалить", async () =>
        {
            if (saving) return;
            saving = true;
            var selectedId = id.Text; var selectedName = name.Text;
            try
            {
                await Task.Run(() => account.Contact(selectedId, selectedName, false, true, AccountJson.Number(current, "revision")));
                changed();
                window.Close();
                Render();
            }
            catch (Exception failure) { error.Text = failure.Message; }
            finally { saving = false; }
        }));
        window.Content = Ui.Dialog(Ui.Stack(id, name, favorite, error), buttons);
        // Called through Run from the dashboard, so when this returns Run also re-attaches, calls
        // changed and renders again.
        await window.ShowDialog(this);
    }
}
