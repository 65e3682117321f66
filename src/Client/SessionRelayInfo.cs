/*
 * Turns a session's relay setting, gateway and actual connected address into a host name for
 * display. A recognized connected address wins. Otherwise the host is taken from the relay setting
 * when it looks like host:port or a dotted name, and from the gateway if not. Uri parsing reduces
 * it to a bare host, which then passes through the fixed address table and a set of aliases,
 * falling back to the host itself.
 */
using System;

namespace SoldeLin.Client;

public static class SessionRelayInfo
{
    public const string SelsHost = "tsk-sels.soldelin.example";

    /// <summary>
    /// Returns null for any value not in the fixed table, including null, so callers can fall
    /// through to the next rule.
    /// </summary>
    private static string KnownAddress(string address)
    {
        switch (address)
        {
            case "203.0.113.11": return SelsHost;
            case "203.0.113.12": return "tsk-main.soldelin.example";
            case "203.0.113.13": return "msk1-relay.soldelin.example";
            case "203.0.113.14": return "msk2-svr-relay.soldelin.example";
            default: return null;
        }
    }

    public static string Description(string relay, string gateway,
        string connectedAddress = null)
    {
        var known = KnownAddress(connectedAddress);
        if (known != null) return known;
        var name = relay ?? "";
        var host = gateway ?? "";
        Uri uri;
        var configuredTarget = false;
        // A relay setting containing a colon is read as host:port; adding the tcp scheme lets Uri
        // extract just the host, so name:443 gives name.
        if (name.IndexOf(':') >= 0 && Uri.TryCreate("tcp://" + name, UriKind.Absolute, out uri))
        {
            host = uri.Host;
            configuredTarget = true;
        }
        else if (name.IndexOf('.') >= 0)
        {
            host = name;
            configuredTarget = true;
        }
        // The gateway may already be a URL or just a host, so a scheme is added only when it is
        // missing. If parsing fails, host keeps its text unchanged.
        if (Uri.TryCreate(host.IndexOf("://", StringComparison.Ordinal) >= 0
            ? host : "tcp://" + host, UriKind.Absolute, out uri)) host = uri.Host;
        var knownHost = KnownAddress(host);
        if (knownHost != null) return knownHost;
        // This relay name paired with the bare base host maps to the same host as the SelsHost
        // address.
        if (name.Equals("tomsk-2", StringComparison.OrdinalIgnoreCase) &&
            host.Equals("soldelin.example", StringComparison.OrdinalIgnoreCase)) return SelsHost;
        switch (host.ToLowerInvariant())
        {
            case "tsk-main.soldelin.example": case "adm.customer.example":
            case "203.0.113.12": return "tsk-main.soldelin.example";
            // The bare base host maps to the main host only when the relay setting named a target
            // or the relay name is tomsk; otherwise it is shown as it is.
            case "soldelin.example":
                if (!configuredTarget && !name.Equals("tomsk", StringComparison.OrdinalIgnoreCase))
                    return host;
                return "tsk-main.soldelin.example";
            case "203.0.113.14": return "msk2-svr-relay.soldelin.example";
            default: return host;
        }
    }
}
