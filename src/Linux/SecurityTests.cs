/*
 * `SecurityWindow` holds a security lease with the runtime for the life of an Avalonia window. It
 * registers the lease when built, renews it every three seconds, closes the window if a renewal
 * throws, and releases the lease when the window closes. `SecurityTests.Run` checks the parsing of
 * authentication UI hints in host challenges. It also checks that access settings survive saving
 * and upgrading from an old sealed format, and that the remote authenticator store handles TOTP
 * codes, replays, recovery codes, throttling, sealing and disabling under a controllable clock.
 */
using System;
using System.IO;
using System.Text;
using SoldeLin.Client;
using SoldeLin.Compatibility;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Linux;

internal sealed class SecurityWindow : IDisposable {
  /// <summary>
  /// `closed` makes Dispose run only once and makes timer ticks already queued do nothing after
  /// release.
  /// </summary>
  private readonly Runtime runtime; private readonly Avalonia.Controls.Window window; private readonly Avalonia.Threading.DispatcherTimer timer; private readonly string id = Guid.NewGuid().ToString("N"); private bool closed;
  internal static void Protect(Runtime runtime, Avalonia.Controls.Window window) {
    var protection = new SecurityWindow(runtime, window);
    window.Closed += (_, _) => protection.Dispose();
  }

  private SecurityWindow(Runtime runtime, Avalonia.Controls.Window window) {
    this.runtime = runtime; this.window = window; runtime.SecurityLease(id, true);
    timer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
    // Any exception during renewal closes the window, and its Closed handler then disposes this
    // object and releases the lease.
    timer.Tick += (_, _) => { if (closed) return; try { runtime.SecurityLease(id, true); } catch { window.Close(); } };
    timer.Start();
  }
  /// <summary>
  /// Release failures of these three kinds are ignored, so closing the window does not throw when
  /// the runtime connection is already gone. Other exceptions still propagate.
  /// </summary>
  public void Dispose() { if (closed) return; closed = true; timer.Stop(); try { runtime.SecurityLease(id, false); } catch (IOException) { } catch (System.Net.Sockets.SocketException) { } catch (ObjectDisposedException) { } }
}

