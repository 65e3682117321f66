// Stands in for the account API `legacy-v1` (/account/v1/) and its laboratory fixture calls: in memory, payments unavailable, never signs ID-change plans.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

static class Account
{
    public const string Prefix = "/account/v1/", Password = "laboratory-password", OwnedNumber = "7000007";
    sealed class Contact { public string Id, Name, Platform = ""; public long LastUsed, Revision = 1; public bool Favorite; }
    sealed class Device { public string Key, Current, Original, Name = "", Platform = ""; }
    sealed class Number { public string Id, Device = ""; public long Revision = 1; }
    sealed class User
    {
        public string Email, Principal, Secret, PendingSecret, PendingSetup;
        public List<Contact> Contacts = new(); public List<Device> Devices = new(); public List<Number> Numbers = new();
        public HashSet<string> Recovery = new();
    }
    static readonly object gate = new();
    static readonly User owner = new() { Email = "owner@soldelin.test", Principal = "owner" }, other = new() { Email = "other@soldelin.test", Principal = "other" };
    static readonly User[] users = [owner, other];
    static readonly Dictionary<string, User> sessions = new(), secondFactor = new(), nonces = new();
    static readonly Dictionary<string, byte[]> fixtureDevices = new();
    static readonly string control = Token();

    static Account()
    {
        owner.Contacts.Add(new Contact { Id = "123456789", Name = "Лабораторный компьютер", Platform = "linux" });
        owner.Numbers.Add(new Number { Id = OwnedNumber });
    }

