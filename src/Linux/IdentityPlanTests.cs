/*
 * Self-tests that report each result through the check callback. The first group signs ID-change
 * plans with a fresh random seed and expects VerifyPlan to accept one valid plan and to throw
 * CryptographicException for a wrong source ID, a wrong fingerprint, an expired ticket, an
 * overlong lifetime and a changed signature. The second group drives SignedServerClock with a tick
 * counter the test controls. The seed is cleared in finally, even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using SoldeLin.Client;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;
internal static class IdentityPlanTests
{
    internal static void Run(Action<bool, string> check)
    {
        var seed = Crypto.Random(32);
        var root = Crypto.PublicSigningKey(seed);
        // A fixed "now" is passed to every verification, so each expiry is an exact offset from it
        // and does not depend on the wall clock.
        long now = 2000000000;
        var key = new string('a', 64);
        // This is 16 four-character groups joined by spaces, so 16×4 + 15 = 79 characters.
        var print = string.Join(" ", Enumerable.Repeat("aaaa", 16));
        Dictionary<string, object> Sign(string old, string target, string fingerprint, long expires)
        {
            var bytes = AccountJson.Encode(new
            {
                purpose = "soldelin-id-change-v1", old,
                @new = target, fingerprint, expires
            });
            return new Dictionary<string, object>
            {
                ["current"] = target,
                ["ticket"] = Convert.ToBase64String(Crypto.Sign(bytes, seed))
            };
        }
        // A case passes only when VerifyPlan throws CryptographicException. If it returns
        // normally, false is reported; any other exception escapes Run.
        void Invalid(Dictionary<string, object> plan, string label)
        {
            var rejected = false;
            try
            {
                LegacyProductionAccountAdapter.VerifyPlan(plan,
                    "6101349", "6101349", key, root, now);
            }
            catch (CryptographicException) { rejected = true; }
            check(rejected, label);
        }
        try
        {
            var plan = Sign("6101349", "7159421", print, now + 120);
            var parsed = LegacyProductionAccountAdapter.VerifyPlan(plan,
                "6101349", "6101349", key, root, now);
            check(AccountJson.Text(parsed, "id", "") == "7159421"
                && AccountJson.Text(parsed, "original_id", "") == "6101349",
                "Signed personal-ID plan preserves the original server-issued ID");
            Invalid(Sign("6101348", "7159421", print, now + 120),
                "ID plan for another source ID rejected");
            // The replacement fingerprint also has 79 characters, so only its content differs from
            // the signed value.
            Invalid(Sign("6101349", "7159421", new string('b', 79), now + 120),
                "ID plan for another device key rejected");
            Invalid(Sign("6101349", "7159421", print, now - 1),
                "Expired personal-ID authorization rejected");
            // A 120-second lifetime is accepted above, while a 601-second lifetime must be
            // rejected.
            Invalid(Sign("6101349", "7159421", print, now + 601),
                "Overlong personal-ID authorization rejected");
            var tampered = Sign("6101349", "7159421", print, now + 120);
            var ticket = Convert.FromBase64String(
                AccountJson.Text(tampered, "ticket", ""));
            // Flipping the low bit of the last signature byte keeps the Base64 length valid but
            // changes the signature.
            ticket[^1] ^= 0x01;
            tampered["ticket"] = Convert.ToBase64String(ticket);
            Invalid(tampered, "Changed personal-ID signature rejected");

            long ticks = 1000;
            var fetched = 0;
            // Server time must verify a signature and anchor the monotonic clock.
            var clock = new SignedServerClock(() => ticks);
            Dictionary<string, object> fetch(string nonce)
            {
                fetched++;
                return new Dictionary<string, object>
                {
                    ["signed"] = Convert.ToBase64String(Crypto.Sign(
                        AccountJson.Encode(new
                        {
                            purpose = "soldelin-server-time-v1",
                            nonce, at = now
                        }), seed))
                };
            }
            var first = clock.Now(fetch, root);
            ticks += 2500;
            var later = clock.Now(fetch, root);
            // The second call must reuse the first sample: fetched stays 1, and 2500 ticks must
            // advance the result by exactly 2 seconds.
            check(first == now && later == now + 2 && fetched == 1,
                "Account time follows a signed server sample and a monotonic clock");
            var replay = new SignedServerClock(() => ticks);
            var replayed = false;
            try
            {
                // The fetch callback ignores the nonce the clock asks for and signs a fixed one
                // instead, so a clock that checks its challenge must throw.
                replay.Now(
                    nonce => fetch(new string('0', 64)), root);
            }
            catch (CryptographicException) { replayed = true; }
            check(replayed,
                "Signed server time from another challenge rejected");
        }
        finally
        {
            Crypto.Clear(seed);
        }
    }
}
