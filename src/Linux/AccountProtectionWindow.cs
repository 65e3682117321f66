/*
 * Window that lets the signed-in user turn two-factor login protection on or off. When it opens it
 * asks the account for "two-factor-status" and, if protection is available, Setup builds a
 * password form. That form either disables protection (password plus code, then logout and close)
 * or requests setup data and passes it to Confirm. Confirm checks the otpauth URI and key, shows a
 * QR code, sends the six-digit code and then displays the recovery codes. Every account call runs
 * on a background task inside Run, which shares the busy and closed flags with the Closed handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using System.IO;
using System.Text.RegularExpressions;

namespace SoldeLin.Linux;

// Manages the account protection used at login.
internal sealed class AccountProtectionWindow : Window
{
    private readonly LinuxAccount account;
    private readonly ContentControl body = new();
    private readonly TextBlock message = Ui.Text("Проверяем защиту…", 14);
    /// <summary>
    /// busy stops Run from starting overlapping actions; closed is set on close and stops Run from
    /// starting actions or writing to controls afterwards.
    /// </summary>
    private bool busy, closed;

    internal AccountProtectionWindow(Runtime runtime)
    {
        account = runtime.Account;
        SecurityWindow.Protect(runtime, this);
        Ui.Window(this, "Защита аккаунта", 620, 740);

        Content = new Border
        {
            Padding = new Thickness(24),
            Child = new ScrollViewer
            {
                Content = Ui.Stack(
                    Ui.Text("Защита личного кабинета", 23, true),
                    Ui.Text("Эта защита нужна для входа в аккаунт. Защита подключения к компьютеру настраивается отдельно.", 14),
                    message, body)
            }
        };
        Closed += (_, _) =>
        {
            closed = true;
            // Releases the bitmap made in Confirm, if one exists.
            qr?.Dispose();
        };
        Opened += async (_, _) => await Run(async () =>
        {
            // Runs the blocking account call off the UI thread, with an empty object as payload.
            var status = await Task.Run(() => account.Execute("two-factor-status", new { }));
            if (!AccountJson.Flag(status, "available"))
            {
                message.Text = "Подключение защиты пока недоступно. Повторите позже."; return;
            }

            // The "enabled" flag decides whether the form offers disabling or setup.
            Setup(AccountJson.Flag(status, "enabled"));
        });
    }

    // Serialises actions and disables the whole form while an action runs.
    private async Task Run(Func<Task> action)
    {
        // A click while an action is pending, or an event after close, is dropped rather than
        // queued.
        if (busy || closed) return;
        busy = true;
        body.IsEnabled = false;
        try { await action(); }
        catch (Exception ex)
        {
            // One known wrong-code message is replaced with advice to pick this account's entry
            // and wait for a new code; any other exception text is shown unchanged.
            if (!closed) message.Text = ex.Message == "Неверный код. Проверьте время на телефоне."
                ? "Код не подошёл. Выберите запись этого аккаунта и дождитесь нового кода."
                : ex.Message;
        }
        finally
        {
            busy = false;
            if (!closed) body.IsEnabled = true;
        }
    }

    private void Setup(bool enabled)
    {
        message.Text = enabled ? "Вход защищён кодом из аутентификатора." : "Подключите аутентификатор для защиты входа.";
        var password = new TextBox { PasswordChar = '●', Watermark = "Пароль аккаунта", MaxLength = 1024 };
        var code = new TextBox { Watermark = "Код с телефона или резервный код", MaxLength = 32 };
        var form = Ui.Stack(Ui.Text("Пароль аккаунта", 14), password);
        // The code field appears only when disabling, the only call that sends proof.
        if (enabled) form.Children.Add(code);
        form.Children.Add(Ui.Button(enabled ? "Отключить защиту" : "Подключить защиту", async () => await Run(async () =>
            {
                // Null text becomes an empty string, so the call always gets a string.
                string? secret = password.Text ?? "";
                var proof = code.Text?.Trim() ?? "";
                try
                {
                    if (enabled)
                    {
                        await Task.Run(() => account.Execute("two-factor-disable", new { secret, proof }));
                        // Logout and close happen only after a successful disable; if the call
                        // throws, Run shows the error and the window stays open.
                        await Task.Run(account.Logout);
                        Close();
                    }
                    else
                    {
                        var setup = await Task.Run(() => account.Execute("two-factor-setup", new { secret }));
                        // Validation in Confirm may throw, which Run turns into a message.
                        Confirm(AccountJson.Text(setup, "setup"), AccountJson.Text(setup, "uri"), AccountJson.Text(setup, "secret"));
                    }
                }
                finally
                {
                    // Clears the password box whether the call succeeded or failed.
                    password.Text = "";
                    secret = null;
                }
            }), true));
        body.Content = form;
    }

    private WriteableBitmap? qr;

    /// <summary>
    /// The key must be exactly 32 characters from A–Z and 2–7, so a lowercase or 31-character key
    /// is rejected before any QR code is drawn.
    /// </summary>
    private void Confirm(string setup, string uri, string secret)
    {
        // Validate the scheme, size and key format before rendering a QR code that controls
        // account protection.
        if (!uri.StartsWith("otpauth://totp/", StringComparison.Ordinal)
            || uri.Length > 1024
            || !Regex.IsMatch(secret, "^[A-Z2-7]{32}$"))
            throw new InvalidDataException("Неверные данные настройки защиты.");
        // Disposes an earlier bitmap before replacing it if Confirm runs again.
        qr?.Dispose();
        qr = AuthenticatorWindow.Qr(uri);
        var code = new TextBox { Watermark = "6 цифр из аутентификатора", MaxLength = 12 };
        message.Text = "1. Добавьте аккаунт EvveRa в аутентификатор по QR-коду или ключу.";
        body.Content = Ui.Stack(new Image { Source = qr, Width = 230, Height = 230, HorizontalAlignment = HorizontalAlignment.Center },
            Ui.Button("Скопировать ключ", async () => { if (Clipboard is not null) await Clipboard.SetTextAsync(secret); }),
            Ui.Text("2. Вернитесь сюда и введите текущие 6 цифр из аутентификатора.", 15, true),
            code, Ui.Button("Включить защиту", async () => await Run(async () =>
            {
                var proof = SoldeLin.Compatibility.Authenticator.ConfirmationCode(code.Text ?? "");
                // Any result other than 6 characters becomes an error shown through Run, without
                // calling the server.
                if (proof.Length != 6) throw new ArgumentException("Введите 6 цифр из аутентификатора.");
                var confirmed = await Task.Run(() => account.Execute("two-factor-confirm", new { setup, proof }));
                if (!confirmed.TryGetValue("recovery_codes", out var value) || value is not System.Collections.IEnumerable collection)
                    throw new InvalidDataException("Не получены резервные коды.");
                // Each element goes through Convert.ToString; the list must have exactly 10
                // non-blank entries of at most 64 characters, or it is rejected even though the
                // confirm call already returned.
                var recovery = collection.Cast<object>().Select(Convert.ToString).ToArray();
                if (recovery.Length != 10 || recovery.Any(v => String.IsNullOrWhiteSpace(v) || v.Length > 64))
                    throw new InvalidDataException("Неверные резервные коды.");
                code.Text = "";
                message.Text = "Защита включена. Сохраните резервные коды. Каждый действует один раз.";
                // The codes are joined one per line into a read-only box for copying.
                var codes = new TextBox { Text = String.Join(Environment.NewLine, recovery), IsReadOnly = true, AcceptsReturn = true, MinHeight = 260 };
                body.Content = Ui.Stack(codes,
                    Ui.Button("Скопировать коды", async () =>
                    {
                        if (Clipboard is not null) await Clipboard.SetTextAsync(codes.Text);
                    }),
                    Ui.Button("Коды сохранены", () =>
                    {
                        // Empties the box before the window closes.
                        codes.Text = "";
                        Close();
                    }, true));
                // Clears the local array after its joined text was put into the box, which keeps
                // the codes until "Коды сохранены" is pressed.
                Array.Clear(recovery);
            }), true));
    }
}
