/*
 * Adapts a legacy account service to the client's account model. The service is reached through
 * one post delegate that takes an action name, a payload and a token and returns a decoded
 * dictionary. Login paths check the identity and token, fetch state, and record principal and
 * username. Every state reply is then reshaped by NormalizeStateCore, which checks ownership,
 * uniqueness and bounds against that recorded identity. So a login, AcceptProviderLogin or
 * BindStoredIdentity must run before state-returning calls, or normalization throws. Public
 * instance members serialize on one lock, Number keeps short-lived move confirmations in memory,
 * and the static VerifyPlan checks a signed ID-change plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using SoldeLin.Compatibility;
using SoldeLin.Linux;
using CompatCrypto = SoldeLin.Compatibility.Crypto;

namespace SoldeLin.Client;

public sealed class LegacyProductionAccountAdapter
{
    /// <summary>
    /// Guards principal, username and confirmations. Sync and Execute call State while already
    /// holding it, which works because C# lock is reentrant on the same thread.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Arguments are action name, payload and token; unauthenticated actions (login,
    /// login-second-factor, Public) pass null as the token.
    /// </summary>
    private readonly Func<string, object?, string?, Dictionary<string, object?>> post;
    /// <summary>
    /// Keyed by a random 32-hex GUID string handed to the caller; Number caps the count at 32 and
    /// drops expired entries.
    /// </summary>
    private readonly Dictionary<string, Confirmation> confirmations = new();
    /// <summary>
    /// Login name from the login reply; number rows must carry exactly this value as their owner.
    /// </summary>
    private string? principal;
    /// <summary>
    /// Owner name from the state reply; each normalized state must report a name matching it under
    /// Same.
    /// </summary>
    private string? username;

    public string? Principal { get { lock (gate) return principal; } }
    public string? Username { get { lock (gate) return username; } }

    /// <summary>
    /// The lambda only captures api, so a null api still reaches the ThrowIfNull in the body after
    /// the chained constructor has run.
    /// </summary>
    public LegacyProductionAccountAdapter(AccountTransport api)
        : this((action, data, token) => api.Post(action, data, token))
    {
        ArgumentNullException.ThrowIfNull(api);
    }

    public LegacyProductionAccountAdapter(Func<string, object?, string?, Dictionary<string, object?>> post)
    {
        ArgumentNullException.ThrowIfNull(post);
        this.post = post;
    }

    /// <summary>
    /// Requires 1–64 characters that are neither whitespace nor @, one @, then 1–189 such
    /// characters; "a@b" matches, "a@b@c" does not.
    /// </summary>
    private static bool Email(string? value) => value is not null && Regex.IsMatch(value, @"^[^\s@]{1,64}@[^\s@]{1,189}$");
    /// <summary>
    /// Compares ordinally when both sides look like emails and case-insensitively otherwise, so
    /// "Ann" equals "ann" but "Ann@x" differs from "ann@x".
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(left, right, Email(left) && Email(right) ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Rejects blank, over 254 characters, surrounding whitespace or control characters, and
    /// anything that is neither an email nor 1–80 of letters, digits, underscore or hyphen; the
    /// value is returned unchanged.
    /// </summary>
    private static string Owner(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 254 || value != value.Trim() || value.Any(char.IsControl) ||
            (!Email(value) && !Regex.IsMatch(value, @"^[A-Za-z0-9_-]{1,80}$")))
            throw new InvalidDataException("Legacy account identity");
        return value;
    }
    /// <summary>
    /// A missing flag reads as false; a bool is taken as is; an int or long must be 0 or 1. Any
    /// other value, such as 2 or the string "true", throws.
    /// </summary>
    private static bool Bit(Dictionary<string, object?> row, string name)
    {
        if (!row.TryGetValue(name, out var value)) return false;
        if (value is bool flag) return flag;
        if (value is int or long)
        {
            var number = Convert.ToInt64(value);
            if (number is 0 or 1) return number == 1;
        }
        throw new InvalidDataException("Legacy account flag");
    }
    /// <summary>
    /// Accepts 1 through 2^53−1, the largest integer a JSON double holds exactly; zero or negative
    /// revisions throw.
    /// </summary>
    private static long Revision(Dictionary<string, object?> row)
    {
        var value = AccountJson.Number(row, "revision");
        return value is >= 1 and <= 9007199254740991 ? value : throw new InvalidDataException("Legacy account revision");
    }
    private static void Id(string? value)
    {
        if (!IdentityMessage.ValidId(value)) throw new InvalidDataException("Legacy account ID");
    }
    /// <summary>
    /// Needs exactly 64 lowercase hex characters; null is tested as the empty string and so fails.
    /// </summary>
    private static void Key(string? value)
    {
        if (!Regex.IsMatch(value ?? "", @"^[a-f0-9]{64}$")) throw new InvalidDataException("Legacy device key");
    }
    /// <summary>
    /// Turns any payload, including an anonymous object, into a dictionary through an encode/decode
    /// round trip; null yields an empty dictionary.
    /// </summary>
    private static Dictionary<string, object?> Object(object? data) =>
        data is null ? new() : AccountJson.Decode(AccountJson.Encode(data));
    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Trims and validates the name before posting. When the server asks for a second factor, the
    /// challenge must be 43 base64url characters, and a 428 carrying the login reply is thrown so
    /// the caller can pass that challenge to CompleteLogin.
    /// </summary>
    public LegacyAccountLogin Login(string? requested, string? password) { lock (gate)
    {
        requested = Owner((requested ?? "").Trim());
        var login = post("login", new { username = requested, password }, null);
        if (AccountJson.Flag(login, "two_factor_required"))
        {
            if (!Regex.IsMatch(AccountJson.Text(login, "challenge", ""), @"^[A-Za-z0-9_-]{43}$"))
                throw new InvalidDataException("Authenticator challenge");
            throw new AccountException(428, "Введите код из приложения-аутентификатора.", login);
        }
        return AcceptLogin(requested, login);
    } }

    /// <summary>
    /// Checks the challenge shape and a code of at most 32 characters locally before posting, then
    /// runs the same acceptance as a one-step login.
    /// </summary>
    public LegacyAccountLogin CompleteLogin(string? requested, string? challenge, string? code) { lock (gate)
    {
        requested = Owner((requested ?? "").Trim());
        if (!Regex.IsMatch(challenge ?? "", @"^[A-Za-z0-9_-]{43}$") || (code ?? "").Length > 32)
            throw new InvalidDataException("Authenticator challenge bounds");
        return AcceptLogin(requested, post("login-second-factor", new { challenge, code }, null));
    } }

    /// <summary>
    /// For a login reply obtained elsewhere; the requested name is taken from the reply itself, so
    /// the owner check compares the reply with itself unless that name is an email.
    /// </summary>
    public LegacyAccountLogin AcceptProviderLogin(Dictionary<string, object?> login) { lock (gate)
    {
        return AcceptLogin(Owner(AccountJson.Text(login, "username", "")), login);
    } }

    /// <summary>
    /// The token must be 43 base64url characters and is used at once to fetch state. For an email
    /// login the state owner must match; otherwise the reply's login name must match. Example:
    /// requested "ann", reply username "Ann" passes under case-insensitive Same.
    /// </summary>
    private LegacyAccountLogin AcceptLogin(string requested, Dictionary<string, object?> login)
    {
        var login_name = Owner(AccountJson.Text(login, "username", ""));
        var token = AccountJson.Text(login, "token", "");
        if (!Regex.IsMatch(token, @"^[A-Za-z0-9_-]{43}$")) throw new InvalidDataException("Legacy account token");
        var state = post("state", new { }, token);
        var owner = Owner(AccountJson.Text(state, "username", ""));
        if (Email(requested) ? !Same(requested, owner) : !Same(requested, login_name))
            throw new InvalidDataException("Legacy account owner mismatch");
        // The new identity must be in place before NormalizeStateCore, which compares against it;
        // on any failure the previous pair is restored so a rejected login leaves the old identity
        // active.
        var previous = principal; var previousName = username;
        principal = login_name; username = owner;
        try
        {
            var accepted = NormalizeStateCore(state);
            // Pending move confirmations belong to the old principal, so they are dropped only
            // once the new identity is accepted.
            confirmations.Clear();
            return new LegacyAccountLogin { Principal = login_name, Username = owner, Token = token, State = accepted };
        }
        catch { principal = previous; username = previousName; throw; }
    }

    /// <summary>
    /// Restores an identity without contacting the server; both values pass the Owner checks, and
    /// confirmations are cleared as on login.
    /// </summary>
    public void BindStoredIdentity(string owner, string display) { lock (gate)
    {
        principal = Owner(owner); username = Owner(display); confirmations.Clear();
    } }

    public Dictionary<string, object?> State(string token) { lock (gate) return NormalizeStateCore(post("state", new { }, token)); }
    /// <summary>
    /// For state already fetched elsewhere; it is checked against the identity currently held.
    /// </summary>
    public Dictionary<string, object?> NormalizeState(Dictionary<string, object?> raw) { lock (gate) return NormalizeStateCore(raw); }

    private Dictionary<string, object?> NormalizeStateCore(Dictionary<string, object?> raw)
    {
        // Fails when no identity is held, or when the reply's username does not match the held one
        // under Same.
        if (principal is null || username is null || !Same(Owner(AccountJson.Text(raw, "username", "")), username))
            throw new InvalidDataException("Legacy account state owner mismatch");
        if (!raw.ContainsKey("contacts") || !raw.ContainsKey("devices") || !raw.ContainsKey("numbers"))
            throw new InvalidDataException("Legacy account state fields");

        // Device keys must be unique, current and original IDs valid, name at most 80 and platform
        // at most 20 characters; a device is personal when its current ID differs from its
        // original one.
        var devices = new List<Dictionary<string, object?>>();
        var deviceNumbers = new Dictionary<string, string>();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in AccountJson.Rows(raw, "devices"))
        {
            var key = AccountJson.Text(row, "key", "");
            var current = AccountJson.Text(row, "current", "");
            var original = AccountJson.Text(row, "original", "");
            var name = AccountJson.Text(row, "name", "");
            var platform = AccountJson.Text(row, "platform", "");
            Key(key); Id(current); Id(original);
            if (!keys.Add(key) || name.Length > 80 || platform.Length > 20) throw new InvalidDataException("Legacy account device fields");
            // Maps each device key to its original ID so the numbers loop can recognise a device's
            // built-in ID.
            deviceNumbers.Add(key, original);
            devices.Add(new()
            {
                ["key"] = key, ["id"] = current, ["original_id"] = original, ["name"] = name,
                ["platform"] = platform, ["pending"] = Bit(row, "pending"), ["hidden"] = Bit(row, "hidden"), ["personal"] = current != original,
            });
        }

        var numbers = new List<Dictionary<string, object?>>();
        var numberIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in AccountJson.Rows(raw, "numbers"))
        {
            var id = AccountJson.Text(row, "id", "");
            var owner = AccountJson.Text(row, "owner", "");
            var device = AccountJson.Text(row, "device", "");
            Id(id);
            // The owner is compared ordinally with principal rather than with Same; a non-empty
            // device must be a listed key, which also makes the deviceNumbers lookup below safe.
            if (owner != principal || !numberIds.Add(id) || (device.Length > 0 && !keys.Contains(device))) throw new InvalidDataException("Legacy number ownership");
            var revision = Revision(row);
            // A number sitting on the device whose original ID it is gets dropped, after its
            // revision is checked. Example: device K with original "X" and a number row "X" on K
            // leaves no entry for "X".
            if (device.Length > 0 && deviceNumbers[device] == id) continue;
            numbers.Add(new()
            {
                ["id"] = id, ["owner"] = username, ["device"] = device,
                ["revision"] = revision, ["legacy_migration"] = false,
            });
        }

        var contacts = new List<Dictionary<string, object?>>();
        var contactIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in AccountJson.Rows(raw, "contacts"))
        {
            var id = AccountJson.Text(row, "id", "");
            var name = AccountJson.Text(row, "name", "");
            var platform = AccountJson.Text(row, "platform", "");
            Id(id);
            if (!contactIds.Add(id) || string.IsNullOrWhiteSpace(name) || name.Length > 80 || platform.Length > 20) throw new InvalidDataException("Legacy contact fields");
            var used = AccountJson.Number(row, "last_used");
            // last_used is in milliseconds and may be at most five minutes ahead of now; zero
            // becomes an empty seen, anything else an ISO 8601 round-trip UTC string.
            if (used is < 0 || used > (Now + 300) * 1000) throw new InvalidDataException("Legacy contact time");
            contacts.Add(new()
            {
                ["realm"] = "legacy", ["id"] = id, ["name"] = name, ["remote_name"] = name,
                ["favorite"] = Bit(row, "favorite"), ["in_book"] = true, ["edited"] = true,
                ["deleted"] = false, ["revision"] = Revision(row),
                ["seen"] = used == 0 ? "" : DateTimeOffset.FromUnixTimeMilliseconds(used).UtcDateTime.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                ["platform"] = platform,
            });
        }

        // Checked only after every contact has been parsed, so malformed rows still fail with
        // InvalidDataException first.
        if (contacts.Count > 500)
            throw new AccountException(409, "В адресной книге больше 500 устройств. Эта версия пока не может загрузить её полностью.", null);
        // test_mode defaults to true when absent and price_rub to 199; previous_devices is always
        // empty and can_assign_test_id always false.
        var normalized = new Dictionary<string, object?>
        {
            ["username"] = username, ["devices"] = devices.ToArray(), ["numbers"] = numbers.ToArray(),
            ["contacts"] = contacts.ToArray(), ["previous_devices"] = Array.Empty<object?>(),
            ["test_mode"] = raw.ContainsKey("test_mode") ? Bit(raw, "test_mode") : true,
            ["can_assign_test_id"] = false, ["price_rub"] = AccountJson.Number(raw, "price_rub", 199),
            ["protocol"] = "legacy-v1", ["can_hide_devices"] = AccountJson.Flag(raw, "can_hide_devices"),
            ["local_only_contact_fields"] = new[] { "in_book", "remote_name", "edited" },
        };
        // Optional payment fields are copied only when present, so callers can tell an absent
        // field from a false one; pending_order is passed through as received.
        foreach (var name in new[] { "payments_ready", "payments_test_mode", "promocodes_enabled" })
            if (raw.ContainsKey(name)) normalized[name] = Bit(raw, name);
        foreach (var name in new[] { "payments_provider", "currency", "offer_version", "order_consent_version" })
            if (raw.ContainsKey(name)) normalized[name] = AccountJson.Text(raw, name);
        if (raw.ContainsKey("price_kopecks")) normalized["price_kopecks"] = AccountJson.Number(raw, "price_kopecks", 0);
        if (raw.TryGetValue("pending_order", out var pendingOrder)) normalized["pending_order"] = pendingOrder;
        return normalized;
    }

    /// <summary>
    /// Reverses the seen format: empty gives 0, and a parsed time is converted to UTC milliseconds
    /// under the same five-minute future bound. Example: "1970-01-01T00:00:01Z" gives 1000.
    /// </summary>
    private static long Used(string value)
    {
        if (string.IsNullOrEmpty(value))
            return 0;

        if (!DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var time))
            throw new InvalidDataException("Legacy contact operation time");

        var milliseconds = new DateTimeOffset(time.ToUniversalTime()).ToUnixTimeMilliseconds();
        return milliseconds >= 0 && milliseconds <= (Now + 300) * 1000
            ? milliseconds
            : throw new InvalidDataException("Legacy contact operation time");
    }

    /// <summary>
    /// Only name and favorite are compared; a null row never matches, which turns a missing
    /// readback into a conflict.
    /// </summary>
    private static bool SupportedEquals(Dictionary<string, object?> row, ContactOperation operation) =>
        row is not null && AccountJson.Text(row, "name", "") == operation.name && AccountJson.Flag(row, "favorite") == operation.favorite;

    public Dictionary<string, object?> Sync(ContactOperation[] operations, string token) { lock (gate)
    {
        // The first pass checks every operation before anything is posted: at most 100, legacy
        // realm, 32-hex operation IDs, unique contact and operation IDs, a non-negative base
        // revision, a name for non-deletes, and a parsable seen time.
        if (operations is null || operations.Length > 100) throw new InvalidDataException("Legacy sync bounds");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var ops = new HashSet<string>(StringComparer.Ordinal);
        foreach (var op in operations)
        {
            if (op is null || op.realm != "legacy" || !Regex.IsMatch(op.operation ?? "", @"^[a-f0-9]{32}$") || !ids.Add(op.id) || !ops.Add(op.operation) || op.base_revision < 0) throw new InvalidDataException("Legacy sync scope");
            Id(op.id);
            if (!op.deleted)
            {
                if (string.IsNullOrWhiteSpace(op.name) || op.name.Length > 80)
                    throw new AccountException(400, "Введите название устройства до 80 символов.", null);
            }
            Used(op.seen);
        }
        // Each post below returns full state that replaces this copy, so later operations see the
        // effect of earlier ones. A throw midway discards the acknowledged list, although earlier
        // posts were already sent.
        var state = State(token);
        var applied = new List<string>();
        foreach (var op in operations)
        {
            var current = AccountJson.Rows(state, "contacts").SingleOrDefault(value => AccountJson.Text(value, "id", "") == op.id);
            if (op.deleted)
            {
                // A delete of a present contact needs its exact current revision; an absent
                // contact counts as already deleted, but one still listed afterwards is a
                // conflict.
                if (current is not null)
                {
                    if (op.base_revision < 1 || AccountJson.Number(current, "revision") != op.base_revision) throw ContactConflict();
                    state = NormalizeStateCore(post("contact", new { id = op.id, deleted = true, base_revision = op.base_revision }, token));
                }
                if (AccountJson.Rows(state, "contacts").Any(value => AccountJson.Text(value, "id", "") == op.id)) throw ContactConflict();
            }
            else
            {
                // A new contact must carry base revision 0. An existing one with different content
                // needs a matching revision, while identical content passes at any revision.
                // Example: current revision 5 named "A", op base 3 named "A" passes; named "B" it
                // conflicts.
                if (current is null && op.base_revision > 0) throw ContactConflict();
                if (current is not null && !SupportedEquals(current, op) && AccountJson.Number(current, "revision") != op.base_revision) throw ContactConflict();
                var revision = current is null ? 0L : AccountJson.Number(current, "revision");
                // The server's current revision is sent, not the caller's base; known and edited
                // are derived from whether the contact exists and whether its content changes.
                var item = new { id = op.id, name = op.name, favorite = op.favorite, revision,
                    known = current is not null || op.base_revision > 0,
                    edited = current is null || !SupportedEquals(current, op),
                    last_used = Used(op.seen),
                    platform = current is null ? "" : AccountJson.Text(current, "platform", "") };
                state = NormalizeStateCore(post("sync", new { contacts = new[] { item } }, token));
                current = AccountJson.Rows(state, "contacts").SingleOrDefault(value => AccountJson.Text(value, "id", "") == op.id);
                // The readback must show the requested name and favorite and a seen time no
                // earlier than requested.
                if (!SupportedEquals(current, op) || Used(AccountJson.Text(current, "seen", "")) < Used(op.seen))
                    throw ContactConflict();
            }
            applied.Add(op.operation);
        }
        // Operation IDs appear in the order they were applied.
        state["acknowledged"] = applied.ToArray();
        return state;
    } }

    private static AccountException ContactConflict() =>
        new(409, "Контакт изменён на другом устройстве. Обновите список перед повторным изменением.", null);

    public Dictionary<string, object?> Public(string action, object? data)
    { lock (gate) {
        // Only these four actions are allowed without a token; registration consent is normalized
        // by LegalDocuments, and the email-link actions need a 43-character token.
        if (action is not ("register" or "forgot" or "verify-email" or "reset-password"))
            throw new AccountException(400, "Это действие недоступно для данного способа входа.", null);
        var fields = Object(data);
        if (action == "register")
            fields["consent_version"] = LegalDocuments.RegistrationConsentVersion(AccountJson.Text(fields, "consent_version", ""));
        if (action is "verify-email" or "reset-password" && !Regex.IsMatch(AccountJson.Text(fields, "token", ""), @"^[A-Za-z0-9_-]{43}$"))
            throw new AccountException(400, "Откройте ссылку из письма, чтобы завершить действие.", null);
        var reply = post(action, fields, null);
        if (action is "register" or "forgot") reply["verification_mode"] = "email-link";
        return reply;
    } }

    public Dictionary<string, object?> Attach(Runtime runtime, string token)
    {
        // Runtime health is checked before taking the lock; the device proof is built by the
        // runtime from the nonce of a fresh challenge.
        if (runtime is null || !runtime.RegistrationHealthy)
            throw new AccountException(409, "Дождитесь готовности подключения и повторите вход.", null);
        lock (gate)
        {
            var challenge = post("challenge", new { }, token);
            return NormalizeStateCore(post("device", runtime.LegacyAccountDeviceProof(AccountJson.Text(challenge, "nonce", "")), token));
        }
    }

    public Dictionary<string, object?> Execute(string action, object? data, string token)
    {
        lock (gate)
        {
            var fields = Object(data);
            // The two-factor and device-move begin/mail actions return raw replies; device-hide,
            // device-move-finish and device are normalized against the held identity.
            if (action is "two-factor-status" or "two-factor-setup" or "two-factor-confirm" or "two-factor-disable")
                return post(action, fields, token);
            if (action is "device-move-begin")
                return post(action, fields, token);
            if (action is "device-move-mail")
                return post(action, fields, token);
            if (action is "device-hide")
            {
                Key(AccountJson.Text(fields, "device", ""));
                return NormalizeStateCore(post(action, fields, token));
            }
            if (action is "device-move-finish")
                return NormalizeStateCore(post(action, fields, token));
            if (action == "state") return State(token);
            if (action == "challenge") return post("challenge", new { }, token);
            if (action == "device") return NormalizeStateCore(post("device", fields, token));
            // The device must appear in current normalized state before the detach request is
            // posted.
            if (action == "release-number")
            {
                var device = AccountJson.Text(fields, "device", "");
                Key(device);
                var current = State(token);
                if (!AccountJson.Rows(current, "devices").Any(row => AccountJson.Text(row, "key", "") == device))
                    throw new AccountException(403, "Выберите устройство своего аккаунта.", null);
                return NormalizeStateCore(post("detach-number", new { device }, token));
            }
            if (action == "number") return Number(fields, token);
            // owned reads from normalized numbers, which omit each device's own original ID, so
            // such an ID reports false; test_mode is always true here.
            if (action == "number-check")
            {
                var number = AccountJson.Text(fields, "number", "");
                Id(number);
                var current = State(token);
                return new()
                {
                    ["owned"] = AccountJson.Rows(current, "numbers").Any(row => AccountJson.Text(row, "id", "") == number),
                    ["test_mode"] = true,
                };
            }
            if (action == "promo-quote")
                return post("promo-quote", fields, token);
            // Needs payments or promo codes enabled and both consent flags set; PersonalIdPayment
            // builds the request and is run over the order ID and any checkout URL in the reply.
            if (action == "checkout")
            {
                var state = State(token);
                if (!PersonalIdPayment.Enabled(state) && !PersonalIdPayment.PromoEnabled(state))
                    throw new AccountException(503, "Оплата персонального ID сейчас недоступна.", null);
                if (!AccountJson.Flag(fields, "accept_terms") || !AccountJson.Flag(fields, "order_consent"))
                    throw new AccountException(400, "Подтвердите условия услуги и обработку данных заказа.", null);
                var request = PersonalIdPayment.Request(state, AccountJson.Text(fields, "number", ""),
                    AccountJson.Text(fields, "device", ""), AccountJson.Text(fields, "request_key", ""),
                    AccountJson.Text(fields, "offer_version", ""), AccountJson.Text(fields, "order_consent_version", ""),
                    AccountJson.Text(fields, "promo_code", ""));
                var reply = post("checkout", request, token);
                PersonalIdPayment.OrderId(reply);
                var url = AccountJson.Text(reply, "checkout_url", "");
                if (url.Length > 0) PersonalIdPayment.ConfirmationUri(url);
                return reply;
            }
            if (action == "order")
            {
                // Order numbers below 1 are rejected before posting.
                var order = AccountJson.Number(fields, "order");
                if (order < 1) throw new InvalidDataException("Legacy order");
                return post("order", new { order }, token);
            }
            if (action == "logout") return post("logout", new { }, token);
            throw new AccountException(400, "Это действие пока недоступно в личном кабинете.", null);
        }
    }

    /// <summary>
    /// Number and device must both belong to the account as seen in fresh normalized state, so a
    /// device's own original ID cannot be assigned here.
    /// </summary>
    private Dictionary<string, object?> Number(Dictionary<string, object?> data, string token)
    {
        var number = AccountJson.Text(data, "number", "");
        var device = AccountJson.Text(data, "device", "");
        var confirmation = AccountJson.Text(data, "confirmation", "");
        Id(number); Key(device);
        var current = State(token);
        var row = AccountJson.Rows(current, "numbers").SingleOrDefault(value => AccountJson.Text(value, "id", "") == number);
        if (row is null) throw new AccountException(403, "Этот ID не принадлежит вашему аккаунту.", null);
        if (!AccountJson.Rows(current, "devices").Any(value => AccountJson.Text(value, "key", "") == device))
            throw new AccountException(403, "Выберите устройство своего аккаунта.", null);
        var revision = AccountJson.Number(row, "revision");
        var occupied = AccountJson.Text(row, "device", "");
        var moving = occupied.Length > 0 && occupied != device;
        // Expired confirmations are purged on each call, before any lookup.
        foreach (var key in confirmations.Keys.ToArray())
            if (confirmations[key].Expires < Now) confirmations.Remove(key);
        // Moving a number off another device needs a confirmation bound to the same principal,
        // number, device and revision and not yet expired. Otherwise a new 120-second token is
        // issued, the store cleared first if it holds 32, and a 409 returned. Example: N on D1,
        // request D2 without a token gives 409 with T; a retry with T passes.
        if (moving && !(confirmations.TryGetValue(confirmation, out var saved) && saved.Principal == principal && saved.Number == number && saved.Device == device && saved.Revision == revision && saved.Expires >= Now))
        {
            var token_value = Guid.NewGuid().ToString("N");
            if (confirmations.Count >= 32) confirmations.Clear();
            confirmations[token_value] = new Confirmation { Principal = principal!, Number = number, Device = device, Token = token_value, Revision = revision, Expires = Now + 120 };
            throw new AccountException(409, "ID уже закреплён за другим устройством. Перенести его на выбранное устройство?", new() { ["confirmation_required"] = true, ["confirmation"] = token_value });
        }
        // prepare returns current state after the checks without posting anything.
        if (AccountJson.Flag(data, "prepare")) return current;
        // The server reply must show the device's current ID equal to the number and the number
        // row on that device before the used confirmation is removed.
        var normalized = NormalizeStateCore(post("number", new { number, device, revision, force = true }, token));
        if (!AccountJson.Rows(normalized, "devices").Any(row => AccountJson.Text(row, "key", "") == device
            && AccountJson.Text(row, "id", "") == number)
            || !AccountJson.Rows(normalized, "numbers").Any(row => AccountJson.Text(row, "id", "") == number
            && AccountJson.Text(row, "device", "") == device))
            throw new InvalidDataException("Legacy number assignment readback");
        confirmations.Remove(confirmation); return normalized;
    }

    /// <summary>
    /// When the reply keeps the current ID no signature is required. Otherwise the ticket must be
    /// 88–5500 characters with a 32-byte key, and the verified plan must name the purpose, the old
    /// and new IDs, and the device fingerprint. Its expiry must fall within the next 600 seconds.
    /// </summary>
    public static Dictionary<string, object?> VerifyPlan(Dictionary<string, object?> reply,
        string currentId, string originalId, string deviceKey, byte[]? planKey, long nowUtcSeconds)
    {
        Id(currentId);
        Id(originalId);
        Key(deviceKey);
        var id = AccountJson.Text(reply, "current", "");
        Id(id);
        if (id != currentId)
        {
            var ticket = AccountJson.Text(reply, "ticket", "");
            if (ticket.Length < 88 || ticket.Length > 5500 || planKey is null || planKey.Length != 32)
                throw new CryptographicException("Legacy device plan signature required");
            byte[]? verified = null;
            try
            {
                verified = CompatCrypto.VerifySigned(Convert.FromBase64String(ticket), planKey);
                var plan = AccountJson.Decode(verified);
                var expires = AccountJson.Number(plan, "expires");
                // The 64-hex key is split into 16 groups of four separated by spaces, e.g. "abcd
                // ef01 …".
                var fingerprint = string.Join(" ", Enumerable.Range(0, 16)
                    .Select(index => deviceKey.Substring(index * 4, 4)));
                if (AccountJson.Text(plan, "purpose", "") != "soldelin-id-change-v1"
                    || AccountJson.Text(plan, "old", "") != currentId
                    || AccountJson.Text(plan, "new", "") != id
                    || AccountJson.Text(plan, "fingerprint", "") != fingerprint
                    || expires < nowUtcSeconds || expires > nowUtcSeconds + 600)
                    throw new CryptographicException("Legacy device plan scope");
            }
            finally { CompatCrypto.Clear(verified); }
        }
        return new() { ["key"] = deviceKey, ["id"] = id, ["original_id"] = originalId };
    }

    /// <summary>
    /// Looked up by its dictionary key, which Number sets equal to Token.
    /// </summary>
    private sealed class Confirmation
    {
        public string Principal = "", Number = "", Device = "", Token = "";
        public long Revision, Expires;
    }
}
