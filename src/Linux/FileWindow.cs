/*
 * Provides a two-pane window for browsing and moving files between the local machine and a remote
 * peer over a viewer session. Remote listing, transfers and create/rename/delete go through a
 * FileTransferClient, and its events are posted to the UI thread before they touch any control.
 * Folder transfers, downloads and remote create/rename/delete run through Batch on a background
 * task with a cancellation token. While a batch runs, incoming directory listings are ignored and
 * most user actions return early. Local listings load on the thread pool, and a revision counter
 * throws away stale results. A 120 ms timer enables or disables the buttons from the session,
 * batch and busy state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using System.Diagnostics;

namespace SoldeLin.Linux;

public sealed class FileWindow : Window
{
    /// <summary>
    /// Display row shared by both list boxes; remote rows built in RenderRemote leave Path empty.
    /// </summary>
    sealed class FileRow
    {
        public string Name = "", Path = "";
        public long Size;
        public DateTime? Modified;
        public bool Directory;
    }

    readonly ViewerDesktopSession session;
    readonly FileTransferClient files;
    readonly TextBox path = new() { Text = "", Watermark = "Удалённая папка" };
    readonly ListBox list = new() { MinHeight = 260 };
    readonly TextBlock status = Ui.Text("Подключение…");
    /// <summary>
    /// batching is true only inside Batch; closing is set once the window closes and suppresses
    /// later UI updates; connectionFailed keeps a fault message from being replaced when the
    /// session ends.
    /// </summary>
    bool batching, closing, connectionFailed;
    /// <summary>
    /// Token source of the running batch, or null; OverwriteLocal reads it so a cancelled batch
    /// stops waiting for the dialog.
    /// </summary>
    CancellationTokenSource? cancellation;
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// speedBytes and speedAt record the byte count and clock time of the last rate sample;
    /// speedMbps holds the last computed rate in Mbit/s.
    /// </summary>
    long speedBytes;
    double speedAt, speedMbps;
    /// <summary>
    /// Remote directory and entries from the last accepted listing; list items are projected from
    /// entries in the same order, so list indexes index entries directly.
    /// </summary>
    string current = "";
    RemoteFileEntry[] entries = Array.Empty<RemoteFileEntry>();
    Button? uploadButton, downloadButton, cancelButton;

    readonly ListBox local = new();
    readonly TextBox localPath = new();
    readonly CheckBox showHidden = new() { Content = "Показывать скрытые файлы" };
    readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100 };
    /// <summary>
    /// localEntries matches local.ItemsSource index for index; openLocalDirectory is the last local
    /// directory that loaded successfully, with empty meaning the drive list.
    /// </summary>
    FileRow[] localEntries = Array.Empty<FileRow>();
    string openLocalDirectory = "";
    int localRevision;

    readonly PeerPasswordChoice passwordChoice;

    public FileWindow(Runtime runtime, string id)
    {
        Ui.Window(this, "Передача файлов · " + MainWindow.FormatId(id), 1120, 680);
        MinWidth = 820;
        MinHeight = 500;
        passwordChoice = new PeerPasswordChoice(runtime, id);
        // The lambda reads the session field only when it is invoked, hence the null-forgiving
        // operator on a field that this call assigns.
        session = runtime.Viewer(id,
            error => passwordChoice.Request(this, session!, error), true, false);
        session.Connected += () => passwordChoice.Connected(session!);
        session.AuthenticatorProvider = error => AuthenticatorWindow.Request(this, error);
        // Outgoing file messages go through session.SendFile, and incoming ones are fed back
        // through files.Receive below.
        files = new FileTransferClient(session.SendFile);
        files.Directory += (directory, values) => Dispatcher.UIThread.Post(() =>
        {
            // Listings that arrive during a batch are dropped so they do not replace the view;
            // Batch re-lists the current directory when it ends.
            if (batching || closing) return;
            current = directory;
            path.Text = directory;
            entries = values;
            RenderRemote();
            status.Text = "Файлов: " + values.Length;
        });
        files.Progress += (done, total) => Dispatcher.UIThread.Post(() =>
        {
            var now = clock.Elapsed.TotalSeconds;
            // A drop in done means a new transfer started, so the sample restarts from zero at the
            // current time.
            if (done < speedBytes) { speedAt = now; speedBytes = 0; }
            if (now - speedAt >= .5)
            {
                // The rate is recomputed at most every half second; for example, 5,000,000 bytes
                // over 0.5 s gives 5,000,000 × 8 / 0.5 / 1,000,000 = 80 Mbit/s. The Math.Max keeps
                // the divisor above zero.
                speedMbps = (done - speedBytes) * 8d / Math.Max(.001, now - speedAt) / 1_000_000;
                speedAt = now;
                speedBytes = done;
            }
            // An unknown total of zero shows 0 % instead of dividing by zero.
            progress.Value = total == 0 ? 0 : Math.Clamp(done * 100.0 / total, 0, 100);
            status.Text = "Передано " + (done / 1_048_576.0).ToString("F1") + " / " +
                (total / 1_048_576.0).ToString("F1") + " МБ · " + speedMbps.ToString("F1") + " Мбит/с";
        });
        files.Failed += message => Dispatcher.UIThread.Post(() => status.Text = message);
        files.Finished += (success, error) => Dispatcher.UIThread.Post(() =>
        {
            status.Text = success ? "Передача завершена" : error;
            // Only a single transfer outside a batch refreshes both panes here; a batch refreshes
            // in its own finally block.
            if (success && !batching)
            {
                LoadLocal(localPath.Text);
                Try(() => files.List(current, showHidden.IsChecked == true));
            }
        });
        files.ConfirmOverwrite = ConfirmRemoteOverwrite;
        session.FileMessage += files.Receive;
        // The first remote listing asks for the default directory with hidden files off, whatever
        // the checkbox shows.
        session.Connected += () => files.List("", false);
        session.Faulted += ex => Dispatcher.UIThread.Post(() => { connectionFailed = true; status.Text = ex.Message; });
        session.Ended += reason => Dispatcher.UIThread.Post(() =>
        {
            passwordChoice.Dispose();
            if (!connectionFailed) status.Text = "Соединение завершено";
        });
        BuildFileWindow();
        list.DoubleTapped += (_, _) => Open();
        path.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                e.Handled = true;
                LoadRemote(path.Text ?? "");
            }
        };
        Opened += (_, _) => session.Start();
        // closing is set first so callbacks already posted and a running Batch skip their UI work;
        // cancellation comes before disposal of the client and session.
        Closed += (_, _) =>
        {
            closing = true;
            passwordChoice.Dispose();
            cancellation?.Cancel();
            files.Cancel();
            files.Dispose();
            session.Dispose();
        };
    }

    /// <summary>
    /// Lists a double-tapped remote directory; the list index is valid for entries because
    /// RenderRemote keeps their order.
    /// </summary>
    void Open()
    {
        if (batching) return;
        var index = list.SelectedIndex;
        if (index >= 0 && index < entries.Length && entries[index].Directory)
            Try(() => files.List(TransferPaths.Child(current, entries[index].Name), showHidden.IsChecked == true));
    }

    /// <summary>
    /// current is captured before the await, so navigating during the transfer does not change the
    /// target. A folder runs as a batch; a single file goes straight to the client and reports
    /// through its Progress and Finished events.
    /// </summary>
    async void Upload()
    {
        if (batching || files.Busy || !session.Active) return;
        int index = local.SelectedIndex;
        if (index < 0 || index >= localEntries.Length) return;
        var row = localEntries[index];
        string directory = current;
        if (row.Directory)
            await Batch(token => new FileTransferBatch(files, token,
                OverwriteLocal).Upload(row.Path, directory));
        else Try(() => files.Upload(row.Path, directory));
    }

    /// <summary>
    /// Downloads need a real local folder, so the drive list (empty path) or a folder that has
    /// since vanished is rejected. Every download, file or folder, runs as a batch.
    /// </summary>
    async void Download()
    {
        if (batching || files.Busy || !session.Active) return;
        int index = list.SelectedIndex;
        if (index < 0 || index >= entries.Length) return;
        string destination = openLocalDirectory;
        if (string.IsNullOrEmpty(destination) || !System.IO.Directory.Exists(destination))
        {
            status.Text = "Откройте папку для сохранения в левой колонке.";
            return;
        }
        var row = entries[index];
        string source = TransferPaths.Child(current, row.Name);
        await Batch(token => new FileTransferBatch(files, token,
            OverwriteLocal).Download(source, row, destination));
    }

    /// <summary>
    /// Same as Upload, which already decides between file and folder from the selected row.
    /// </summary>
    void UploadFolder() => Upload();
    /// <summary>
    /// Runs one batch at a time; it is started from UI handlers, so the code after each await
    /// resumes where status can be set.
    /// </summary>
    async Task Batch(Action<CancellationToken> action)
    {
        if (batching || files.Busy || !session.Active) return;
        batching = true;
        var cancel = new CancellationTokenSource();
        cancellation = cancel;
        try
        {
            // The action runs on the thread pool, so blocking callbacks such as OverwriteLocal
            // hold that thread and not the UI.
            await Task.Run(() => action(cancel.Token));
            if (!closing) status.Text = "Передача завершена";
        }
        catch (OperationCanceledException) 
        {
            if (!closing) status.Text = "Передача отменена";
        }
        catch (Exception ex) { if (!closing) status.Text = ex.Message; }
        finally
        {
            // batching is cleared before the refresh below, otherwise the Directory handler would
            // drop the new listing.
            batching = false;
            cancellation = null;
            cancel.Dispose();
            if (!closing)
            {
                LoadLocal(localPath.Text);
                Try(() => files.List(current, showHidden.IsChecked == true));
            }
        }
    }

    /// <summary>
    /// Called from the batch thread: it posts the dialog to the UI thread and blocks for up to 60
    /// seconds. A timeout or a failed dialog yields false. Cancelling the batch makes Wait throw
    /// OperationCanceledException to the caller.
    /// </summary>
    bool OverwriteLocal(string file)
    {
        var answer = new TaskCompletionSource<bool>();
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                answer.TrySetResult(!closing &&
                    await Confirm("Заменить файл?", "Заменить локальный файл «" +
                    Path.GetFileName(file) + "»?"));
            }
            catch
            {
                answer.TrySetResult(false);
            }
        });
        return answer.Task.Wait(60_000, cancellation?.Token ?? CancellationToken.None) && answer.Task.Result;
    }

    /// <summary>
    /// Shows a modal dialog centred on this window; Подтвердить returns true and Отмена returns
    /// false.
    /// </summary>
    async Task<bool> Confirm(string title, string message)
    {
        var window = new Window { WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Ui.Window(window, title, 520, 300);
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(Ui.Button("Отмена", () => window.Close(false)));
        buttons.Children.Add(Ui.Button("Подтвердить", () => window.Close(true), true));
        window.Content = Ui.Dialog(Ui.Text(message), buttons);
        return await window.ShowDialog<bool>(this);
    }

    /// <summary>
    /// action is "create", "rename" or anything else for delete. Create works without a selection,
    /// and the others need a selected row. The directory is captured before the awaits so the
    /// operation targets where the user was.
    /// </summary>
    async void Metadata(string action)
    {
        if (batching || !session.Active) return;
        int index = list.SelectedIndex;
        var row = index >= 0 && index < entries.Length ? entries[index] : null;
        if (action != "create" && row is null) return;
        string remote = current;
        string? name = null;
        if (action == "delete")
        {
            if (!await Confirm("Удаление с удалённого компьютера",
                "Удалить «" + row!.Name + "»" + (row.Directory ? " и всё содержимое папки" : "") + "?")) return;
        }
        else
        {
            name = await Ui.Prompt(this, action == "create" ? "Новая папка" : "Переименовать", "Введите имя", false);
            if (name is null) return;
            // TransferPaths.Name rejects an invalid name by throwing, and its message is shown
            // instead of starting the batch.
            try { TransferPaths.Name(name); } catch (Exception ex) { status.Text = ex.Message; return; }
        }
        await Batch(token =>
        {
            // Running through Batch gives each remote operation the cancellation token and the
            // refresh afterwards.
            if (action == "create") files.CreateDirectory(TransferPaths.Child(remote, name!), token);
            else if (action == "rename") files.Rename(TransferPaths.Child(remote, row!.Name), name!, token);
            else files.Remove(TransferPaths.Child(remote, row!.Name), row!.Directory, token);
        });
    }

    /// <summary>
    /// Shows any exception from a client call in the status line instead of letting it escape an
    /// event handler.
    /// </summary>
    void Try(Action action)
    {
        try { action(); }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    static string SizeText(long value)
    {
        // Picks the largest unit the value reaches; for example, 1,536 is below 1,048,576 but not
        // below 1,024, giving 1,536 / 1024 = "1.5 КБ" (separator per current culture).
        if (value < 1024 * 1024 * 1024L) if (value < 1024 * 1024L) if (value < 1024L) return value + " Б";
                else return (value / 1024.0).ToString("0.0") + " КБ";
            else return (value / 1048576.0).ToString("0.0") + " МБ";
        return (value / 1073741824.0).ToString("0.0") + " ГБ";
    }

    static Grid Columns(string name, string modified, string size, bool heading = false)
    {
        // Name takes the remaining width, with fixed 130 and 90 widths for date and size; long
        // texts are cut with an ellipsis rather than wrapped.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,130,90"), Margin = new Thickness(8, 5) };
        string[] texts = { name, modified, size };
        for (int i = 0; i < texts.Length; i++)
        {
            var text = Ui.Text(texts[i], 13, heading);
            text.TextWrapping = TextWrapping.NoWrap;
            text.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            Grid.SetColumn(text, i);
            grid.Children.Add(text);
        }
        return grid;
    }

    static void StyleList(ListBox box)
    {
        box.Background = Ui.CardFill;
        box.BorderThickness = new Thickness(0);
        // Directories get a leading marker and no size; the trailing true lets the list recycle
        // item controls.
        box.ItemTemplate = new FuncDataTemplate<FileRow>((row, _) =>
            Columns((row.Directory ? "▸  " : "") + row.Name, row.Modified?.ToString("dd.MM.yyyy HH:mm") ?? "",
                row.Directory ? "" : SizeText(row.Size)), true);
    }

    /// <summary>
    /// Builds one pane: title, then the up button, address box and refresh button, then headings,
    /// with the list filling the rest as the last DockPanel child.
    /// </summary>
    Control Pane(string title, TextBox address, ListBox box, Action up, Action refresh)
    {
        var grid = new DockPanel();
        var label = Ui.Text(title, 16, true);
        DockPanel.SetDock(label, Dock.Top);
        grid.Children.Add(label);
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("38,*,38"), Margin = new Thickness(0, 8, 0, 8) };
        var upButton = Ui.Button("↑", up);
        var refreshButton = Ui.Button("↻", refresh);
        foreach (var button in new[] { upButton, refreshButton })
        {
            button.MinHeight = 32;
            button.Padding = new Thickness(0);
        }
        address.MinHeight = 32;
        address.Padding = new Thickness(6, 4);
        Grid.SetColumn(address, 1);
        Grid.SetColumn(refreshButton, 2);
        row.Children.Add(upButton);
        row.Children.Add(address);
        row.Children.Add(refreshButton);
        DockPanel.SetDock(row, Dock.Top);
        grid.Children.Add(row);
        var headings = Columns("Имя", "Изменён", "Размер", true);
        DockPanel.SetDock(headings, Dock.Top);
        grid.Children.Add(headings);
        grid.Children.Add(box);
        var panel = Ui.Card(grid);
        panel.Padding = new Thickness(14);
        return panel;
    }

    void BuildFileWindow()
    {
        StyleList(local);
        StyleList(list);
        list.MinHeight = 180;
        local.MinHeight = 180;
        var panes = new Grid { ColumnDefinitions = new ColumnDefinitions("*,12,*") };
        // Local "up" goes by the address box text; from a root it yields empty, which shows the
        // drive list.
        panes.Children.Add(Pane("Локальный компьютер", localPath, local,
            () => LoadLocal(LocalParent(localPath.Text)), () => LoadLocal(localPath.Text)));
        // Remote "up" and refresh use the last accepted directory, not the address box text.
        var remotePane = Pane("Удалённый компьютер", path, list,
            () => LoadRemote(TransferPaths.Parent(current)), () => LoadRemote(current));
        Grid.SetColumn(remotePane, 2);
        panes.Children.Add(remotePane);
        uploadButton = Ui.Button("Отправить  →", Upload, true);
        downloadButton = Ui.Button("←  Получить", Download, true);
        // Cancels both the batch token and any single transfer in the client.
        cancelButton = Ui.Button("Отменить передачу", () =>
        {
            cancellation?.Cancel();
            files.Cancel();
        });
        var buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        foreach (var button in new[] { uploadButton, downloadButton, cancelButton })
        {
            button.Margin = new Thickness(0, 8, 8, 4);
            buttons.Children.Add(button);
        }
        var footer = new DockPanel();
        DockPanel.SetDock(showHidden, Dock.Right);
        footer.Children.Add(showHidden);
        footer.Children.Add(status);
        // Rows hold the panes, the action buttons, the status footer and the progress bar.
        var root = new Grid { RowDefinitions = new RowDefinitions("*,58,35,22"), Margin = new Thickness(22) };
        root.Children.Add(panes);
        Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);
        Grid.SetRow(progress, 3);
        root.Children.Add(progress);
        Content = root;
        var menu = new ContextMenu();
        var createFolder = new MenuItem { Header = "Создать папку" };
        createFolder.Click += (_, _) => Metadata("create");
        var rename = new MenuItem { Header = "Переименовать" };
        rename.Click += (_, _) => Metadata("rename");
        var delete = new MenuItem { Header = "Удалить" };
        delete.Click += (_, _) => Metadata("delete");
        menu.ItemsSource = new[] { createFolder, rename, delete };
        list.ContextMenu = menu;
        // Polls state every 120 ms instead of tracking every change; returning false after close
        // stops the timer.
        DispatcherTimer.Run(() =>
        {
            if (closing) return false;
            bool ok = session.Active && !batching && !files.Busy;
            uploadButton!.IsEnabled = ok && local.SelectedIndex >= 0;
            downloadButton!.IsEnabled = ok && list.SelectedIndex >= 0;
            cancelButton!.IsEnabled = batching || files.Busy;
            return true;
        }, TimeSpan.FromMilliseconds(120));
        local.DoubleTapped += (_, _) =>
        {
            int index = local.SelectedIndex;
            if (index >= 0 && index < localEntries.Length && localEntries[index].Directory)
                LoadLocal(localEntries[index].Path);
        };
        localPath.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                e.Handled = true;
                LoadLocal(localPath.Text);
            }
        };
        // Toggling hidden files reloads both panes with the new setting.
        showHidden.IsCheckedChanged += (_, _) =>
        {
            LoadLocal(localPath.Text);
            LoadRemote(current);
        };
        // Starts the local pane in Documents when it exists, otherwise in the home folder.
        Opened += (_, _) =>
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            LoadLocal(Directory.Exists(documents) ? documents :
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        };
    }

    /// <summary>
    /// The trailing separator is trimmed first so "/home/user/" gives "/home"; the root "/" has no
    /// parent and gives empty, the drive list.
    /// </summary>
    static string LocalParent(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(value)) ?? "";
    }

    /// <summary>
    /// Each call takes a new revision, and only the latest call may publish its rows or errors. The
    /// checkbox is read here, on the UI thread, before the background work.
    /// </summary>
    async void LoadLocal(string requested)
    {
        if (closing) return;
        int revision = Interlocked.Increment(ref localRevision);
        bool hidden = showHidden.IsChecked == true;
        try
        {
            string directory = string.IsNullOrWhiteSpace(requested) ? "" : Path.GetFullPath(requested);
            FileRow[] rows = await Task.Run(() =>
            {
                var values = new List<FileRow>();
                if (directory.Length == 0)
                {
                    foreach (var drive in DriveInfo.GetDrives())
                    {
                        try
                        {
                            // Lists ready drives that are the root or fixed, removable or network;
                            // drives that throw while queried are skipped.
                            if (drive.IsReady && (drive.Name == "/" || drive.DriveType == DriveType.Fixed ||
                                drive.DriveType == DriveType.Removable || drive.DriveType == DriveType.Network))
                                values.Add(new FileRow { Name = drive.Name, Path = drive.Name, Directory = true });
                        }
                        catch (IOException) { }
                    }
                }
                else
                {
                    foreach (var item in new DirectoryInfo(directory).EnumerateFileSystemInfos())
                    {
                        // Stops at 32,768 rows so huge folders stay responsive.
                        if (values.Count >= 32_768) break;
                        if (!LinuxFileBoundary.Visible(item.FullName)) continue;
                        // Hidden means a dot-prefixed name or the Hidden attribute.
                        if (!hidden && (item.Name.StartsWith(".", StringComparison.Ordinal) ||
                            (item.Attributes & FileAttributes.Hidden) != 0)) continue;
                        bool directoryItem = (item.Attributes & FileAttributes.Directory) != 0;
                        try
                        {
                            values.Add(new FileRow
                            {
                                Name = item.Name,
                                Path = item.FullName,
                                Directory = directoryItem,
                                Size = directoryItem ? 0 : ((FileInfo)item).Length,
                                Modified = item.LastWriteTime
                            });
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                // Directories come first, then names sorted case-insensitively in the current
                // culture.
                return values.OrderByDescending(row => row.Directory)
                    .ThenBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            });
            // A newer LoadLocal or a closed window discards this result.
            if (closing || revision != localRevision) return;
            localEntries = rows;
            openLocalDirectory = directory;
            localPath.Text = directory;
            local.ItemsSource = rows;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            if (!closing && revision == localRevision)
                status.Text = "Не удалось открыть локальную папку: " + ex.Message;
        }
    }

    /// <summary>
    /// Keeps the selection by name across refreshes; if the name is gone, FindIndex returns -1 and
    /// clears it.
    /// </summary>
    void RenderRemote()
    {
        string? selected = (list.SelectedItem as FileRow)?.Name;
        list.ItemsSource = entries.Select(row => new FileRow
        {
            Name = row.Name,
            Directory = row.Directory,
            Size = row.Size,
            Modified = row.Modified
        }).ToArray();
        if (selected != null) list.SelectedIndex = Array.FindIndex(entries, row => row.Name == selected);
    }

    /// <summary>
    /// The result comes back asynchronously through the Directory event, which updates current and
    /// the list.
    /// </summary>
    void LoadRemote(string directory)
    {
        if (batching || closing || !session.Active) return;
        Try(() => files.List(directory, showHidden.IsChecked == true));
    }

    /// <summary>
    /// Client callback for an existing remote file; it runs the dialog on the UI thread and answers
    /// false once the window is closing.
    /// </summary>
    Task<bool> ConfirmRemoteOverwrite() => Dispatcher.UIThread.InvokeAsync(async () =>
        !closing && await Confirm("Передача файлов", "На удалённом устройстве уже есть файл с таким именем. Заменить его?"));
}
