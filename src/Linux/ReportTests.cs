/*
 * Tests session reporting with a test device identity and a constant clock. It begins one direct
 * outgoing session and builds the report envelope. It then checks the envelope after a JSON round
 * trip: client metadata, route, correlation, signature and that no sensitive field names appear.
 * It ends the session to see that the closed row stays queued. Last, it adds an incoming session
 * whose peer is not a device ID and checks that this row gets no correlation. Each outcome goes to
 * the caller's `check` callback as a flag and a message.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal static class ReportTests {
  internal static void Run(Action<bool, string> check) {
    using var identity = DeviceIdentity.CreateForTest("735601160");
    // The last argument is a fixed timestamp, so every report built here carries the same time.
    using var reports = new SessionReports(identity, () => false, () => 1700000000);
    var started = reports.Begin("735601161", "outgoing", 42, true);
    var envelope = reports.Build(out var queued);
    // Encoding and then decoding makes the checks run on what JSON serialization keeps, not on the
    // in-memory dictionary.
    var rows = AccountJson.Rows(AccountJson.Decode(AccountJson.Encode(envelope)), "sessions");
    var client = (Dictionary<string, object>)envelope["client"];
    // The expected build is the Revision part of this assembly's version.
    check(AccountJson.Text(client, "platform", "") == "linux" && AccountJson.Text(client, "family", "") == "independent" && AccountJson.Number(client, "build", 0) == typeof(ReportTests).Assembly.GetName().Version!.Revision, "Linux session metadata uses its actual platform and assembly build");
    check(rows.Length == 1 && !AccountJson.Flag(rows[0], "closed") && AccountJson.Text(rows[0], "route", "") == "direct" && AccountJson.Text(rows[0], "relay", "") == "", "Direct session report does not invent a relay");
    // The expected value is computed from the host ID, the peer ID and the session number 42
    // passed to `Begin`, so the row must match that exact formula and be 64 characters long.
    var correlation = SessionReports.Correlation(identity.Id, "735601161", 42);
    check(AccountJson.Text(rows[0], "correlation", "") == correlation && correlation.Length == 64, "Viewer and host use the same session correlation contract");
    var signed = AccountJson.Decode(reports.Envelope(envelope));
    var payload = Convert.FromBase64String(AccountJson.Text(signed, "payload", ""));
    var signature = Convert.FromBase64String(AccountJson.Text(signed, "signature", ""));
    // The signature goes in front of the payload. `VerifySignedBlob` must give back bytes equal to
    // the payload, using the identity's public key.
    check(signature.Length == 64 && Crypto.Equal(Crypto.VerifySignedBlob(Crypto.Join(new[] { signature, payload }), identity.PublicKey), payload), "Operational metadata is signed by the existing device key");
    var text = Encoding.UTF8.GetString(payload);
    // A plain substring scan of the signed JSON text, so even a key name containing one of these
    // words fails the check.
    check(!text.Contains("password") && !text.Contains("account") && !text.Contains("clipboard") && !text.Contains("file_contents") && !text.Contains("frame"), "Session reports contain no passwords, account tokens, input or media");
    reports.End(started);
    envelope = reports.Build(out queued);
    rows = AccountJson.Rows(AccountJson.Decode(AccountJson.Encode(envelope)), "sessions");
    // The closed session must still be in the queued list after a new build.
    check(queued.Count == 1 && AccountJson.Flag(rows[0], "closed"), "Session end remains queued until acknowledged");
    // The peer is free text, not a numeric ID, and the call adds a "lab" argument.
    reports.Begin("NAT address is not an ID", "incoming", 43, false, "lab");
    envelope = reports.Build(out _);
    rows = AccountJson.Rows(AccountJson.Decode(AccountJson.Encode(envelope)), "sessions");
    var redacted = false;
    // If several rows have peer "unknown", only the last one decides the result. If none does,
    // `redacted` stays false and the check fails.
    foreach (var row in rows)
      if (AccountJson.Text(row, "peer", "") == "unknown")
        redacted = AccountJson.Text(row, "correlation", "") == "";
    check(redacted, "Unknown legacy peer is not falsely identified from its IP");
  }
}
