/*
 * Runs an end-to-end lab check of the account client against a local fixture service, and only
 * when SOLDELIN_LAB is "1" and SOLDELIN_ACCOUNT_FIXTURE names an absolute path to a JSON config.
 * It registers three fresh device identities using the fixture's control value and signs in two
 * accounts. It then walks through number assignment, a confirmed transfer, a foreign-account
 * denial, release, TOTP setup with recovery codes, second-factor login and disable, and a refused
 * checkout. Steps that should be read-only are verified by comparing the fixture's state digest
 * before and after. Any failed check throws, which the outer catch turns into exit code 1, and the
 * temporary profile directory is deleted in every outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal static class AccountFunctionalLabTest
{
	/// <summary>
	/// Counts passed checks for the final summary line; because it is static, it is not reset if
	/// Run is called again in the same process.
	/// </summary>
	private static int checks;
	/// <summary>
	/// A failed condition throws IOException carrying the check text, so the remaining steps are
	/// skipped and Run reports failure.
	/// </summary>
	private static void Check(bool accepted, string text) { if (!accepted) throw new IOException(text); checks++; Console.WriteLine("PASS " + text); }
	internal static int Run()
	{
		// The GUID in "N" format gives 32 hex digits without hyphens, so each run gets its own
		// temporary profile directory.
		String path = Path.Combine(Path.GetTempPath(), "soldelin-account-qa-" + Guid.NewGuid().ToString("N"));
		AccountTransport? api = null;
		string? control = null, number = null;
		try {
			if (Environment.GetEnvironmentVariable("SOLDELIN_LAB") != "1") throw new InvalidOperationException("Private fixture required");
			var descriptor = Environment.GetEnvironmentVariable("SOLDELIN_ACCOUNT_FIXTURE");
			if (descriptor is null || !Path.IsPathFullyQualified(descriptor)) throw new IOException("Private generated fixture config required");
			Profile.RejectLink(descriptor);
			Dictionary<string, object?> fixture = AccountJson.Decode(File.ReadAllBytes(descriptor));
			// The checked cast makes a port value outside the int range throw instead of wrapping
			// to a different port.
			int port = checked((int)AccountJson.Number(fixture, "port", 0));
			TlsRoute route = new("localhost", port, "/account/v1/", AccountJson.Text(fixture, "pin"), true, false, null, null, false);
			api = new(route);
			string email = AccountJson.Text(fixture, "email"), other = AccountJson.Text(fixture, "other_email");
			string secret = AccountJson.Text(fixture, "password");
			control = AccountJson.Text(fixture, "control"); number = AccountJson.Text(fixture, "owned_number");
			// The Profile is disposed when this block ends, before the finally block deletes the
			// whole directory.
			using (new Profile(path, false)) {
				Directory.CreateDirectory(Path.Combine(path, "first"));
				Directory.CreateDirectory(Path.Combine(path, "second"));
				Directory.CreateDirectory(Path.Combine(path, "foreign"));
				using DeviceIdentity first = DeviceIdentity.LoadOrCreate(Path.Combine(path, "first"), false);
				using DeviceIdentity second = DeviceIdentity.LoadOrCreate(Path.Combine(path, "second"), false);
				using DeviceIdentity foreign = DeviceIdentity.LoadOrCreate(Path.Combine(path, "foreign"), false);
				// Each identity is announced to the fixture with its id, its lowercase hex public
				// key (the same form Key returns) and its lowercase hex UUID, so later device
				// proofs can be matched.
				foreach (DeviceIdentity identity in new[] { first, second, foreign })
					api.Post("fixture-register", new Dictionary<string, object?> {
						["id"] = identity.Id, ["pk"] = Key(identity),
						["uuid"] = Convert.ToHexString(identity.Uuid).ToLowerInvariant()
					}, control);
				LinuxAccount account = new(path, route);
				account.Login(email, secret);
				// Login must leave the account name equal to the fixture email, and the state must
				// hold exactly one contact row.
				Check(account.Username is var _name && _name == email && AccountJson.Rows(account.State, "contacts").Length == 1, "actual HTTPS account login and cloud address book");
				account.Attach(first); account.Attach(second);
				Check(AccountJson.Rows(account.State, "devices").Any(row => PublicKey(row) == Key(first) && Id(row) == first.Id), "actual signed device proof attaches and normalizes Linux device state");
				// The foreign account uses the "foreign" subdirectory as its own profile and signs
				// in with the other email.
				LinuxAccount foreignAccount = new(Path.Combine(path, "foreign"), route);
				foreignAccount.Login(other, secret); foreignAccount.Attach(foreign);
				// This digest snapshot is compared after the prepare call to prove that
				// preparation changed nothing on the server.
				string digest = StateDigest(api, control);
				account.Execute("number", new Dictionary<string, object?> { ["number"] = number, ["device"] = Key(first), ["prepare"] = true });
				Check(StateDigest(api, control) == digest, "preparing an owned ID assignment does not mutate account ownership");
				account.Execute("number", new Dictionary<string, object?> { ["number"] = number, ["device"] = Key(first) });
				Check(AccountJson.Rows(account.State, "devices").Any(row => PublicKey(row) == Key(first) && DeviceId(row) == number), "actual owned personal ID attaches to selected proven device");
				string? confirmation = null;
				// Moving the already assigned number is expected to fail with 409 and the
				// confirmation_required flag; other exceptions propagate and fail the run, and if
				// no exception occurs, confirmation stays null and the next check fails.
				try { account.Execute("number", new Dictionary<string, object?> { ["number"] = number, ["device"] = Key(second), ["prepare"] = true }); }
				catch (AccountException ex) when (ex.Status == 409 && AccountJson.Flag(ex.Reply, "confirmation_required")) { confirmation = AccountJson.Text(ex.Reply, "confirmation"); }
				Check(!string.IsNullOrEmpty(confirmation), "moving an assigned personal ID requires explicit scoped confirmation");
				// The digest is taken again because the assignment above changed the state after
				// the earlier snapshot.
				digest = StateDigest(api, control);
				account.Execute("number", new Dictionary<string, object?> { ["number"] = number, ["device"] = Key(second), ["prepare"] = true, ["confirmation"] = confirmation });
				Check(StateDigest(api, control) == digest, "confirmed transfer preparation remains read-only");
				account.Execute("number", new Dictionary<string, object?> { ["number"] = number, ["device"] = Key(second), ["confirmation"] = confirmation });
				Check(AccountJson.Rows(account.State, "numbers").Any(row => AccountJson.Text(row, "id") == number && AccountJson.Text(row, "device") == Key(second)), "confirmed personal ID transfer readback matches the destination device");
				bool deniedForeign = false;
				// Only a 403 counts as denial; any other failure propagates, and success leaves
				// the flag false so the check fails.
				try { foreignAccount.Execute("number", new Dictionary<string, object?> { ["number"] = number, ["device"] = Key(foreign) }); }
				catch (AccountException ex) when (ex.Status == 403) { deniedForeign = true; }
				Check(deniedForeign, "another account cannot assign the purchased ID");
				account.Execute("release-number", new Dictionary<string, object?> { ["device"] = Key(second) });
				// After release, the number row must still exist with an empty device, and the
				// second device must no longer report that number as its id.
				Check(AccountJson.Rows(account.State, "numbers").Any(row => AccountJson.Text(row, "id") == number && AccountJson.Text(row, "device") == "") && !AccountJson.Rows(account.State, "devices").Any(row => PublicKey(row) == Key(second) && Id(row) == number), "detaching retains the purchased number and returns device to its automatic ID");
				Check(AccountJson.Flag(account.Execute("two-factor-status", new Dictionary<string, object?>()), "available"), "actual account two-factor service available on generated fixture");
				Dictionary<string, object?> setup = account.Execute("two-factor-setup", new Dictionary<string, object?> { ["password"] = secret });
				// The TOTP code uses the fixture's clock rather than the local one; dividing by 30
				// gives the time step, so a time of 90 yields step 3, and the code has 6 digits.
				long fixtureTime = AccountJson.Number(api.Post("fixture-time", new Dictionary<string, object?>(), control), "time");
				// The dictionary indexer throws if recovery_codes is absent; each item is
				// converted to a string.
				string[] recovery = ((System.Collections.IEnumerable)account.Execute("two-factor-confirm", new Dictionary<string, object?> {
					["setup"] = AccountJson.Text(setup, "setup"),
					["code"] = Authenticator.Code(AccountJson.Text(setup, "secret"), fixtureTime / 30, 6)
				})["recovery_codes"]!).Cast<object?>().Select(item => Convert.ToString(item)!).ToArray();
				Check(recovery.Length == 10, "Linux account API enables TOTP and receives ten recovery codes");
				LinuxAccount challenged = new(Path.Combine(path, "second"), route);
				string? challenge = null;
				// A 428 reply is the expected second-factor demand, and its challenge value is
				// kept for the follow-up login.
				try { challenged.Login(email, secret); } catch (AccountException ex) when (ex.Status == 428) { challenge = AccountJson.Text(ex.Reply!, "challenge"); }
				Check(!challenged.SignedIn && challenge is not null, "account password alone cannot bypass the enabled second factor");
				// The follow-up login passes no password, only the challenge and the first
				// recovery code.
				challenged.Login(email, null, challenge, recovery[0]);
				Check(challenged.SignedIn && challenged.Username == email, "account recovery code completes the real HTTPS second-factor login");
				// Disabling uses the second recovery code rather than the one already spent on the
				// login above.
				challenged.Execute("two-factor-disable", new Dictionary<string, object?> { ["password"] = secret, ["code"] = recovery[1] });
				// The recovery codes are cleared from memory once they are no longer needed.
				Array.Clear(recovery);
				// A raw login post without the control value must no longer report
				// two_factor_required.
				Check(!AccountJson.Flag(api.Post("login", new Dictionary<string, object?> { ["username"] = email, ["password"] = secret }, null), "two_factor_required"), "account MFA can be disabled with password and unused recovery code");
				bool checkoutUnavailable = false;
				// Checkout must fail with 401 or 503; other exceptions propagate, and a success
				// leaves the flag false.
				try { account.Execute("checkout", new Dictionary<string, object?>()); }
				catch (AccountException ex) when (ex.Status == 401 || ex.Status == 503) { checkoutUnavailable = true; }
				Check(checkoutUnavailable, "fixture never opens a real payment or creates an unapproved order");
			}
			Console.WriteLine("ACCOUNT LAB OK " + checks + "; actual own service.Handler, generated database only, no SMTP/provider/payment network");
			return 0;
		} catch (Exception ex) {
			Console.Error.WriteLine("ACCOUNT LAB FAILED " + ex);
			return 1;
		} finally { if (Directory.Exists(path)) Directory.Delete(path, true); }
	}
	/// <summary>
	/// Produces the lowercase hex form used both in registration and in comparisons against the
	/// "key" field of device rows.
	/// </summary>
	internal static string Key(DeviceIdentity value) => Convert.ToHexString(value.PublicKey).ToLowerInvariant();
	private static string StateDigest(AccountTransport api, string? control) => AccountJson.Text(api.Post("fixture-state-digest", new Dictionary<string, object?>(), control), "digest");
	private static string PublicKey(Dictionary<string, object?> value) => AccountJson.Text(value, "key");
	private static string Id(Dictionary<string, object?> value) => AccountJson.Text(value, "id");
	private static string DeviceId(Dictionary<string, object?> value) => AccountJson.Text(value, "id");
}