    static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static string Hex(byte[] data) => Convert.ToHexString(data).ToLowerInvariant();
    static bool ValidId(string id) => id is { Length: >= 6 and <= 16 } && id.All(c => c is >= '0' and <= '9');
    static string Str(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    static string Str(JsonObject o, string name, string alias) => Str(o, name) ?? Str(o, alias);
    static long Long(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0;
    static bool Flag(JsonObject o, string name) => o[name] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    static (int, JsonObject) Error(int status, string text) => (status, new JsonObject { ["error"] = text });

    /// <summary>Writes the descriptor AccountFunctionalLabTest reads (SOLDELIN_ACCOUNT_FIXTURE), owner-only.</summary>
    public static string WriteFixture()
    {
        string path = Environment.GetEnvironmentVariable("SOLDELIN_ACCOUNT_FIXTURE");
        if (path == null || !Path.IsPathFullyQualified(path)) path = Path.Combine(Path.GetTempPath(), "soldelin-lab-account.json");
        File.Delete(path);
        var text = new JsonObject
        {
            ["port"] = Lab.TlsPort, ["pin"] = Lab.Pin, ["email"] = owner.Email, ["other_email"] = other.Email,
            ["password"] = Password, ["control"] = control, ["owned_number"] = OwnedNumber,
        }.ToJsonString();
        using (var file = new FileStream(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            file.Write(Encoding.UTF8.GetBytes(text));
        return path;
    }

    public static (int, JsonObject) Handle(string action, byte[] body, string token)
    {
        if (JsonNode.Parse(body) is not JsonObject request) return Error(400, "Неверный запрос.");
        lock (gate)
        {
            if (action.StartsWith("fixture-", StringComparison.Ordinal))
                return token == control ? Fixture(action, request) : Error(403, "Нет доступа к лабораторным данным.");
            if (action == "login")
            {
                string name = Str(request, "username"), password = Str(request, "password");
                var user = users.FirstOrDefault(u => u.Email == name || string.Equals(u.Principal, name, StringComparison.OrdinalIgnoreCase));
                if (user == null || password != Password) return Error(403, "Неверный адрес почты или пароль.");
                if (user.Secret == null) return Session(user);
                string challenge = Token(); secondFactor[challenge] = user;
                return (200, new JsonObject { ["two_factor_required"] = true, ["challenge"] = challenge });
            }
            if (action == "login-second-factor")
            {
                if (!secondFactor.Remove(Str(request, "challenge") ?? "", out var user) || !SecondFactor(user, Str(request, "code")))
                    return Error(403, "Неверный код. Проверьте время на телефоне.");
                return Session(user);
            }
            if (token == null || !sessions.TryGetValue(token, out var me)) return Error(401, "Войдите в личный кабинет снова.");
            switch (action)
            {
                case "state": return (200, State(me));
                case "logout": sessions.Remove(token); return (200, new JsonObject());
                case "sync": return Sync(me, request);
                case "contact": return DeleteContact(me, request);
                case "challenge": { string nonce = Hex(RandomNumberGenerator.GetBytes(32)); nonces[nonce] = me; return (200, new JsonObject { ["nonce"] = nonce }); }
                case "device": return Attach(me, request);
                case "number": return AssignNumber(me, request);
                case "detach-number":
                    {
                        var device = me.Devices.FirstOrDefault(d => d.Key == Str(request, "device"));
                        if (device == null) return Error(403, "Выберите устройство своего аккаунта.");
                        Release(me, device);
                        return (200, State(me));
                    }
                case "two-factor-status": return (200, new JsonObject { ["available"] = true, ["enabled"] = me.Secret != null });
                case "two-factor-setup":
                    {
                        if (Str(request, "password", "secret") != Password) return Error(403, "Неверный пароль.");
                        if (me.Secret != null) return Error(409, "Защита уже включена.");
                        me.PendingSecret = Base32(RandomNumberGenerator.GetBytes(20)); me.PendingSetup = Token();
                        string uri = "otpauth://totp/SoldeLin:" + Uri.EscapeDataString(me.Email) + "?secret=" + me.PendingSecret + "&issuer=SoldeLin&digits=6&period=30";
                        return (200, new JsonObject { ["setup"] = me.PendingSetup, ["secret"] = me.PendingSecret, ["uri"] = uri });
                    }
                case "two-factor-confirm":
                    {
                        if (me.PendingSetup == null || Str(request, "setup") != me.PendingSetup || !Totp(me.PendingSecret, Str(request, "code", "proof")))
                            return Error(403, "Неверный код. Проверьте время на телефоне.");
                        me.Secret = me.PendingSecret; me.PendingSecret = me.PendingSetup = null;
                        me.Recovery = Enumerable.Range(0, 10).Select(_ => Hex(RandomNumberGenerator.GetBytes(5))).ToHashSet();
                        return (200, new JsonObject { ["enabled"] = true, ["recovery_codes"] = new JsonArray(me.Recovery.Select(c => (JsonNode)c).ToArray()) });
                    }
                case "two-factor-disable":
                    {
                        if (Str(request, "password", "secret") != Password) return Error(403, "Неверный пароль.");
                        if (me.Secret == null) return (200, new JsonObject { ["enabled"] = false });
                        if (!SecondFactor(me, Str(request, "code", "proof"))) return Error(403, "Неверный код. Проверьте время на телефоне.");
                        me.Secret = null; me.Recovery.Clear();
                        return (200, new JsonObject { ["enabled"] = false });
                    }
                case "checkout": case "order": case "promo-quote": return Error(503, "Оплата недоступна на лабораторном сервере.");
                default: return Error(503, "Действие недоступно на лабораторном сервере.");
            }
        }
    }

    static (int, JsonObject) Session(User user)
    {
        string token = Token(); sessions[token] = user;
        return (200, new JsonObject { ["username"] = user.Principal, ["token"] = token });
    }

    static JsonObject State(User user) => new()
    {
        ["username"] = user.Email,
        ["contacts"] = new JsonArray(user.Contacts.Select(c => (JsonNode)new JsonObject { ["id"] = c.Id, ["name"] = c.Name, ["platform"] = c.Platform, ["last_used"] = c.LastUsed, ["favorite"] = c.Favorite, ["revision"] = c.Revision }).ToArray()),
        ["devices"] = new JsonArray(user.Devices.Select(d => (JsonNode)new JsonObject { ["key"] = d.Key, ["current"] = d.Current, ["original"] = d.Original, ["name"] = d.Name, ["platform"] = d.Platform, ["pending"] = false, ["hidden"] = false }).ToArray()),
        ["numbers"] = new JsonArray(user.Numbers.Select(n => (JsonNode)new JsonObject { ["id"] = n.Id, ["owner"] = user.Principal, ["device"] = n.Device, ["revision"] = n.Revision }).ToArray()),
        ["test_mode"] = true, ["payments_ready"] = false,
    };

    static (int, JsonObject) Sync(User me, JsonObject request)
    {
        if (request["contacts"] is not JsonArray rows) return Error(400, "Неверный список контактов.");
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var row in rows.OfType<JsonObject>())
        {
            string id = Str(row, "id"), name = Str(row, "name")?.Trim();
            if (!ValidId(id) || string.IsNullOrEmpty(name) || name.Length > 80) return Error(400, "Проверьте ID и название устройства.");
            var contact = me.Contacts.FirstOrDefault(c => c.Id == id);
            long revision = Long(row, "revision");
            if (contact == null)
            {
                if (me.Contacts.Count >= 500) return Error(409, "Адресная книга заполнена.");
                me.Contacts.Add(contact = new Contact { Id = id, Name = name, Favorite = Flag(row, "favorite"), Platform = (Str(row, "platform") ?? "")[..Math.Min(20, (Str(row, "platform") ?? "").Length)] });
            }
            else if (revision > 0 && revision != contact.Revision) return Error(409, "Контакт изменён на другом устройстве. Обновите список.");
            else if (contact.Name != name || contact.Favorite != Flag(row, "favorite")) { contact.Name = name; contact.Favorite = Flag(row, "favorite"); contact.Revision++; }
            contact.LastUsed = Math.Clamp(Math.Max(contact.LastUsed, Long(row, "last_used")), 0, now);
        }
        return (200, State(me));
    }

    static (int, JsonObject) DeleteContact(User me, JsonObject request)
    {
        if (!Flag(request, "delete") && !Flag(request, "deleted")) return Error(400, "Неверный запрос.");
        var contact = me.Contacts.FirstOrDefault(c => c.Id == Str(request, "id"));
        long revision = request.ContainsKey("base_revision") ? Long(request, "base_revision") : Long(request, "revision");
        if (contact != null && contact.Revision != revision) return Error(409, "Контакт изменён на другом устройстве. Обновите список.");
        if (contact != null) me.Contacts.Remove(contact);
        return (200, State(me));
    }

    /// <summary>Attaches a computer after its signed proof over the issued nonce; the ID must be registered (registrar or fixture).</summary>
    static (int, JsonObject) Attach(User me, JsonObject request)
    {
        string id = Str(request, "id"), key = Str(request, "key"), nonce = Str(request, "nonce") ?? "", proof = Str(request, "signature", "proof");
        if (!nonces.Remove(nonce, out var issuedTo) || issuedTo != me) return Error(403, "Подтверждение устройства устарело. Повторите.");
        if (!ValidId(id) || key == null || key.Length != 64 || key.Any(c => !char.IsAsciiHexDigitLower(c) && !char.IsAsciiDigit(c))) return Error(400, "Неверные данные устройства.");
        byte[] publicKey = Convert.FromHexString(key), signature;
        try { signature = Convert.FromBase64String(proof ?? ""); } catch (FormatException) { return Error(400, "Неверная подпись устройства."); }
        if (!Lab.Verify(publicKey, Encoding.UTF8.GetBytes("soldelin-account-v1:" + nonce), signature)) return Error(403, "Подпись устройства не подтверждена.");
        bool known = Rendezvous.Known(id, publicKey) || fixtureDevices.TryGetValue(id, out var fixture) && fixture.AsSpan().SequenceEqual(publicKey);
        if (!known) return Error(409, "Компьютер ещё не зарегистрирован на сервере подключений.");
        if (users.Any(u => u != me && u.Devices.Any(d => d.Key == key))) return Error(409, "Компьютер привязан к другому аккаунту.");
        var device = me.Devices.FirstOrDefault(d => d.Key == key);
        if (device == null) me.Devices.Add(device = new Device { Key = key, Current = id, Original = id });
        else if (device.Current == device.Original) device.Current = device.Original = id;
        string name = Str(request, "name") ?? "", platform = Str(request, "platform") ?? "";
        device.Name = name[..Math.Min(80, name.Length)]; device.Platform = platform[..Math.Min(20, platform.Length)];
        return (200, State(me));
    }

    /// <summary>Binds an owned number to one of the account's devices (the client has already confirmed a move with force).</summary>
    static (int, JsonObject) AssignNumber(User me, JsonObject request)
    {
        var number = me.Numbers.FirstOrDefault(n => n.Id == Str(request, "number"));
        var device = me.Devices.FirstOrDefault(d => d.Key == Str(request, "device"));
        if (number == null) return Error(403, "Этот ID не принадлежит вашему аккаунту.");
        if (device == null) return Error(403, "Выберите устройство своего аккаунта.");
        if (Long(request, "revision") != number.Revision) return Error(409, "ID изменён. Обновите список.");
        if (number.Device.Length > 0 && number.Device != device.Key && !Flag(request, "force")) return Error(409, "ID уже закреплён за другим устройством.");
        var previous = me.Devices.FirstOrDefault(d => d.Key == number.Device);
        if (previous != null) previous.Current = previous.Original;
        Release(me, device);
        number.Device = device.Key; number.Revision++; device.Current = number.Id;
        return (200, State(me));
    }

    static void Release(User me, Device device)
    {
        foreach (var n in me.Numbers.Where(n => n.Device == device.Key)) { n.Device = ""; n.Revision++; }
        device.Current = device.Original;
    }

    static (int, JsonObject) Fixture(string action, JsonObject request)
    {
        switch (action)
        {
            case "fixture-register":
                {
                    string id = Str(request, "id"), key = Str(request, "pk");
                    if (!ValidId(id) || key is not { Length: 64 }) return Error(400, "Неверное устройство.");
                    fixtureDevices[id] = Convert.FromHexString(key);
                    return (200, new JsonObject());
                }
            case "fixture-state-digest":
                {
                    var all = new JsonArray(users.Select(u => (JsonNode)State(u)).ToArray());
                    return (200, new JsonObject { ["digest"] = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(all.ToJsonString()))) });
                }
            case "fixture-time": return (200, new JsonObject { ["time"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
            default: return Error(404, "Нет такого действия.");
        }
    }

    /// <summary>TOTP (RFC 6238, HMAC-SHA1, 6 digits, 30 s, one step either way) or an unused recovery code, which is spent.</summary>
    static bool SecondFactor(User user, string code) => user.Secret != null && (Totp(user.Secret, code) || code != null && user.Recovery.Remove(code.Trim()));

    static bool Totp(string secret, string code)
    {
        if (secret == null || code is not { Length: 6 }) return false;
        long step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        for (long s = step - 1; s <= step + 1; s++)
        {
            byte[] counter = BitConverter.GetBytes(s); if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            byte[] hash = HMACSHA1.HashData(Base32Decode(secret), counter);
            int offset = hash[^1] & 15;
            int value = (hash[offset] & 0x7f) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3];
            if ((value % 1000000).ToString("D6") == code) return true;
        }
        return false;
    }

    const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    static string Base32(byte[] data)
    {
        var text = new StringBuilder(); int buffer = 0, bits = 0;
        foreach (byte b in data) { buffer = buffer << 8 | b; bits += 8; while (bits >= 5) { text.Append(Alphabet[buffer >> (bits - 5) & 31]); bits -= 5; } }
        if (bits > 0) text.Append(Alphabet[buffer << (5 - bits) & 31]);
        return text.ToString();
    }
    static byte[] Base32Decode(string text)
    {
        var data = new List<byte>(); int buffer = 0, bits = 0;
        foreach (char c in text) { buffer = buffer << 5 | Alphabet.IndexOf(c); bits += 5; if (bits >= 8) { data.Add((byte)(buffer >> (bits - 8))); bits -= 8; } }
        return data.ToArray();
    }
}
