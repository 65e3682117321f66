/*
 * A minimal HTTPS client that writes one HTTP/1.1 request over a connection from
 * SecureHttpConnection.Open and parses the reply strictly, with fixed caps on header and body
 * size. The rest of the file builds on it. Request composes the frame and Response reads the
 * status, headers and body. Get, PostReport and PostDeviceSync wrap Request with fixed endpoints
 * and limits. PersonalIdPayment checks account-state dictionaries and builds and validates payment
 * order data. SignedServerClock turns a signed, nonce-bound server timestamp into a clock that it
 * advances with a monotonic millisecond counter.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using SoldeLin.Compatibility;

namespace SoldeLin.Client;

public static class DirectHttpDownloads
{
    /// <summary>
    /// Reads one header line byte by byte and returns its text without the CR LF. The CR is counted
    /// against maximum, so the text can be at most maximum-1 characters: with maximum 2, only an
    /// empty line or a single character fits. It throws if the stream ends first, if a byte is
    /// non-ASCII or NUL, or if the LF is not preceded by a CR.
    /// </summary>
    static string Line(Stream input, int maximum)
    {
        var bytes = new List<byte>();
        while (true)
        {
            var value = input.ReadByte();
            if (value < 0) throw new EndOfStreamException("HTTP header ended");
            if (value == '\n')
            {
                if (bytes.Count == 0 || bytes[^1] != '\r') throw new InvalidDataException("HTTP line ending");
                bytes.RemoveAt(bytes.Count - 1);
                return System.Text.Encoding.ASCII.GetString(bytes.ToArray());
            }
            if (value > 127 || value == 0 || bytes.Count >= maximum) throw new InvalidDataException("HTTP header bounds");
            bytes.Add((byte)value);
        }
    }
    /// <summary>
    /// Parses the status line, then the headers up to the empty line, then the body in one of three
    /// framings: chunked, Content-Length, or reading until the peer closes. With captureStatus
    /// null, only 200 is accepted. With captureStatus set, any code from 200 to 599 passes and is
    /// reported to it before the headers are read.
    /// </summary>
    static byte[] Response(Stream stream, int maximum, CancellationToken cancellation, Action<long, long>? progress, Action<int>? captureStatus)
    {
        var statusLine = Line(stream, 4096);
        var status = statusLine.Split(' ');
        // A status line without a reason phrase, such as "HTTP/1.1 200", splits into only two
        // parts and is refused. "HTTP/1.1 404 Not Found" passes this check only when captureStatus
        // is set.
        if (status.Length < 3 || (status[0] != "HTTP/1.1" && status[0] != "HTTP/1.0") ||
            !int.TryParse(status[1], out var code) || code < 200 || code > 599 ||
            captureStatus == null && code != 200)
            throw new IOException("Сервер не вернул запрошенные данные.");
        captureStatus?.Invoke(code);
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The running total counts the status line and every header line's text (CR LF excluded)
        // against a single 16384-character budget.
        var size = statusLine.Length;
        while (true)
        {
            var line = Line(stream, 8192);
            size += line.Length;
            if (size > 16384) throw new InvalidDataException("HTTP headers too large");
            if (line.Length == 0) break;
            var separator = line.IndexOf(':');
            // A separator below 1 means there is no colon, or the header name is empty.
            if (separator < 1) throw new InvalidDataException("HTTP header");
            var name = line[..separator];
            foreach (var c in name)
                if (!char.IsLetterOrDigit(c) && "!#$%&'*+-.^_`|~".IndexOf(c) < 0) throw new InvalidDataException("HTTP header name");
            // A repeated framing header is an error, because two lengths or encodings would make
            // the body boundary ambiguous. For any other repeated header, the first value is kept.
            if (headers.ContainsKey(name))
            {
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Duplicate HTTP framing");
                continue;
            }
            headers.Add(name, line[(separator + 1)..].Trim());
        }
        // The request always sends "Accept-Encoding: identity", and any Content-Encoding other
        // than exactly "identity" (case-sensitive) is refused.
        if (headers.TryGetValue("Content-Encoding", out var encoding) && encoding != "identity")
            throw new InvalidDataException("Compressed HTTP forbidden");
        // Any Transfer-Encoding header selects the chunked path. Its value must be "chunked"
        // (case-insensitive), and Content-Length must not also be present.
        var chunked = headers.TryGetValue("Transfer-Encoding", out var transfer);
        long expected = -1;
        if (chunked && (!string.Equals(transfer, "chunked", StringComparison.OrdinalIgnoreCase) ||
            headers.ContainsKey("Content-Length"))) throw new InvalidDataException("HTTP transfer framing");
        // expected stays -1 when Content-Length is absent, and -1 means "unknown total" to the
        // progress callback.
        if (headers.TryGetValue("Content-Length", out var length) &&
            (!long.TryParse(length, out expected) || expected < 0 || expected > maximum))
            throw new InvalidDataException("HTTP length limit");
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        // Copies exactly count bytes through the shared 64 KiB buffer. It checks cancellation
        // before each read, fails on early end of stream or when the body would pass maximum, and
        // reports (bytes so far, expected) after each write.
        Action<long> copy = count =>
        {
            while (count > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                var read = stream.Read(buffer, 0, (int)Math.Min(count, buffer.Length));
                if (read == 0) throw new EndOfStreamException("HTTP body ended");
                if (output.Length + read > maximum) throw new InvalidDataException("HTTP body limit");
                output.Write(buffer, 0, read);
                count -= read;
                progress?.Invoke(output.Length, expected);
            }
        };
        if (chunked)
        {
            while (true)
            {
                // The chunk size is hex on a line of at most 127 characters, so "1a" means 26
                // bytes. Chunk extensions after a semicolon fail to parse. A 16-digit value with
                // the top bit set parses as negative and is caught by count < 0. The size must
                // also fit within the space left under maximum.
                if (!long.TryParse(Line(stream, 128), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var count) ||
                    count < 0 || count > maximum - output.Length) throw new InvalidDataException("HTTP chunk limit");
                if (count == 0)
                {
                    // After the zero chunk, only an empty line may follow. A one-character trailer
                    // throws here, and a longer one is already refused by Line's bound of 2.
                    if (Line(stream, 2).Length != 0) throw new InvalidDataException("HTTP trailers forbidden");
                    break;
                }
                copy(count);
                // Each chunk's data must be followed by its own CR LF.
                if (Line(stream, 2).Length != 0) throw new InvalidDataException("HTTP chunk ending");
            }
        }
        else if (expected >= 0)
        {
            copy(expected);
        }
        else
        {
            // Without framing, the body runs until the server closes the connection; the request
            // sends "Connection: close". Progress always reports the total as -1.
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellation.ThrowIfCancellationRequested();
                if (output.Length + read > maximum) throw new InvalidDataException("HTTP body limit");
                output.Write(buffer, 0, read);
                progress?.Invoke(output.Length, -1);
            }
        }
        // A final check, so that a cancellation arriving during the last read still throws instead
        // of returning a body.
        cancellation.ThrowIfCancellationRequested();
        return output.ToArray();
    }
    /// <summary>
    /// Opens the connection with its connect time capped at 8 s. Each read and write is capped at
    /// 12 s, and the whole exchange is bounded by timeout through a one-shot Timer. Both the timer
    /// and the cancellation token dispose the connection, which breaks any blocked read or write
    /// out with an exception.
    /// </summary>
    static byte[] Request(Uri uri, string method, byte[]? body, int maximum,
        CancellationToken cancellation, Action<long, long>? progress, int timeout, Action<int>? captureStatus = null)
    {
        cancellation.ThrowIfCancellationRequested();
        var route = DirectServices.HttpRoute(uri);
        using var connection = SecureHttpConnection.Open(route, Math.Min(timeout, 8000), cancellation);
        using var registration = cancellation.Register(connection.Dispose);
        using var deadline = new Timer(_ => connection.Dispose(), null, timeout, Timeout.Infinite);
        var secure = connection.Stream;
        secure.WriteTimeout = secure.ReadTimeout = Math.Min(12000, timeout);
        // The port is left out of Host only for 443; on port 8443 the header would be "host:8443".
        var host = connection.Route.Host + (connection.Route.Port == 443 ? "" : ":" + connection.Route.Port);
        // Any body is labelled as JSON with its exact byte length; "Connection: close" lets the
        // unframed response path end at the peer's close.
        var frame = System.Text.Encoding.ASCII.GetBytes(method + " " + connection.Route.Path + " HTTP/1.1\r\n" +
            "Host: " + host + "\r\nAccept-Encoding: identity\r\n" +
            (body == null ? "" : "Content-Type: application/json\r\nContent-Length: " + body.Length + "\r\n") +
            "Connection: close\r\n\r\n");
        secure.Write(frame, 0, frame.Length);
        if (body != null) secure.Write(body, 0, body.Length);
        secure.Flush();
        return Response(secure, maximum, cancellation, progress, captureStatus);
    }
    /// <summary>
    /// No captureStatus is passed, so any status other than 200 throws.
    /// </summary>
    public static byte[] Get(Uri uri, int maximum, CancellationToken cancellation, Action<long, long>? progress, int timeout)
        => Request(uri, "GET", null, maximum, cancellation, progress, timeout);
    /// <summary>
    /// The report body is limited to 32 KiB and the reply to 1024 bytes. The call takes 8 s at most
    /// and cannot be cancelled. Only a 200 reply is returned.
    /// </summary>
    public static byte[] PostReport(byte[] body)
    {
        if (body == null || body.Length > 32 * 1024) throw new InvalidDataException("Report bounds");
        return Request(new Uri("https://soldelin.example/client/session-report"), "POST", body, 1024,
            CancellationToken.None, null, 8000);
    }
    /// <summary>
    /// action must be one of the two listed names and the body at most 16 KiB. Non-200 replies are
    /// captured instead of thrown, so their JSON error text can reach the AccountException.
    /// </summary>
    public static Dictionary<string, object?> PostDeviceSync(string action, byte[] body)
    {
        if (action != "device-time" && action != "device-plan" || body == null || body.Length > 16 * 1024)
            throw new InvalidDataException("Device synchronization bounds");
        var status = 0;
        var reply = AccountJson.Decode(Request(new Uri("https://soldelin.example/sync/" + action), "POST", body,
            64 * 1024, CancellationToken.None, null, 12000, value => status = value));
        // The server's "error" string is used as the message when present, otherwise the fixed
        // Russian fallback text.
        if (status != 200) throw new AccountException(status, AccountJson.Text(reply, "error",
            "Не удалось проверить ID. Повторите позже."), reply);
        return reply;
    }
}

/// <summary>
/// Reads the account state dictionary to decide whether paid ID checkout is offered. It also builds
/// the order request body and checks the server's replies: order ID, status and confirmation link.
/// </summary>
public static class PersonalIdPayment
{
    public static bool PromoEnabled(Dictionary<string, object?> state)
        => AccountJson.Flag(state, "promocodes_enabled");
    /// <summary>
    /// Every condition must hold. payments_test_mode has to be present as a bool, though either
    /// value passes, and the price must be between 1 and 10,000,000 kopecks.
    /// </summary>
    public static bool Enabled(Dictionary<string, object?> state)
    {
        return AccountJson.Flag(state, "payments_ready") &&
            AccountJson.Text(state, "payments_provider", "") == "yookassa" &&
            state.TryGetValue("payments_test_mode", out var testMode) && testMode is bool &&
            AccountJson.Text(state, "currency", "") == "RUB" &&
            AccountJson.Number(state, "price_kopecks", 0) > 0 && AccountJson.Number(state, "price_kopecks", 0) <= 10000000;
    }
    public static bool TestMode(Dictionary<string, object?> state)
        => AccountJson.Flag(state, "payments_test_mode");
    /// <summary>
    /// Kopecks become rubles formatted for ru-RU with up to two decimals. The default 19900 gives
    /// "199 ₽", and 19950 gives "199,5 ₽".
    /// </summary>
    public static string Price(Dictionary<string, object?> state)
        => (AccountJson.Number(state, "price_kopecks", 19900) / 100m).ToString("0.##",
            System.Globalization.CultureInfo.GetCultureInfo("ru-RU")) + " ₽";
    /// <summary>
    /// Keeps one 32-hex key per username, ID and device, stored in id-checkout under a hash of that
    /// triple. Repeated calls return the same key until ForgetRequest deletes the file. A missing
    /// or malformed stored value is replaced by a fresh Guid.
    /// </summary>
    public static string RequestKey(string profile, string username, string id, string device)
    {
        var scope = AccountStorage.Hash(username + "\n" + id + "\n" + device);
        var directory = Path.Combine(profile, "id-checkout");
        Directory.CreateDirectory(directory);
        var file = Path.Combine(directory, scope + ".dpapi");
        var stored = AccountStorage.Read<Dictionary<string, string>>(file);
        if (stored != null && stored.TryGetValue("request_key", out var key) &&
            System.Text.RegularExpressions.Regex.IsMatch(key, "^[a-f0-9]{32}$")) return key;
        key = Guid.NewGuid().ToString("N");
        AccountStorage.Write(file, new Dictionary<string, string> { ["request_key"] = key });
        return key;
    }
    public static void ForgetRequest(string profile, string username, string id, string device)
    {
        // The path must be derived exactly as in RequestKey, or the stored key would never be
        // removed.
        var file = Path.Combine(profile, "id-checkout", AccountStorage.Hash(username + "\n" + id + "\n" + device) + ".dpapi");
        if (File.Exists(file)) File.Delete(file);
    }
    public static Dictionary<string, object?> Request(Dictionary<string, object?> state, string id,
        string device, string requestKey, string offer, string consent, string? promo = null)
    {
        // With a promo code, only promocodes_enabled is required; without one, the full Enabled
        // check applies.
        if (string.IsNullOrEmpty(promo) ? !Enabled(state) : !PromoEnabled(state))
            throw new AccountException(503, "Получение персонального ID сейчас недоступно. Обновите кабинет и повторите позже.", null);
        // A promo code is 3 to 64 characters of uppercase letters, digits, underscore or hyphen,
        // and starts with a letter or digit.
        if (!string.IsNullOrEmpty(promo) && !System.Text.RegularExpressions.Regex.IsMatch(promo, "^[A-Z0-9][A-Z0-9_-]{2,63}$"))
            throw new InvalidDataException("Promo code");
        // device must be 64 lowercase hex characters and requestKey 32, the format RequestKey
        // produces.
        if (!PersonalIdRules.Valid(id) || PersonalIdRules.Reserved(id) ||
            !System.Text.RegularExpressions.Regex.IsMatch(device ?? "", "^[a-f0-9]{64}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(requestKey ?? "", "^[a-f0-9]{32}$"))
            throw new InvalidDataException("Payment request scope");
        // Both document versions must be non-empty and equal to the versions currently in state.
        // Otherwise the user must refresh before the terms they accept can be sent.
        if (offer != AccountJson.Text(state, "offer_version", "") ||
            consent != AccountJson.Text(state, "order_consent_version", "") ||
            offer.Length == 0 || consent.Length == 0)
            throw new AccountException(409, "Документы услуги изменились. Обновите РуЭкран перед оплатой.", null);
        var body = new Dictionary<string, object?> { ["number"] = id, ["device"] = device, ["request_key"] = requestKey,
            ["accept_terms"] = true, ["offer_version"] = offer, ["order_consent"] = true,
            ["order_consent_version"] = consent };
        if (!string.IsNullOrEmpty(promo)) body["promo_code"] = promo;
        return body;
    }
    public static Uri ConfirmationUri(string? value)
    {
        // Accepts only an absolute https link on port 443, with no user info or fragment, of at
        // most 4096 characters.
        if (value == null || value.Length > 4096 || !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("Payment confirmation URL");
        // IdnHost gives the ASCII form of the host, so suffix checks compare punycode.
        // "pay.yookassa.ru" passes, while "yookassa.ru.example.com" fails.
        var host = uri.IdnHost.ToLowerInvariant();
        if (host != "yookassa.ru" && host != "yoomoney.ru" && !host.EndsWith(".yookassa.ru", StringComparison.Ordinal) &&
            !host.EndsWith(".yoomoney.ru", StringComparison.Ordinal)) throw new InvalidDataException("Payment confirmation host");
        return uri;
    }
    public static long OrderId(Dictionary<string, object?> reply)
    {
        // "order" is preferred, then "id", then 0. The upper bound is 2^53-1, the largest integer
        // a JSON double holds exactly.
        var id = AccountJson.Number(reply, "order", AccountJson.Number(reply, "id", 0));
        if (id < 1 || id > 9007199254740991L) throw new InvalidDataException("Payment order ID");
        return id;
    }
    public static string Status(Dictionary<string, object?> reply, long expected)
    {
        // The reply must belong to the order being tracked before its status is trusted.
        if (OrderId(reply) != expected) throw new InvalidDataException("Payment order scope");
        var status = AccountJson.Text(reply, "status", "");
        if (status != "pending" && status != "paid" && status != "fulfilled" && status != "expired" && status != "canceled" &&
            status != "refund_required" && status != "refunded" && status != "test_succeeded")
            throw new InvalidDataException("Payment order status");
        return status;
    }
    /// <summary>
    /// Only "pending" and "paid" can still change; every other known status is final.
    /// </summary>
    public static bool Terminal(string status) => status != "pending" && status != "paid";
    public static string Message(string status) => status switch
    {
        "pending" => "Ожидаем оплату в браузере. Подтверждение поступит от сервера.",
        "paid" => "Оплата подтверждена. Закрепляем ID за вашим аккаунтом.",
        "fulfilled" => "ID оплачен и закреплён за аккаунтом. Устройство применит его при подключении.",
        "expired" => "Время оплаты истекло. Можно оформить новый заказ.",
        "canceled" => "Платёж отменён. Можно оформить новый заказ.",
        "refund_required" => "Оплата получена, но ID не выдан. Обратитесь в поддержку для возврата по этому заказу.",
        "refunded" => "Возврат подтверждён. ID по этому заказу не выдан.",
        "test_succeeded" => "Тестовая оплата прошла. Персональный ID в тестовом режиме не выдаётся.",
        _ => throw new InvalidDataException("Payment order status")
    };
}

/// <summary>
/// Now is the locked path. It reuses the cached time for up to 5 minutes with the same key, and
/// otherwise fetches and verifies a fresh signed timestamp. TryNow reads the published Sample
/// without locking and extrapolates it for up to 24 hours. Times are whole seconds.
/// </summary>
public sealed class SignedServerClock
{
    /// <summary>
    /// An immutable pair published through a volatile field, so TryNow always sees At and Received
    /// from the same update.
    /// </summary>
    sealed class Sample
    {
        public readonly long At, Received;
        public Sample(long at, long received) { At = at; Received = received; }
    }
    readonly object gate = new();
    readonly Func<long> milliseconds;
    bool initialized;
    long at, received;
    byte[]? boundKey;
    volatile Sample? sample;
    public SignedServerClock() : this(() => System.Diagnostics.Stopwatch.GetTimestamp() * 1000L / System.Diagnostics.Stopwatch.Frequency) { }
    public SignedServerClock(Func<long> monotonicMilliseconds)
    {
        milliseconds = monotonicMilliseconds ?? throw new ArgumentNullException(nameof(monotonicMilliseconds));
    }
    public void Invalidate()
    {
        lock (gate) { initialized = false; sample = null; }
    }
    /// <summary>
    /// For example, At 5000 and 90,500 ms elapsed gives 5090. It returns false when there is no
    /// sample, when the monotonic clock has gone backwards, or when 24 hours or more have passed.
    /// </summary>
    public bool TryNow(out long value)
    {
        var current = sample;
        if (current != null)
        {
            var elapsed = milliseconds() - current.Received;
            if (elapsed >= 0 && elapsed < 86400000)
                { value = checked(current.At + elapsed / 1000); return true; }
        }
        value = 0;
        return false;
    }
    public long Now(Func<string, Dictionary<string, object?>> fetch, byte[] publicKey)
    {
        // The key must be exactly 32 bytes; anything else is treated as a configuration error, not
        // a network failure.
        if (fetch == null || publicKey == null || publicKey.Length != 32)
            throw new System.Security.Cryptography.CryptographicException("Trusted server clock configuration");
        lock (gate)
        {
            var monotonic = milliseconds();
            // The cache applies only to the same key and only within 5 minutes of receipt.
            if (initialized && Crypto.Equal(boundKey!, publicKey) && monotonic >= received &&
                monotonic - received < 5 * 60000)
                return checked(at + (monotonic - received) / 1000);
            // A fresh 32-byte nonce, sent as 64 lowercase hex characters, ties the signed answer
            // to this request; the raw bytes are cleared once converted.
            var nonce = Crypto.Random(32);
            var nonceText = BitConverter.ToString(nonce).Replace("-", "").ToLowerInvariant();
            Crypto.Clear(nonce);
            var started = milliseconds();
            var response = fetch(nonceText);
            var completed = milliseconds();
            // The fetch must finish within 15 s on the monotonic clock, which limits how stale the
            // signed time can be on arrival.
            if (completed < started || completed - started > 15000)
                throw new IOException("Signed server clock deadline");
            var value = AccountJson.Text(response, "signed", "");
            if (value.Length < 88 || value.Length > 4096)
                throw new System.Security.Cryptography.CryptographicException("Signed server clock bounds");
            byte[]? payload = null;
            try
            {
                payload = Crypto.VerifySigned(Convert.FromBase64String(value), publicKey);
                var claims = AccountJson.Decode(payload);
                var signedAt = AccountJson.Number(claims, "at", -1);
                // The claims must carry the expected purpose and echo this exact nonce, and at
                // must lie between 0 and 253402300799.
                if (AccountJson.Text(claims, "purpose", "") != "soldelin-server-time-v1" ||
                    AccountJson.Text(claims, "nonce", "") != nonceText || signedAt < 0 ||
                    signedAt > 253402300799L)
                    throw new System.Security.Cryptography.CryptographicException("Signed server clock scope");
                // State is updated only after every check passes. received is the completion time,
                // so the time spent on the round trip is not added on top of the signed value.
                at = signedAt;
                received = completed;
                boundKey = (byte[])publicKey.Clone();
                initialized = true;
                sample = new Sample(at, received);
                return at;
            }
            finally { Crypto.Clear(payload); }
        }
    }
}
