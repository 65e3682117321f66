/*
 * Builds and drives the main Avalonia window of the Linux client. The sidebar holds the local ID,
 * the one-time password, the theme choice and account entry. The work area holds the outgoing
 * connection form, the incoming-session notice, server banners and past contacts. On first open
 * the window asks for consent, starts a Runtime through GuiStartup and wires its callbacks,
 * posting UI work to the UI thread, then starts presence, banner loading and account restore.
 * RenderContacts rebuilds contact cards from the store chosen by History, a DispatcherTimer polls
 * the clipboard and network-trust requests, and closing usually hides the window to the tray.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using Ellipse = Avalonia.Controls.Shapes.Ellipse;

namespace SoldeLin.Linux;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Native probe used by SetupTray; a return value of 1 is the only result that lets the tray
    /// icon be created.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("soldelin-portal", EntryPoint = "RuTrayAvailable", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    static extern int RuTrayAvailable();
    /// <summary>
    /// Labels assigned once in the constructor. id shows the formatted local ID and is also a
    /// copy-to-clipboard control. accountStatus shows the signed-in username or the last error from
    /// contact and account actions.
    /// </summary>
    readonly TextBlock status, incoming, id, password, empty, accountStatus;
    readonly TextBox target;
    readonly Ellipse connectionDot;
    /// <summary>
    /// Open viewer windows. Join adds each one and its Closed handler removes it again, and
    /// ClipboardTick forwards local clipboard changes to every entry.
    /// </summary>
    readonly List<ViewerWindow> viewers = new List<ViewerWindow>();
    /// <summary>
    /// guestHistory is created in the constructor and used while signed out. History rebuilds
    /// accountHistory lazily whenever historyOwner no longer matches the signed-in username.
    /// </summary>
    HistoryStore? guestHistory, accountHistory;
    string? historyOwner;
    readonly WrapPanel contactPanel;
    readonly DispatcherTimer clipboardTimer;
    /// <summary>
    /// Last clipboard text seen or written here, and null until the first poll, which only records
    /// a baseline. ReceiveClipboard also sets it, so text that arrives from a peer is not sent back
    /// out on the next tick.
    /// </summary>
    string? clipboardText;
    /// <summary>
    /// Set while ClipboardTick runs, so a tick that fires during a slow await returns at once
    /// instead of overlapping the running one.
    /// </summary>
    bool polling;
    /// <summary>
    /// trustPrompt blocks a second trust dialog while one is open. declinedTrust holds the last
    /// refused request, so the same request is not asked again on every tick.
    /// </summary>
    bool trustPrompt;
    string declinedTrust = "";
    /// <summary>
    /// Contact tab shown: 0 is recent sessions, 1 is favorites and 2 is the address book, matching
    /// the filter in RenderContacts.
    /// </summary>
    int section;
    /// <summary>
    /// True for compact cards without thumbnails. The value is loaded from UiPreferences and saved
    /// by SetContactView.
    /// </summary>
    bool listView;
    AccountWindow? accountWindow;
    /// <summary>
    /// Cancelled by the Closed handler. Startup, tray setup and banner loading check it, so work
    /// that finishes after close is disposed rather than shown.
    /// </summary>
    readonly CancellationTokenSource startupCancellation = new CancellationTokenSource();
    /// <summary>
    /// One chat window per incoming peer, keyed by the peer object; the entry is removed when its
    /// window closes.
    /// </summary>
    readonly Dictionary<IIncomingPeer, (Window Window, ChatPanel Panel)> chats = new Dictionary<IIncomingPeer, (Window Window, ChatPanel Panel)>();
    /// <summary>
    /// Column for the "right" banner slot. ResizeContent shows it only when that slot exists and
    /// the content area is wide enough.
    /// </summary>
    readonly Border rightContent = new Border { IsVisible = false, Margin = new Thickness(16, 0, 0, 0) };
    readonly Border sidebarContent = new Border();
    readonly Border newsContent = new Border { IsVisible = false };
    readonly TextBlock sidebarTitle = Ui.Text("Персональный ID уже доступен", 14);
    readonly TextBlock sidebarText = Ui.Text("Выберите удобный номер в личном кабинете и закрепите его за своим компьютером.", 13);
    readonly Image sidebarImage = new Image { IsVisible = false, Stretch = Avalonia.Media.Stretch.UniformToFill, MaxHeight = 170 };
    /// <summary>
    /// Banner content currently on screen. ShowContent disposes the previous value after the swap,
    /// and the Closed handler disposes the last one.
    /// </summary>
    ClientContent? displayedContent;
    Grid? connectionRow;
    /// <summary>
    /// announcement is a hash key of the current news item, or empty when there is none.
    /// dismissedAnnouncement is the key the user closed; it is persisted in a sealed file, so the
    /// item stays hidden across runs.
    /// </summary>
    string announcement = "";
    string dismissedAnnouncement = "";
    LinuxPresence? presence;
    /// <summary>
    /// Maps each rendered card to its ID, display name and status dot, so UpdatePresenceCards can
    /// recolor cards without rebuilding them. RenderContacts clears it on every rebuild.
    /// </summary>
    readonly Dictionary<Button, (string Id, string Name, Ellipse Dot)> presenceCards = new Dictionary<Button, (string, string, Ellipse)>();
    TrayIcon? tray;
    /// <summary>
    /// Set by the tray quit item or a declined consent, so TrayClosing lets the window really close
    /// instead of hiding it.
    /// </summary>
    bool quitWindow;
    AnnotationOverlays? annotations;
    readonly TextBlock fileNotice = new TextBlock { IsVisible = false, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
    /// <summary>
    /// Null until startup in the Opened handler completes. While it is null, most handlers return
    /// early or do nothing.
    /// </summary>
    Runtime? runtime;
    /// <summary>
    /// Guards the Opened handler, so startup runs only once even when the window is shown again
    /// after being hidden.
    /// </summary>
    bool startupStarted;

    /// <summary>
    /// Builds the two-button light/dark switch. refreshTheme highlights the button that matches
    /// Ui.Dark. It subscribes to the shared Ui.ThemeChanged event and unsubscribes when this window
    /// closes, so the static event stops calling into a closed window. It runs once at once so the
    /// initial highlight is correct.
    /// </summary>
    Control ThemeSelector()
    {
        Grid choice = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 3 };
        Button light = Ui.Button("", () => Ui.Theme(false));
        Button dark = Ui.Button("", () => Ui.Theme(true));
        void Fill(Button button, string glyph, string text)
        {
            button.MinHeight = 30;
            button.Padding = new Thickness(6, 2);
            button.Content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Spacing = 7, Children = { Icons.ThemeGlyph(glyph == "moon"), Ui.Text(text, 13) } };
            Avalonia.Automation.AutomationProperties.SetName(button, text + " тема");
        }
        Fill(light, "sun", "Светлая");
        Fill(dark, "moon", "Тёмная");
        choice.Children.Add(light);
        Grid.SetColumn(dark, 1);
        choice.Children.Add(dark);
        Action refreshTheme = () =>
        {
            foreach (Button button in new[] { light, dark })
            {
                // The dark button is active when Ui.Dark is true, and the light button when it is
                // false.
                bool active = button == dark ? Ui.Dark : !Ui.Dark;
                button.Background = active ? Ui.CardFill : Brushes.Transparent;
                button.BorderBrush = active ? Ui.Line : Brushes.Transparent;
                button.BorderThickness = new Thickness(1);
            }
        };
        Ui.ThemeChanged += refreshTheme;
        Closed += (_, __) => Ui.ThemeChanged -= refreshTheme;
        refreshTheme();
        return new Border { Child = choice, CornerRadius = new CornerRadius(9), BorderBrush = Ui.Line, BorderThickness = new Thickness(1), Padding = new Thickness(4), Margin = new Thickness(0, 8, 0, 0) };
    }

    /// <summary>
    /// Builds one contact card as a button that fills the target box with the ID and connects on
    /// click. Tile mode stacks a thumbnail or colored fallback over three text rows; list mode uses
    /// a small icon and two rows. The status dot is registered in presenceCards. Any decoded
    /// thumbnail is kept in Tag so RenderContacts can dispose it before the next rebuild.
    /// </summary>
    Button ContactCard(Contact row, HistoryStore store)
    {
        Grid text = new Grid { RowDefinitions = new RowDefinitions(listView ? "24,22" : "23,18,20") };
        text.Margin = listView ? new Thickness(62, 8, 32, 8) : new Thickness(12, 4, 12, 3);
        TextBlock name = Ui.Text(row.Display, 14, true);
        name.MaxLines = 1;
        name.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
        text.Children.Add(name);
        if (!listView)
        {
            // The second row stays blank when the remote name equals the display name, so the same
            // text is not shown twice.
            TextBlock remote = Ui.Text(row.RemoteName == row.Display ? "" : row.RemoteName, 13, false);
            remote.MaxLines = 1;
            remote.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            remote.Foreground = Ui.Muted;
            Grid.SetRow(remote, 1);
            text.Children.Add(remote);
        }
        TextBlock idLabel = Ui.Text(FormatId(row.Id), 13);
        idLabel.Foreground = Ui.Muted;
        Grid.SetRow(idLabel, listView ? 1 : 2);
        text.Children.Add(idLabel);

        Grid content = new Grid { RowDefinitions = new RowDefinitions(listView ? "*" : "96,70") };
        Bitmap? thumbnail = null;
        if (!listView)
        {
            int color = 0;
            // Stable string hash of the ID, masked to stay non-negative so the modulo below always
            // picks an index from 0 to 3. For example, ID "12" gives 49, then 49*31+50 = 1569, and
            // 1569 % 4 = 1 selects the second color.
            foreach (char value in row.Id) color = (color * 31 + value) & int.MaxValue;
            string[] colors = { "#8B9DB7", "#A39DBB", "#94ABAE", "#B097AC" };
            Control symbol = Icons.Glyph("monitor", Brush.Parse("#D6E6F9"));
            symbol.Width = 48;
            symbol.Height = 42;
            Border fallback = new Border { Background = Brush.Parse(colors[color % 4]), Child = symbol };
            Border preview = fallback;
            try
            {
                // If the store has no thumbnail, the colored fallback stays. A failure to read or
                // decode also keeps the fallback and reports the message in accountStatus.
                byte[]? png = store.Thumbnail(row.Id);
                if (png != null)
                {
                    thumbnail = new Bitmap(new MemoryStream(png));
                    // The PNG bytes are cleared once the bitmap has been decoded from them.
                    Array.Clear(png, 0, png.Length);
                    preview.Child = new Image { Source = thumbnail, Stretch = Avalonia.Media.Stretch.UniformToFill };
                }
            }
            catch (Exception exception) { accountStatus.Text = "Не удалось открыть миниатюру: " + exception.Message; }
            content.Children.Add(preview);
            Grid.SetRow(text, 1);
        }
        else
        {
            Control symbol = Icons.Glyph("monitor", null);
            symbol.Width = 31;
            symbol.Height = 29;
            symbol.HorizontalAlignment = HorizontalAlignment.Left;
            symbol.Margin = new Thickness(17, 0, 0, 0);
            content.Children.Add(symbol);
        }
        content.Children.Add(text);
        Ellipse state = new Ellipse
        {
            Width = 13,
            Height = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = listView ? VerticalAlignment.Center : VerticalAlignment.Top,
            Margin = listView ? new Thickness(0, 0, 15, 0) : new Thickness(0, 11, 12, 0),
            Stroke = Brushes.White,
            StrokeThickness = 2,
            IsHitTestVisible = false
        };
        // In tile mode the dot spans both rows, so it sits on the top-right corner of the
        // thumbnail.
        Grid.SetRowSpan(state, listView ? 1 : 2);
        content.Children.Add(state);
        Button box = Ui.Button("", () => { target.Text = row.Id; Connect(false); });
        box.Content = new Border { Child = content, CornerRadius = new CornerRadius(9), ClipToBounds = true };
        // List cards take their width from CompactContactWidth so they fill the panel's columns;
        // tiles are fixed at 200 by 166.
        box.Width = listView ? CompactContactWidth() : 200;
        box.Height = listView ? 70 : 166;
        box.Padding = new Thickness(0);
        box.CornerRadius = new CornerRadius(9);
        box.BorderBrush = Ui.Line;
        box.BorderThickness = new Thickness(1);
        box.Margin = new Thickness(0, 0, 10, 10);
        box.Tag = thumbnail;
        Avalonia.Controls.ToolTip.SetTip(box, row.Display + "\n" + FormatId(row.Id));
        presenceCards.Add(box, (row.Id, row.Display, state));

        return box;
    }

    /// <summary>
    /// Returns the guest store while there is no runtime or the account is signed out. For a
    /// signed-in user the store sits under the profile's accounts folder, named by the lowercase
    /// hex SHA-256 of the lowercased UTF-8 username. Usernames that differ only in case therefore
    /// share one store. The store is recreated only when the username changes.
    /// </summary>
    HistoryStore History
    {
        get
        {
            if (runtime == null || !runtime.Account.SignedIn) return guestHistory!;
            string owner = runtime.Account.Username;
            if (historyOwner != owner)
            {
                historyOwner = owner;
                string folder = Convert.ToHexString(Crypto.Sha256(System.Text.Encoding.UTF8.GetBytes(owner.ToLowerInvariant()))).ToLowerInvariant();
                accountHistory = new HistoryStore(Path.Combine(Program.Profile.Path, "accounts", folder));
            }
            return accountHistory!;
        }
    }

    /// <summary>
    /// Opens the account window once and reactivates it on later calls; its Closed handler clears
    /// the field so the next call creates a new window. The callback passed in lets the account
    /// window start a connection or a file transfer to a chosen ID.
    /// </summary>
    void OpenAccount()
    {
        if (runtime == null) return;
        if (accountWindow != null) { accountWindow.Activate(); return; }
        accountWindow = new AccountWindow(runtime, AccountChanged,
            (id, files) => { target.Text = id; Connect(files); });
        accountWindow.Closed += (_, __) => accountWindow = null;
        accountWindow.Show(this);
    }
    /// <summary>
    /// With a null runtime, OpenAccount returns without creating a window, and the null-conditional
    /// ShowIds call then does nothing.
    /// </summary>
    void OpenPersonalIds() { OpenAccount(); accountWindow?.ShowIds(); }

    /// <summary>
    /// Runs after sign-in state or contact data changes. It merges the account's state into the
    /// account store, shows the username or hides an empty label, and rebuilds the cards. Any
    /// exception goes to accountStatus.
    /// </summary>
    void AccountChanged()
    {
        try
        {
            if (runtime?.Account.SignedIn == true)
            {
                History.Merge(runtime.Account.State);
                accountStatus.Text = runtime.Account.Username;
            }
            else accountStatus.Text = "";
            accountStatus.IsVisible = !string.IsNullOrEmpty(accountStatus.Text);
            RenderContacts();
        }
        catch (Exception exception) { accountStatus.Text = exception.Message; accountStatus.IsVisible = true; }
    }

    /// <summary>
    /// Rebuilds all contact cards from the current History store, and does nothing before the
    /// constructor creates the guest store. It disposes the thumbnail bitmaps in the old cards' Tag
    /// and clears presenceCards. Presence receives every stored ID, even though only the current
    /// section is drawn. Each menu action saves locally and then calls AccountChanged, which
    /// rebuilds the panel again.
    /// </summary>
    void RenderContacts()
    {
        if (guestHistory == null) return;
        foreach (Control child in contactPanel.Children)
            if (child.Tag is IDisposable preview) preview.Dispose();
        contactPanel.Children.Clear();
        presenceCards.Clear();
        HistoryStore store = History;
        presence?.SetContacts(store.Items.Select(row => row.Id));
        // Section 0 hides entries for this computer's current or original ID. Sections 1 and 2
        // show only favorites or address-book entries.
        foreach (Contact row in store.Items.Where(c =>
            (section == 0 && (runtime == null || (c.Id != runtime.Identity.Id && c.Id != runtime.Identity.OriginalId))) ||
            (section == 1 && c.Favorite) || (section == 2 && c.InBook)))
        {
            Button box = ContactCard(row, store);
            MenuItem heart = new MenuItem
            {
                Header = row.Favorite ? "Убрать из избранного" : "В избранное"
            };
            heart.Click += async (_, __) =>
            {
                // When signed in, the favorite flag goes to the account first, off the UI thread.
                // The local row is flipped and saved only if that call succeeds, so a failed call
                // leaves both sides unchanged.
                try { if (runtime?.Account.SignedIn == true) await Task.Run(() => runtime.Account.Contact(row.Id, row.Display, !row.Favorite, false, row.Revision)); row.Favorite = !row.Favorite; store.Save(row); AccountChanged(); }
                catch (Exception exception) { accountStatus.Text = exception.Message; }
            };
            MenuItem book = new MenuItem
            {
                Header = "В адресную книгу"
            };
            book.Click += async (_, __) =>
            {
                // Adding to the address book keeps the favorite flag as it is and marks the row
                // InBook locally after the account call succeeds.
                try { if (runtime?.Account.SignedIn == true) await Task.Run(() => runtime.Account.Contact(row.Id, row.Display, row.Favorite, false, row.Revision)); row.InBook = true; store.Save(row); AccountChanged(); }
                catch (Exception exception) { accountStatus.Text = exception.Message; }
            };
            MenuItem files = new MenuItem
            {
                Header = "Передать файлы"
            };
            files.Click += (_, __) => { target.Text = row.Id; Connect(true); };
            MenuItem rename = new MenuItem
            {
                Header = "Изменить название"
            };
            rename.Click += async (_, __) =>
            {
                // The prompt accepts up to 1024 characters, but names longer than 80 are rejected
                // here with a message and nothing is saved. A null result means the prompt was
                // cancelled.
                string? value = await Ui.Prompt(this, "Название устройства", "Введите название", false, null, null, 1024);
                if (value == null) return;
                if (value.Length > 80) { accountStatus.Text = "Не более 80 символов."; return; }
                try
                {
                    // Renaming and removal go to the account only for rows already in the address
                    // book; other rows change only in the local store.
                    if (runtime?.Account.SignedIn == true && row.InBook)
                        await Task.Run(() => runtime.Account.Contact(row.Id, value, row.Favorite, false, row.Revision));
                    row.Name = value; store.Save(row); AccountChanged();
                }
                catch (Exception exception) { accountStatus.Text = exception.Message; }
            };
            MenuItem remove = new MenuItem
            {
                Header = "Удалить устройство"
            };
            remove.Click += async (_, __) =>
            {
                try
                {
                    if (runtime?.Account.SignedIn == true && row.InBook)
                        await Task.Run(() => runtime.Account.Contact(row.Id, row.Display, false, true, row.Revision));
                    store.Remove(row.Id); AccountChanged();
                }
                catch (Exception exception) { accountStatus.Text = exception.Message; }
            };
            // Fixed menu order. The forget-password item is appended only when a saved password
            // exists for that ID.
            List<Control?> menuItems = new List<Control?> { heart, rename, book, files, remove };
            if (runtime != null && PeerPasswordChoice.Has(runtime, row.Id))
            {
                MenuItem forget = new MenuItem { Header = "Забыть сохранённый пароль" };
                forget.Click += (_, __) =>
                {
                    try
                    {
                        PeerPasswordChoice.Forget(runtime, row.Id);
                        RenderContacts();
                    }
                    catch (Exception exception) { accountStatus.Text = exception.Message; }
                };
                menuItems.Add(forget);
            }
            box.ContextMenu = new ContextMenu { ItemsSource = menuItems };
            contactPanel.Children.Add(box);
        }
        // The placeholder text shows only when the filtered section has no cards.
        empty.IsVisible = contactPanel.Children.Count == 0;
        // Dots are refreshed at once because the new cards are created without a fill.
        UpdatePresenceCards();
    }

    /// <summary>
    /// Splits the panel into columns at least 250 wide and returns the per-card width minus 12,
    /// never under 220. A 1000-wide panel gives 4 columns and 1000/4-12 = 238. Before layout, a
    /// width of 0 is raised to 230, giving 1 column and 218, which is clamped to 220.
    /// </summary>
    double CompactContactWidth()
    {
        double width = Math.Max(230, contactPanel.Bounds.Width);
        int columns = Math.Max(1, (int)(width / 250));
        return Math.Max(220, (width / columns) - 12);
    }

    /// <summary>
    /// Runs when the panel resizes. Tiles have a fixed width, so only list mode needs adjusting.
    /// </summary>
    void ResizeCompactContacts()
    {
        if (!listView) return;
        foreach (Control child in contactPanel.Children) child.Width = CompactContactWidth();
    }

    /// <summary>
    /// Groups a numeric ID for display. An 11-character ID starting with 8 is split 1-3-3-2-2, so
    /// "81234567890" becomes "8 123 456 78 90". Any other ID is grouped in threes from the right:
    /// "735601155" becomes "735 601 155" and "1234567890" becomes "1 234 567 890". An empty string
    /// returns empty.
    /// </summary>
    internal static string FormatId(string id)
    {
        if (id.Length == 11 && id[0] == '8')
            return id.Substring(0, 1) + " " + id.Substring(1, 3) + " " + id.Substring(4, 3) + " " + id.Substring(7, 2) + " " + id.Substring(9);
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        for (int index = 0; index < id.Length; index++)
        {
            if (index > 0 && (id.Length - index) % 3 == 0) text.Append(' ');
            text.Append(id[index]);
        }
        return text.ToString();
    }

    /// <summary>
    /// Builds the whole layout synchronously and renders the guest history, but creates no runtime.
    /// The runtime is created in the Opened handler, so every runtime-dependent handler wired here
    /// checks it for null.
    /// </summary>
    public MainWindow()
    {
        Ui.Window(this, "РуЭкран", 1320, 860);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The window is maximized here and again after a short delay in Opened; render tests keep
        // the 1320 by 860 size set above.
        if (!Program.RenderTest) WindowState = WindowState.Maximized;
        MinWidth = 900;
        MinHeight = 650;
        status = Ui.Text("Запуск…", 14);
        incoming = Ui.Text("Ваш экран просматривают", 14, true);
        id = Ui.Text("—", 18);
        password = Ui.Text("—", 18);
        empty = Ui.Text("Здесь появятся ваши подключения", 14);
        accountStatus = Ui.Text("", 12);
        target = new TextBox { Watermark = "Введите ID устройства", MinHeight = 46 };
        connectionDot = new Ellipse { Width = 9, Height = 9, Fill = Brush.Parse("#A7B2C2"), VerticalAlignment = VerticalAlignment.Center };
        guestHistory = new HistoryStore(Program.Profile.Path);
        contactPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        // The view mode is read before the first RenderContacts, so the initial cards already use
        // the saved layout.
        listView = UiPreferences.Load().RecentSessionsAsList;

        Grid root = new Grid { ColumnDefinitions = new ColumnDefinitions("278,*") };
        StackPanel sidebar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { Icons.Brand(38), Ui.Text("РуЭкран", 24, true) }
        };
        accountStatus.IsVisible = false;
        Control theme = ThemeSelector();
        DockPanel yourIdHeader = new DockPanel();
        Button settings = Icons.Tool("settings", "Настройки", () =>
        {
            try { if (runtime != null) new SettingsWindow(runtime, Settings).Show(this); }
            catch (Exception exception) { status.Text = exception.Message; }
        }, false);
        DockPanel.SetDock(settings, Dock.Right);
        yourIdHeader.Children.Add(settings);
        yourIdHeader.Children.Add(Ui.Text("Ваш ID", 13));
        DockPanel passwordRow = new DockPanel();
        List<MenuItem> passwordLengths = new List<MenuItem>();
        // The refresh button's context menu offers fixed password lengths of 6, 8 or 10; each item
        // regenerates and redisplays the password.
        foreach (int length in new[] { 6, 8, 10 })
        {
            MenuItem item = new MenuItem { Header = length + " символов" };
            item.Click += (_, __) => { if (runtime != null) { runtime.RegeneratePassword(length); password.Text = runtime.Password; } };
            passwordLengths.Add(item);
        }
        Button refreshPassword = Icons.Tool("refresh", "Обновить одноразовый пароль", () =>
        {
            if (runtime == null) return;
            // The plain refresh passes 0 instead of a length.
            runtime.RegeneratePassword(0);
            password.Text = runtime.Password;
        }, false);
        refreshPassword.ContextMenu = new ContextMenu { ItemsSource = passwordLengths };
        DockPanel.SetDock(refreshPassword, Dock.Right);
        passwordRow.Children.Add(refreshPassword);
        passwordRow.Children.Add(password);
        // Declared before assignment so the click handler can update the button's own caption
        // after the access editor closes.
        Button permanentAccess = null!;
        permanentAccess = Ui.Button("Постоянный доступ", async () =>
        {
            if (runtime == null) return;
            await AccessSettings.Edit(this, runtime);
            permanentAccess.Content = runtime.HasPermanentPassword ? "Изменить пароль" : "Постоянный доступ";
        });
        Button account = Ui.Button("Личный кабинет", OpenAccount, true);
        account.Content = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, Children = { Icons.Glyph("account", Brushes.White), Ui.Text("Личный кабинет", 15, true) } };
        ((TextBlock)((StackPanel)account.Content).Children[1]).Foreground = Brushes.White;
        // Must run after the account button is built, because the sidebar card embeds that button
        // together with accountStatus.
        InitializeSidebar(account);
        settings.Height = settings.Width = settings.MinHeight = 24; settings.Padding = new Thickness(1); settings.Background = Brushes.Transparent;
        refreshPassword.Height = refreshPassword.Width = refreshPassword.MinHeight = 28; refreshPassword.Padding = new Thickness(3); refreshPassword.Background = Brushes.Transparent;
        permanentAccess.MinHeight = 30; permanentAccess.Padding = new Thickness(8, 4);
        StackPanel idStack = Ui.Stack(yourIdHeader, id);
        idStack.Spacing = 5;
        Border idBox = Ui.Card(idStack);
        idBox.Padding = new Thickness(14, 10);
        StackPanel passStack = Ui.Stack(Ui.Text("Одноразовый пароль", 13), passwordRow, permanentAccess);
        passStack.Spacing = 7;
        Border passBox = Ui.Card(passStack);
        passBox.Padding = new Thickness(14);
        StackPanel left = Ui.Stack(sidebar, Ui.Text("Ваш компьютер рядом,\nгде бы вы ни были", 13), theme, idBox, passBox);
        left.Spacing = 8;
        left.Children.Add(sidebarContent);
        root.Children.Add(new Border { Padding = new Thickness(18, 12, 18, 6), Background = Ui.Sidebar,
            Child = new ScrollViewer { Content = left, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } });
        id.Cursor = new Cursor(StandardCursorType.Hand);
        id.Focusable = true;
        Avalonia.Controls.ToolTip.SetTip(id, "Нажмите, чтобы скопировать ID");
        Avalonia.Automation.AutomationProperties.SetName(id, "Скопировать ID");
        // Copying is triggered by a left click, or by Enter or Space while the label has focus, so
        // it also works from the keyboard.
        id.PointerPressed += async (_, e) => { if (e.GetCurrentPoint(id).Properties.IsLeftButtonPressed) await CopyId(); };
        id.KeyDown += async (_, e) => { if (e.Key == Key.Enter || e.Key == Key.Space) { e.Handled = true; await CopyId(); } };
        target.KeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Connect(false); } };
        WrapPanel buttons = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        buttons.Children.Add(Ui.Button("Передать файлы", () => Connect(true)));
        buttons.Children.Add(Ui.Button("Подключиться →", () => Connect(false), true));
        foreach (Control item in buttons.Children) item.Margin = new Thickness(8, 0, 0, 0);
        Border connectCard = Ui.Card(Ui.Stack(Ui.Text("Новое соединение", 16, true), target, buttons));
        connectCard.MinHeight = 208;
        WrapPanel incomingButtons = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // Both notice actions apply to all incoming sessions. The card becomes visible through the
        // runtime's Incoming callback whenever its text is non-empty.
        incomingButtons.Children.Add(Ui.Button("Только просмотр", () => runtime?.RevokeControl()));
        incomingButtons.Children.Add(Ui.Button("Отключить", () => runtime?.DisconnectAll(), true));
        Border notice = Ui.Card(Ui.Stack(incoming, incomingButtons));
        notice.IsVisible = false;
        Border linuxPermission = Ui.Card(Ui.Stack(
            Ui.Text("Доступ к экрану", 17, true),
            Ui.Text("Разрешите GNOME передавать экран и принимать управление. Разрешение можно отозвать в любой момент.", 13),
            Ui.Button("Разрешить доступ к экрану", async () => await ScreenPermission(), true),
            Ui.Button("Остановить доступ к экрану", () => { runtime?.DisconnectAll(); PortalAccess.Stop(); status.Text = "Доступ к экрану остановлен"; })));
        // The screen-access card appears only under Wayland when ConsoleCapture is not installed.
        linuxPermission.IsVisible = NativeDesktop.Wayland && !ConsoleCapture.Installed;
        // The second column starts at zero width; ResizeContent widens it to 296 when the right
        // banner fits.
        connectionRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,0"), HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = 980 };
        connectionRow.Children.Add(connectCard);
        Grid.SetColumn(rightContent, 1);
        connectionRow.Children.Add(rightContent);
        SizeChanged += (_, __) => ResizeContent();
        StackPanel serverContent = Ui.Stack(connectionRow, notice, linuxPermission, newsContent);
        serverContent.Margin = new Thickness(0, 0, 0, 18);
        // The background-access card is offered only when the configure-service helper exists on
        // disk and InstalledOwner.Current.Uid is 0.
        if (File.Exists("/usr/lib/soldelin/configure-service") && InstalledOwner.Current.Uid == 0)
        {
            TextBlock setupStatus = Ui.Text("Чтобы принимать подключения после перезагрузки, настройте фоновый доступ.", 13);
            Button setup = null!;
            async void ConfigureSetup()
            {
                setup.IsEnabled = false;
                try
                {
                    // The service the helper starts must own this profile: the lock is let go
                    // while the helper runs and taken back if setup fails.
                    Program.Profile.Dispose();
                    int result;
                    try { result = await Task.Run(() => SystemSetup.Run(true)); }
                    catch { Program.Profile.Lock(); throw; }
                    // A zero result marks the program for restart and closes the window, and
                    // TrayClosing lets that close through. Any other result retakes the profile
                    // lock and keeps the window usable for outgoing connections.
                    if (result == 0)
                    {
                        Program.RestartAfterSetup = true;
                        Close();
                    }
                    else
                    {
                        Program.Profile.Lock();
                        setupStatus.Text = "Настройка отменена. Вы можете продолжать исходящие подключения.";
                    }
                }
                catch (Exception setupException) { setupStatus.Text = setupException.Message; }
                finally { setup.IsEnabled = true; }
            }
            setup = Ui.Button("Настроить фоновый доступ", ConfigureSetup, true);
            serverContent.Children.Add(Ui.Card(Ui.Stack(Ui.Text("Доступ к экрану входа", 17, true), setupStatus, setup)));
        }
        WrapPanel tabs = new WrapPanel { Orientation = Orientation.Horizontal };
        // tabsRef lets each tab's handler reset the underline on every sibling. The selected tab
        // gets a 2-pixel bottom border, and the first tab starts selected.
        WrapPanel? tabsRef = tabs;
        // Tab indexes match the section filter in RenderContacts.
        foreach ((string header, int index) in new[] { ("Последние сеансы", 0), ("Избранное", 1), ("Адресная книга", 2) })
        {
            Button tab = Ui.Button(header, () => { section = index; RenderContacts(); });
            tab.Background = Brushes.Transparent;
            tab.BorderBrush = Ui.Accent;
            tab.BorderThickness = new Thickness(0, 0, 0, index == 0 ? 2 : 0);
            tab.CornerRadius = new CornerRadius(0);
            tab.Click += (_, __) => { foreach (Button item in tabsRef.Children) item.BorderThickness = new Thickness(0, 0, 0, ReferenceEquals(item, tab) ? 2 : 0); };
            tabs.Children.Add(tab);
        }
        DockPanel tabRow = new DockPanel();
        StackPanel viewButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        viewButtons.Children.Add(Icons.Tool("grid", "Плитки", () => SetContactView(false)));
        viewButtons.Children.Add(Icons.Tool("list", "Компактные карточки без скриншотов", () => SetContactView(true)));
        DockPanel.SetDock(viewButtons, Dock.Right);
        tabRow.Children.Add(viewButtons);
        tabRow.Children.Add(tabs);
        contactPanel.SizeChanged += (_, __) => ResizeCompactContacts();
        DockPanel history = new DockPanel();
        DockPanel.SetDock(tabRow, Dock.Top);
        tabRow.Margin = new Thickness(0, 0, 0, 14);
        history.Children.Add(tabRow);
        empty.Margin = new Thickness(20, 24);
        ScrollViewer historyScroll = new ScrollViewer { Content = Ui.Stack(empty, contactPanel), HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        history.Children.Add(historyScroll);
        DockPanel middle = new DockPanel { Margin = new Thickness(24, 22, 24, 18) };
        StackPanel workHeader = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 14, 0, 0), Children = { connectionDot, status } };
        Control contactHeader = Ui.Stack(workHeader, fileNotice);
        // Docking order matters. The status row docks to the bottom and the server content to the
        // top before history is added last, so history fills the remaining space and scrolls.
        DockPanel.SetDock(contactHeader, Dock.Bottom);
        middle.Children.Add(contactHeader);
        DockPanel.SetDock(serverContent, Dock.Top);
        middle.Children.Add(serverContent);
        middle.Children.Add(history);
        Grid.SetColumn(middle, 1);
        root.Children.Add(middle);
        Content = root;
        RenderContacts();
        // Every close request passes through TrayClosing, which may cancel it and hide the window
        // instead.
        Closing += TrayClosing;
        Opened += async (_, __) =>
        {
            // startupStarted stays true after the first Opened, so re-showing a hidden window does
            // not start a second runtime.
            if (startupStarted) return;
            startupStarted = true;
            try
            {
                if (Program.StartMinimized) WindowState = WindowState.Minimized;
                else if (!Program.RenderTest) DispatcherTimer.RunOnce(() => WindowState = WindowState.Maximized, TimeSpan.FromMilliseconds(350));
                _ = SetupTray();
                string consent = Path.Combine(Program.Profile.Path, "consent.version");
                // The consent dialog appears when the marker file in the profile is missing or
                // holds a different version string. Refusing sets quitWindow and closes the
                // window; accepting writes the current version to the marker.
                if (!File.Exists(consent) || File.ReadAllText(consent) != "2026-11-13")
                {
                    RestoreMain();
                    if (!await Confirm("Перед началом работы", "РуЭкран передаёт серверу ID и открытый ключ устройства, чтобы другие пользователи могли находить его для подключения. Доступ к экрану, управлению и файлам определяется настройками защиты и вашими разрешениями. Используйте программу только с разрешения владельца устройства. Условия: https://soldelin.example/terms/. Конфиденциальность: https://soldelin.example/privacy/."))
                    { quitWindow = true; Close(); return; }
                    File.WriteAllText(consent, "2026-11-13");
                }
                // Startup progress text goes to the status label. If the window closed while
                // GuiStartup was running, the new runtime is disposed instead of used.
                runtime = await GuiStartup.Open(
                    Program.Profile.Path, startupCancellation.Token, text => status.Text = text);
                if (startupCancellation.IsCancellationRequested) { runtime.Dispose(); return; }
                // Runtime callbacks are assigned before runtime.Start. Each one that touches
                // controls posts its work to the UI thread, so the runtime can call it from any
                // thread.
                runtime.IdChanged = value => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    id.Text = FormatId(value);
                    RenderContacts();
                });
                // An empty identity shows a waiting label. IdChanged later replaces it and
                // rebuilds the cards, so the own-ID filter in section 0 stays correct.
                id.Text = runtime.Identity.Id.Length == 0 ? "Ожидаем выдачи ID…" : FormatId(runtime.Identity.Id);
                password.Text = runtime.Password;
                runtime.Status = text => Avalonia.Threading.Dispatcher.UIThread.Post(() => ConnectionStatus(text));
                runtime.Incoming = text => Avalonia.Threading.Dispatcher.UIThread.Post(() => { incoming.Text = text; notice.IsVisible = text.Length > 0; });
                // Approve is the uncancellable form of Consent; ApproveWithCancellation lets the
                // runtime close the dialog through a token.
                runtime.Approve = (label, files) => Consent(label, files, default);
                runtime.ApproveWithCancellation = Consent;
                runtime.PrepareDesktop = ScreenPermission;
                runtime.Clipboard = packet => Avalonia.Threading.Dispatcher.UIThread.Post(async () => await ReceiveClipboard(packet));
                runtime.Chat = (peer, text) => Avalonia.Threading.Dispatcher.UIThread.Post(() => ShowChat(peer, text));
                LoadSettings();
                annotations = new AnnotationOverlays(runtime);
                runtime.ClipboardUi = new ClipboardFilesManager(this, runtime, message => { fileNotice.Text = message; fileNotice.IsVisible = message.Length > 0; });
                // Each opened peer is attached to the annotation overlays and the clipboard file
                // manager on the UI thread.
                runtime.PeerOpened = peer => Avalonia.Threading.Dispatcher.UIThread.Post(() => { annotations.Attach(peer); runtime.ClipboardUi.Attach(peer); });
                runtime.Start();
                permanentAccess.Content = runtime.HasPermanentPassword ? "Изменить пароль" : "Постоянный доступ";
                StartPresence();
                _ = LoadContent();
                // Account restore runs off the UI thread and only outside render tests. A failure
                // is shown in accountStatus but does not stop startup.
                if (!Program.RenderTest)
                {
                    try { await Task.Run(runtime.Account.Restore); AccountChanged(); }
                    catch (Exception exception) { accountStatus.Text = "Личный кабинет: " + exception.Message; }
                }
                if (Program.RenderTest)
                {
                    // Render tests pick a screen from SOLDELIN_RENDER_SCREEN and open it. After
                    // two seconds the last visible window is rendered at 96 DPI to a PNG, and
                    // every window is closed.
                    string? screen = Environment.GetEnvironmentVariable("SOLDELIN_RENDER_SCREEN");
                    if (screen == "settings") new SettingsWindow(runtime, Settings).Show(this);
                    else if (screen == "account") new AccountWindow(runtime, () => { }, (_, __) => { }).Show(this);
                    else if (screen == "access") _ = AccessSettings.Edit(this, runtime);
                    else if (screen == "files") new FileWindow(runtime, "735601155").Show(this);
                    else if (screen == "viewer" || screen == "viewer-chat")
                    {
                        ViewerWindow viewer = new ViewerWindow(runtime, "735601155", ReceiveClipboard);
                        viewer.Show(this);
                        if (screen == "viewer-chat") viewer.RenderChat();
                    }
                    DispatcherTimer.RunOnce(() =>
                    {
                        IClassicDesktopStyleApplicationLifetime lifetime = (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;
                        Window shown = lifetime.Windows.LastOrDefault(window => window.IsVisible) ?? this;
                        using (RenderTargetBitmap image = new RenderTargetBitmap(new PixelSize((int)shown.Bounds.Width, (int)shown.Bounds.Height), new Avalonia.Vector(96, 96)))
                        {
                            image.Render(shown);
                            image.Save("/tmp/soldelin-main.png");
                        }
                        foreach (Window window in lifetime.Windows.ToArray())
                            window.Close();
                    }, TimeSpan.FromSeconds(2));
                }
            }
            catch (Exception exception)
            {
                status.Text = exception.Message;
                // In render tests a startup error is also written to stderr and the window is
                // closed.
                if (Program.RenderTest) { Console.Error.WriteLine(exception); Close(); }
            }
        };
        // The clipboard timer starts in the constructor, before any runtime exists; ClipboardTick
        // handles a null runtime.
        clipboardTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        clipboardTimer.Tick += async (_, __) => await ClipboardTick();
        clipboardTimer.Start();
        // Teardown cancels pending startup first, then disposes presence, clipboard UI, overlays
        // and the tray. Owned windows are closed from snapshot arrays, because their Closed
        // handlers remove them from chats and viewers. Banner content and the runtime are disposed
        // last.
        Closed += (_, __) =>
        {
            startupCancellation.Cancel();
            presence?.Dispose();
            runtime?.ClipboardUi?.Dispose();
            annotations?.Dispose();
            RemoveTray();
            clipboardTimer.Stop();
            accountWindow?.Close();
            foreach (var chat in chats.Values.ToArray()) chat.Window.Close();
            foreach (var viewer in viewers.ToArray()) viewer.Close();
            displayedContent?.Dispose();
            runtime?.Dispose();
        };
    }

    /// <summary>
    /// Validates the typed ID before opening anything. There is no action without a runtime, and
    /// only a message until the local ID is assigned. Spaces are removed so formatted IDs can be
    /// pasted, then the value must pass IdentityMessage.ValidId and differ from the local ID. files
    /// opens a FileWindow; otherwise a ViewerWindow goes through Join.
    /// </summary>
    void Connect(bool files)
    {
        if (runtime == null) return;
        if (runtime.Identity.Id.Length == 0) { status.Text = "Дождитесь выдачи ID."; return; }
        string value = (target.Text ?? "").Replace(" ", "").Trim();
        if (!IdentityMessage.ValidId(value)) { status.Text = "Введите числовой ID удалённого компьютера."; return; }
        if (value == runtime.Identity.Id) { status.Text = "Это ID вашего компьютера."; return; }
        if (files)
        {
            new FileWindow(runtime, value).Show(this);
            return;
        }
        Join(new ViewerWindow(runtime, value, ReceiveClipboard), value);
    }

    /// <summary>Shows a viewer window joined to the clipboard poll and the history; a reconnected window comes here too.</summary>
    internal void Join(ViewerWindow viewer, string value)
    {
        // The store is captured now, so remote info and thumbnails from this session go to the
        // store current at connect time, even if the account changes later.
        HistoryStore store = History;
        viewer.RemoteReady += info =>
        {
            // When SaveHistory is on, remote info records the contact as user@host and rebuilds
            // the cards; errors only reach accountStatus.
            try { if (UiPreferences.Load().SaveHistory) { store.Seen(value, info.User + "@" + info.Host); RenderContacts(); } }
            catch (Exception exception) { accountStatus.Text = exception.Message; }
        };
        viewer.Thumbnail += png =>
        {
            try { if (UiPreferences.Load().SaveHistory) { store.Thumbnail(value, png); RenderContacts(); } }
            catch (Exception exception) { accountStatus.Text = exception.Message; }
        };
        viewers.Add(viewer);
        viewer.Closed += (_, __) => viewers.Remove(viewer);
        viewer.Show(this);
    }

    /// <summary>
    /// Shows the modal access request on the UI thread and returns the user's decision. Each
    /// checkbox starts checked and enabled only when the stored policy allows that right, so the
    /// user can narrow the policy but never widen it. Audio also requires
    /// OutputAudioSource.Available. A file request shows only the shared folder and a write option.
    /// </summary>
    async Task<AccessDecision> Consent(string label, bool files, CancellationToken cancellation = default)
    {
        return await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
        {
            RestoreMain();
            Window dialog = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner, CanResize = false };
            Ui.Window(dialog, files ? "Запрос передачи файлов" : "Запрос доступа к компьютеру", 530, 500);
            string share = files ? runtime.FilesRoot : "";
            AccessSettings policy = runtime.AccessPolicy;
            CheckBox control = new CheckBox { Content = "Разрешить управление мышью и клавиатурой", IsChecked = policy.AllowControl, IsEnabled = policy.AllowControl };
            CheckBox clip = new CheckBox { Content = "Разрешить общий текстовый буфер обмена", IsChecked = policy.AllowClipboard, IsEnabled = policy.AllowClipboard };
            CheckBox write = new CheckBox { Content = "Разрешить отправлять файлы в эту папку", IsChecked = policy.AllowFileWrite, IsEnabled = policy.AllowFileWrite };
            bool allowAudio = policy.AllowAudio && OutputAudioSource.Available;
            CheckBox audio = new CheckBox { Content = "Передавать звук компьютера", IsChecked = allowAudio, IsEnabled = allowAudio };
            CheckBox recording = new CheckBox { Content = "Разрешить запись сеанса", IsChecked = policy.AllowRecording, IsEnabled = policy.AllowRecording };
            StackPanel permissions = files
                ? Ui.Stack(Ui.Text("Будет доступна только папка:\n" + share, 14), write)
                : Ui.Stack(control, clip, audio, recording);
            StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            // Declining returns all-false. Allowing builds either a screen-session decision or a
            // file-session decision, never both, and passes the share folder only for files.
            actions.Children.Add(Ui.Button("Отклонить", () => dialog.Close(new AccessDecision(false, false, false, false, false, false))));
            actions.Children.Add(Ui.Button("Разрешить", () => dialog.Close(new AccessDecision(!files, !files && control.IsChecked == true, !files && audio.IsChecked == true, !files && clip.IsChecked == true, !files && recording.IsChecked == true, files, files ? share : null, files && write.IsChecked == true)), true));
            dialog.Content = Ui.Dialog(Ui.Stack(Ui.Text(files ? "Передача файлов" : "Подключение к вашему компьютеру", 22, true),
                Ui.Text("Запрашивает: " + label, 14), Ui.Text("Подтверждайте запрос, только если знаете этого человека.", 14), permissions), actions);
            // A token that is already cancelled returns a denial without showing the dialog. A
            // later cancellation posts a close with a denial if the dialog is still visible.
            if (cancellation.IsCancellationRequested) return new AccessDecision(false, false, false, false, false, false);
            dialog.ShowInTaskbar = true;
            dialog.Topmost = true;
            using CancellationTokenRegistration cancelled = cancellation.Register(() =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (dialog.IsVisible) dialog.Close(new AccessDecision(false, false, false, false, false, false));
                }));
            Task<AccessDecision> opening = dialog.ShowDialog<AccessDecision>(this);
            dialog.Activate();
            // Closing the dialog without a button yields null, which is treated as a denial.
            return await opening ?? new AccessDecision(false, false, false, false, false, false);
        });
    }

    /// <summary>
    /// Writes clipboard text from a peer into the local clipboard, expanding compressed payloads
    /// first through NativeMedia.Expand with a 1048576 argument. The strict UTF-8 decoder throws on
    /// invalid bytes, and any failure is reported in the status label. clipboardText is updated
    /// before the write, so the next poll sees no change.
    /// </summary>
    async Task ReceiveClipboard(ClipboardPacket value)
    {
        try
        {
            byte[] bytes = value.Compressed ? NativeMedia.Expand(value.Data, 1048576, -1) : value.Data;
            string text = new System.Text.UTF8Encoding(false, true).GetString(bytes);
            clipboardText = text;
            if (Clipboard != null) await Clipboard.SetTextAsync(text);
        }
        catch (Exception exception) { status.Text = "Буфер обмена: " + exception.Message; }
    }

    /// <summary>
    /// Runs every 800 ms. It first lets the clipboard file manager poll. Unless that manager
    /// reports it owns the clipboard, it compares the local text with clipboardText and sends any
    /// change to the runtime and each open viewer. It also raises at most one network-trust prompt
    /// at a time, taking a request from SchoolNetworkTrust first and from the runtime second.
    /// </summary>
    async Task ClipboardTick()
    {
        if (polling) return;
        polling = true;
        try
        {
            if (runtime?.ClipboardUi != null) await runtime.ClipboardUi.PollLocal(false);
            if (Clipboard != null && runtime?.ClipboardUi?.Owns != true)
            {
                string? current = await Clipboard.GetTextAsync();
                // The first read only records a baseline, so text already in the clipboard at
                // startup is not sent.
                if (clipboardText == null)
                {
                    clipboardText = current ?? "";
                }
                else if (current != null && current != clipboardText)
                {
                    clipboardText = current;
                    runtime?.SendClipboard(current);
                    foreach (ViewerWindow viewer in viewers.ToArray()) viewer.SendClipboard(current);
                }
            }
            string request = SchoolNetworkTrust.Pending;
            if (request.Length == 0) request = runtime?.PendingNetworkTrust ?? "";
            // A declined request is remembered and skipped until a different request appears. An
            // approved request is passed to runtime.ApproveNetworkTrust.
            if (!trustPrompt && request.Length > 0 && request != declinedTrust)
            {
                trustPrompt = true;
                try
                {
                    // The dialog wording depends on which kind of request SchoolNetworkTrust
                    // reports.
                    if (await Confirm("Подтверждение сертификата сети",
                        SchoolNetworkTrust.IsRostelecom(request)
                            ? "В этой сети защищённый трафик проверяется сертификатом Ростелекома. Разрешить РуЭкран использовать этот сертификат для подключения через настроенный прокси? Разрешение действует только для РуЭкран и этого прокси."
                            : "Сеть не позволяет проверить отзыв сертификата. Продолжить подключение РуЭкран в этой сети? Имя сервера и цепочка сертификата остаются обязательными."))
                        runtime.ApproveNetworkTrust(request);
                    else declinedTrust = request;
                }
                finally { trustPrompt = false; }
            }
        }
        catch (Exception exception) { status.Text = exception.Message; }
        finally { polling = false; }
    }

    /// <summary>
    /// Network preferences are loaded from the profile during startup; SaveSettings saves them and
    /// makes the runtime reload them.
    /// </summary>
    void LoadSettings() => NetworkPreferences.Load(Program.Profile.Path);
    void SaveSettings()
    {
        NetworkPreferences.Save();
        runtime?.ReloadNetworkPreferences();
    }

    /// <summary>
    /// Modal connection-settings dialog opened from SettingsWindow. Save validates before saving
    /// and closes only when both steps succeed. An exception keeps the dialog open and shows its
    /// message under the editor.
    /// </summary>
    async void Settings()
    {
        Window window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        SecurityWindow.Protect(runtime, window);
        Ui.Window(window, "Настройки соединения", 560, 630);
        LinuxConnectionEditor editor = new LinuxConnectionEditor(window, runtime);
        TextBlock error = Ui.Text("", 14);
        Button save = Ui.Button("Сохранить", () =>
        {
            try
            {
                editor.Validate();
                editor.Save();
                window.Close();
                status.Text = "Настройки сохранены. Новые подключения используют выбранный способ.";
            }
            catch (Exception exception) { error.Text = exception.Message; }
        }, true);
        window.Content = Ui.Dialog(Ui.Stack(Ui.Text("Соединение", 24, true), editor.Body, error), save);
        await window.ShowDialog(this);
    }

    /// <summary>
    /// Creates a tray icon only if the native probe answers 1 within 1.5 seconds. A slower or
    /// failed probe leaves no tray, and so does a window that has already closed. The probe runs on
    /// a thread-pool task so a hanging native call cannot block the UI. The listed exception types
    /// are swallowed, so a missing native library just means there is no tray.
    /// </summary>
    async Task SetupTray()
    {
        if (Program.RenderTest) return;
        try
        {
            Task<int> query = Task.Run(RuTrayAvailable);
            Task completed = await Task.WhenAny(query, Task.Delay(1500));
            if (!(completed == query && await query == 1) || startupCancellation.IsCancellationRequested) return;
            NativeMenu menu = new NativeMenu();
            NativeMenuItem main = new NativeMenuItem("Открыть РуЭкран");
            main.Click += (_, __) => RestoreMain();
            menu.Add(main);
            NativeMenuItem settings = new NativeMenuItem("Настройки");
            settings.Click += (_, __) =>
            {
                RestoreMain();
                if (runtime != null) new SettingsWindow(runtime, Settings).Show(this);
            };
            menu.Add(settings);
            NativeMenuItem disconnect = new NativeMenuItem("Отключить все сеансы");
            disconnect.Click += (_, __) => runtime?.DisconnectAll();
            menu.Add(disconnect);
            menu.Add(new NativeMenuItemSeparator());
            // The quit item sets quitWindow so TrayClosing lets the close go ahead.
            NativeMenuItem quit = new NativeMenuItem("Закрыть окно");
            quit.Click += (_, __) =>
            {
                quitWindow = true;
                Close();
            };
            menu.Add(quit);
            tray = new TrayIcon
            {
                Icon = Icons.WindowIcon(), ToolTipText = "РуЭкран", Menu = menu, IsVisible = true
            };
            tray.Clicked += (_, __) => RestoreMain();
            TrayIcon.SetIcons(Avalonia.Application.Current!, new TrayIcons { tray });
        }
        catch (Exception exception) when (exception is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or IOException) { }
    }

    /// <summary>
    /// Brings the window back from hidden or minimized and focuses it. Tray actions use it, and so
    /// do consent dialogs before they show.
    /// </summary>
    void RestoreMain()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Decides whether a close request hides the window instead. The close goes through for
    /// explicit quits, setup restarts and render tests. It also goes through when there is no tray
    /// and either the runtime is null or InstalledOwner.Current.IsCurrentUser is false. Otherwise a
    /// visible owned window that is neither a viewer nor a file window cancels the close and takes
    /// focus; without one, the window hides and keeps running.
    /// </summary>
    void TrayClosing(object? sender, WindowClosingEventArgs e)
    {
        if (quitWindow || Program.RestartAfterSetup || Program.RenderTest) return;
        if (tray == null && (runtime == null || !InstalledOwner.Current.IsCurrentUser)) return;
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            Window? owned = lifetime.Windows.LastOrDefault(window =>
                ReferenceEquals(window.Owner, this) && window.IsVisible &&
                window is not ViewerWindow && window is not FileWindow);
            if (owned != null)
            {
                e.Cancel = true;
                owned.Activate();
                return;
            }
        }
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Clears the application's tray icons and forgets the field; a second call does nothing.
    /// </summary>
    void RemoveTray()
    {
        if (tray == null) return;
        TrayIcon.SetIcons(Avalonia.Application.Current!, null);
        tray = null;
    }

    /// <summary>
    /// Every status update also recolors the dot according to RegistrationHealthy.
    /// </summary>
    void ConnectionStatus(string text)
    {
        status.Text = text;
        connectionDot.Fill = Brush.Parse(runtime?.RegistrationHealthy == true ? "#27B189" : "#A7B2C2");
    }

    /// <summary>
    /// Creates presence tracking with a delegate that reads the current local ID on each call.
    /// Changes post UpdatePresenceCards to the UI thread. The current window visibility is
    /// forwarded first, then every later IsVisible change. The final RenderContacts hands the
    /// stored IDs to the new tracker.
    /// </summary>
    void StartPresence()
    {
        presence = new LinuxPresence(runtime!.Config, () => runtime.Identity.Id);
        presence.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(UpdatePresenceCards);
        presence.SetVisible(IsVisible);
        presence.Start();
        PropertyChanged += (_, e) =>
        {
            if (e.Property == IsVisibleProperty) presence?.SetVisible(IsVisible);
        };
        RenderContacts();
    }

    /// <summary>
    /// Each card has three states. True and false get distinct colors and tooltips; null, meaning
    /// no answer yet or no presence object, leaves the dot transparent.
    /// </summary>
    void UpdatePresenceCards()
    {
        foreach (var card in presenceCards)
        {
            bool? state = presence?.State(card.Value.Id);
            card.Value.Dot.Fill = state == true ? Brush.Parse("#21AE87") : state == false ? Brush.Parse("#8793A5") : Brushes.Transparent;
            string text = state == true ? "Компьютер доступен" : state == false ? "Компьютер не в сети" : "Статус доступности пока не получен";
            Avalonia.Controls.ToolTip.SetTip(card.Key, card.Value.Name + "\n" + card.Value.Id + "\n" + text);
            Avalonia.Automation.AutomationProperties.SetHelpText(card.Key, text);
        }
    }

    /// <summary>
    /// Generic modal yes/no dialog; the cancel button returns false and the allow button returns
    /// true.
    /// </summary>
    async Task<bool> Confirm(string title, string text)
    {
        Window window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Window(window, title, 540, 340);
        StackPanel actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        actions.Children.Add(Ui.Button("Отмена", () => window.Close(false)));
        actions.Children.Add(Ui.Button("Разрешить", () => window.Close(true), true));
        window.Content = Ui.Dialog(Ui.Stack(Ui.Text(title, 22, true), Ui.Text(text, 14)), actions);
        return await window.ShowDialog<bool>(this);
    }

    /// <summary>
    /// Reuses the peer's chat window or creates one. A new window removes itself from chats on
    /// close and ends its panel when the peer ends. Each message is appended as from the other
    /// party and the window is brought forward, while replies go out through peer.SendChat.
    /// </summary>
    void ShowChat(IIncomingPeer peer, string text)
    {
        if (!chats.TryGetValue(peer, out var chat))
        {
            Window window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
            Ui.Window(window, "Чат", 460, 520);
            ChatPanel panel = new ChatPanel(peer.SendChat, null) { Width = double.NaN };
            window.Content = panel;
            chat = (window, panel);
            chats.Add(peer, chat);
            window.Closed += (_, __) => chats.Remove(peer);
            peer.Ended += _ => Dispatcher.UIThread.Post(panel.End);
            window.Show(this);
        }
        chat.Panel.Append("Собеседник", text);
        chat.Window.Activate();
    }

    /// <summary>
    /// The choice is saved before rebuilding, so it survives restarts.
    /// </summary>
    void SetContactView(bool list) { listView = list; UiPreferences preferences = UiPreferences.Load(); preferences.RecentSessionsAsList = list; preferences.Save(); RenderContacts(); }

    /// <summary>
    /// Copies the raw ID without the display spaces and changes the tooltip to confirm. Nothing
    /// happens before an ID is assigned or when no clipboard is available.
    /// </summary>
    async Task CopyId()
    {
        if (runtime == null || runtime.Identity.Id.Length == 0 || Clipboard == null) return;
        try { await Clipboard.SetTextAsync(runtime.Identity.Id); Avalonia.Controls.ToolTip.SetTip(id, "ID скопирован"); }
        catch (Exception exception) { status.Text = exception.Message; }
    }

    /// <summary>
    /// Starts portal screen access on the UI thread, whichever thread calls it, and returns true on
    /// success. A failure is posted to the status label and returns false. The permission button
    /// and runtime.PrepareDesktop both use it.
    /// </summary>
    async Task<bool> ScreenPermission()
    {
        try
        {
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await PortalAccess.Start();
                status.Text = "Готов";
            });
            return true;
        }
        catch (Exception exception)
        {
            Dispatcher.UIThread.Post(() => status.Text = exception.Message);
            return false;
        }
    }

    /// <summary>
    /// Loads server banners and news when the config has a content endpoint, outside render tests.
    /// The dismissed-news key is read first from a sealed file, ignoring I/O and crypto errors.
    /// Then the cached feed is shown, followed by a live load that uses the startup token. Each
    /// result is shown only while the window is open and disposed otherwise; listed failures leave
    /// whatever was already shown.
    /// </summary>
    async Task LoadContent()
    {
        if (runtime!.Config.ContentEndpoint == null || Program.RenderTest) return;
        try
        {
            string marker = Path.Combine(Program.Profile.Path, "content-dismissed.sealed");
            byte[]? saved = SealedFile.Read(marker);
            if (saved != null)
            {
                dismissedAnnouncement = new System.Text.UTF8Encoding(false, true).GetString(saved);
                // The raw bytes are cleared after decoding.
                Crypto.Clear(saved);
            }
        }
        catch (IOException) { } catch (System.Security.Cryptography.CryptographicException) { }
        ContentFeed feed = new ContentFeed(Program.Profile.Path, runtime.Config);
        try
        {
            ClientContent? cached = await Task.Run(feed.Cached);
            if (!startupCancellation.IsCancellationRequested) ShowContent(cached); else cached?.Dispose();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or FormatException or System.Text.Json.JsonException or InvalidOperationException or System.Security.Cryptography.CryptographicException) { }
        try
        {
            ClientContent? current = await Task.Run(() => feed.Load(startupCancellation.Token));
            if (!startupCancellation.IsCancellationRequested) ShowContent(current); else current?.Dispose();
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or OperationCanceledException or ArgumentException or FormatException or System.Text.Json.JsonException or InvalidOperationException or TimeoutException or System.Security.Cryptography.CryptographicException or System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException)
        {
            return;
        }
    }

    /// <summary>
    /// Swaps in new banner content, and a null value keeps the old content. Without a sidebar slot
    /// the sidebar falls back to built-in title and text, and an empty title or text hides its
    /// line. The previous content is disposed only after every control points at the new one.
    /// </summary>
    void ShowContent(ClientContent? value)
    {
        if (value == null) return;
        ClientContent? previous = displayedContent;
        displayedContent = value;
        rightContent.Child = value.Slots.TryGetValue("right", out ContentBanner? right) ? Banner(right) : null;
        value.Slots.TryGetValue("sidebar", out ContentBanner? sidebarBanner);
        sidebarImage.Source = sidebarBanner?.Image;
        sidebarImage.IsVisible = sidebarBanner?.Image != null;
        sidebarTitle.Text = sidebarBanner != null ? sidebarBanner.Title ?? "" : "Персональный ID уже доступен";
        sidebarTitle.IsVisible = sidebarTitle.Text.Length > 0;
        sidebarText.Text = sidebarBanner != null ? sidebarBanner.Text ?? "" : "Выберите удобный номер в личном кабинете и закрепите его за своим компьютером.";
        sidebarText.IsVisible = sidebarText.Text.Length > 0;
        // The news key hashes the date, title and text together, so any edit makes a dismissed
        // item show again. With neither title nor text the key is empty and the news card stays
        // hidden.
        announcement = string.IsNullOrEmpty(value.NewsTitle) && string.IsNullOrEmpty(value.NewsText) ? "" :
            Convert.ToBase64String(Crypto.Sha256(AccountJson.Encode(new object?[] { value.NewsDate, value.NewsTitle, value.NewsText })));
        DockPanel header = new DockPanel();
        Button closeNews = Ui.Button("×", () =>
        {
            // Closing the news stores the key in memory and in the sealed marker. A failed write
            // only means the item may reappear on the next run.
            dismissedAnnouncement = announcement;
            newsContent.IsVisible = false;
            try { SealedFile.Write(Path.Combine(Program.Profile.Path, "content-dismissed.sealed"), System.Text.Encoding.UTF8.GetBytes(dismissedAnnouncement)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        });
        closeNews.MinWidth = 36; closeNews.Width = 36; closeNews.Height = 34; closeNews.Padding = new Thickness(0);
        Avalonia.Controls.ToolTip.SetTip(closeNews, "Закрыть объявление");
        DockPanel.SetDock(closeNews, Dock.Right);
        header.Children.Add(closeNews);
        header.Children.Add(Ui.Text(value.NewsTitle ?? "", 18, true));
        newsContent.Child = Ui.Card(Ui.Stack(Ui.Text(value.NewsDate ?? "", 12), header, Ui.Text(value.NewsText ?? "", 14)));
        newsContent.IsVisible = announcement.Length > 0 && announcement != dismissedAnnouncement;
        ResizeContent();
        previous?.Dispose();
    }

    /// <summary>
    /// Builds a card for one banner slot. An image becomes a button that opens the personal-ID page
    /// of the account window, and the Account flag adds an account button. An image-only banner
    /// drops its padding and clips, so the image fills the card.
    /// </summary>
    Control Banner(ContentBanner value)
    {
        StackPanel panel = new StackPanel { Spacing = 8 };
        if (value.Image != null)
        {
            Image image = new Image { Source = value.Image, Stretch = Avalonia.Media.Stretch.UniformToFill };
            Button identifiers = Ui.Button("", OpenPersonalIds);
            identifiers.Content = image;
            identifiers.Background = Brushes.Transparent;
            identifiers.Padding = new Thickness(0);
            identifiers.MinHeight = 0;
            Avalonia.Automation.AutomationProperties.SetName(identifiers, "Выбрать персональный ID");
            panel.Children.Add(identifiers);
        }
        if (!string.IsNullOrEmpty(value.Title)) panel.Children.Add(Ui.Text(value.Title, 16, true));
        if (!string.IsNullOrEmpty(value.Text)) panel.Children.Add(Ui.Text(value.Text, 13));
        if (value.Account) panel.Children.Add(Ui.Button("Личный кабинет", OpenPersonalIds, true));
        Border card = Ui.Card(panel);
        if (value.Image != null && string.IsNullOrEmpty(value.Title) && string.IsNullOrEmpty(value.Text))
        {
            card.Padding = new Thickness(0);
            card.ClipToBounds = true;
        }
        return card;
    }

    void InitializeSidebar(Button accountButton)
    {
        Border sidebarBox = Ui.Card(Ui.Stack(sidebarImage, sidebarTitle, sidebarText, accountButton, accountStatus));
        sidebarBox.Padding = new Thickness(14);
        sidebarContent.Child = sidebarBox;
    }

    /// <summary>
    /// Fits the connection row to the space right of the 278-wide sidebar, less 48 of horizontal
    /// margins, capped at 980. The right banner shows only when it exists and that space is at
    /// least 850. A 1320-wide window gives 994, so the row is 980 and the banner gets its 296
    /// column; a 1100-wide window gives 774 and hides the banner.
    /// </summary>
    void ResizeContent()
    {
        if (connectionRow == null) return;
        double contentWidth = Math.Max(1, Bounds.Width - 278 - 48);
        connectionRow.Width = Math.Min(980, contentWidth);
        bool wideEnough = displayedContent?.Slots.ContainsKey("right") == true && contentWidth >= 850;
        rightContent.IsVisible = wideEnough;
        connectionRow.ColumnDefinitions[1].Width = new GridLength(wideEnough ? 296 : 0);
    }
}