internal static class SecurityTests {
  internal static void Run(string parent, Action<bool, string> check) {
    // A challenge with only fields 1 and 2 and no hint field, so `Read` must return null.
    var legacyChallenge = new Writer().Text(1, "legacy-salt").Text(2, "legacy-challenge").ToArray();
    check(PeerAuthenticationHints.Read(new Reader(legacyChallenge)) is null, "An older peer keeps the classic password dialog");
    foreach (var permanent in new[] { false, true })
      foreach (var approval in new[] { false, true }) {
        using var authorization = new HostAuthorization("735601198", "temporary153".ToCharArray(),
          permanent ? "permanent153".ToCharArray() : Array.Empty<char>(), false, ownerApproval: approval);
        // The hints are read from nested field 9 of the challenge.
        var reader = new Reader(authorization.Challenge).Child(9);
        var hints = PeerAuthenticationHints.Read(reader);
        // Bit value 2 must match the permanent-password case and bit value 4 the owner-approval
        // case, across all four combinations.
        check(hints is not null && ((hints.Value & 2) != 0) == permanent && ((hints.Value & 4) != 0) == approval,
          "Authenticated challenge distinguishes permanent password " + permanent + " and owner approval " + approval);
        // Fields 1 and 2 must still be readable from the same reader after the hints, and creating
        // the challenge must grant neither capture nor input.
        check(reader.Bytes(1).Length != 0 && reader.Bytes(2).Length != 0 && !authorization.CanCapture && !authorization.CanInput, "Authentication UI hints preserve the legacy challenge and grant no access");
      }
    // Each listed value in field 1001, including zero and all bits set, must make `Read` throw
    // `InvalidDataException`.
    foreach (var flags in new ulong[] { 0, 2, 8, 9, ulong.MaxValue }) {
      var rejected = false;
      try { PeerAuthenticationHints.Read(new Reader(new Writer().Number(1001, flags).ToArray())); }
      catch (InvalidDataException) { rejected = true; }
      check(rejected, "Malformed authentication UI flags rejected: " + flags);
    }
    // A repeated field 1001, or field 1001 written as bytes instead of a number, must both be
    // rejected.
    foreach (var wrongShape in new[] { false, true }) {
      var rejected = false;
      try {
        PeerAuthenticationHints.Read(new Reader((wrongShape
          ? new Writer().Number(1001, 1).Number(1001, 3)
          : new Writer().Bytes(1001, new byte[] { 1 })).ToArray()));
      }
      catch (InvalidDataException) { rejected = true; }
      check(rejected, "Ambiguous or wrong-type authentication hint rejected");
    }
    using (var profile = new Profile(Path.Combine(parent, "security-policy"), false)) {
      new AccessSettings { AllowRestart = false }.Save(profile.Path);
      check(!AccessSettings.Load(profile.Path).AllowRestart, "The owner can disable remote restart and the choice survives reopening");
      check(new AccessSettings().ApprovalMode == "both" && new AccessSettings().AllowLoginScreen, "New installations offer password or owner approval, with login-screen access enabled");
      // A valid pre-approval unattended installation remains unattended; only
      // an explicit old false flag becomes password-and-approval.
      foreach (var unattended in new[] { false, true }) {
        // A settings JSON in the older format, with `WithoutConfirmation` true or false, is
        // written to the sealed access file so `Load` has to convert it.
        var old = Encoding.UTF8.GetBytes("{\"Password\":\"FixturePassword182\",\"WithoutConfirmation\":" + (unattended ? "true" : "false") + ",\"AllowLoginScreen\":false}");
        SealedFile.Write(Path.Combine(profile.Path, "access.sealed"), old);
        var upgraded = AccessSettings.Load(profile.Path);
        check(upgraded.ApprovalMode == (unattended ? "password" : "password-and-approval") && !upgraded.AllowLoginScreen,
          "Old " + (unattended ? "unattended" : "password-and-approval") + " policy is preserved without re-enabling login access");
        upgraded.PasswordKinds = "permanent"; upgraded.Save(profile.Path);
        check(AccessSettings.Load(profile.Path).PasswordKinds == "permanent" && AccessSettings.Load(profile.Path).ApprovalMode == upgraded.ApprovalMode, "Canonical access settings retain both mode and credential kind");
      }
      var rejectedInvalid = false;
      // `Save` must throw on an approval mode it does not know, instead of storing it.
      try { new AccessSettings { ApprovalMode = "anything" }.Save(profile.Path); }
      catch (InvalidDataException) { rejectedInvalid = true; }
      check(rejectedInvalid, "Unknown access mode cannot enable implicit passwordless access");
    }
    using (var profile = new Profile(Path.Combine(parent, "security-authenticator"), false)) {
      // Fixed clock. `now / 30` is the TOTP time step, for example 1_800_000_000 / 30 =
      // 60_000_000.
      long now = 1_800_000_000;
      var secret = Authenticator.NewSecret();
      var store = new AuthenticatorStore(profile.Path, () => now);
      var first = Authenticator.Code(secret, now / 30, 6);
      var recovery = store.Enable(secret, first);
      check(store.Enabled && recovery.Length == 10, "Remote TOTP activation validates the first code and creates ten recovery codes");
      // The code used to enable the store is already spent, so verifying it again fails.
      check(!store.Verify(first), "TOTP used during setup cannot immediately be replayed");
      now += 30;
      check(store.Verify(Authenticator.Code(secret, now / 30, 6)), "Remote TOTP accepts the next time step");
      var reopened = new AuthenticatorStore(profile.Path, () => now);
      // A new store instance at the same time step rejects the step the first instance accepted,
      // so the record of used steps is persisted.
      check(!reopened.Verify(Authenticator.Code(secret, now / 30, 6)), "TOTP replay protection survives reopening the owner store");
      // A recovery code used through one instance is refused by the other afterwards.
      check(reopened.Verify(recovery[0]) && !store.Verify(recovery[0]), "Recovery codes work exactly once across store instances");
      for (int failure = 0; failure < 5; failure++) store.Verify("not-a-code");
      now += 30;
      // After five failed attempts, even a valid code for the next step is refused.
      check(!store.Verify(Authenticator.Code(secret, now / 30, 6)), "Five invalid attempts throttle new authenticator attempts");
      // After a further 61 seconds, a fresh code is accepted again.
      now += 61;
      check(store.Verify(Authenticator.Code(secret, now / 30, 6)), "Authenticator accepts a fresh code after the bounded throttle expires");
      var secretFile = Path.Combine(profile.Path, "remote-authenticator.dpapi");
      var sealed_ = File.ReadAllBytes(secretFile);
      // The sealed file must not contain the secret as plain text, and it must have no group or
      // other read permission.
      check(!Encoding.UTF8.GetString(sealed_).Contains(secret) && (File.GetUnixFileMode(secretFile) & (UnixFileMode.GroupRead | UnixFileMode.OtherRead)) == 0,
        "Remote authenticator secret and recovery state are sealed and owner-only");
      // Disabling with a second recovery code must also make the reopened instance report the
      // store as disabled.
      check(store.Disable(recovery[1]) && !reopened.Enabled, "A recovery code can disable remote MFA and remove its sealed state");
      // Zeroes the array of recovery codes once the checks are done.
      Array.Clear(recovery);
    }
  }
}
