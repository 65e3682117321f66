/*
 * Runs the pending-ID registration end to end against a loopback laboratory server. Run refuses to
 * start unless the environment variable, laboratory route, server-issued IDs, loopback hosts,
 * missing account and disabled session reporting all match. It then opens the same temporary
 * profile three times, in order: an offline first launch with an empty ID, a restart that keeps
 * the key and registers for a new ID, and a reopen that keeps the ID and registers again without a
 * new assignment. Check throws on the first failure, so the method returns 0 only when every step
 * passes.
 */
using System;
using System.IO;
using System.Threading;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

/// <summary>Exercises the real pending-ID protocol against the isolated laboratory server.</summary>
internal static class IdentityRegistrationLabTest
{
    private static void Check(bool value, string label)
    {
        // This path must never run against a real host or profile.
        if (!value) throw new IOException(label);
        Console.WriteLine("PASS " + label);
    }

    private static bool Loopback(string value)
        => value == "localhost" || System.Net.IPAddress.TryParse(value, out var ip)
            && System.Net.IPAddress.IsLoopback(ip);

    private static void Register(DeviceIdentity identity, ConnectionConfig config,
        byte[] expectedPublicKey, bool expectFirstIssue)
    {
        using var ready = new ManualResetEvent(false);
        using var registration = new HostRegistration(identity, config.Routes,
            config.Root, 10000, null);
        int issued = 0;
        // The counter is incremented with Interlocked, so the increment is atomic whatever thread
        // raises the event.
        registration.IdentityIssued += _ => Interlocked.Increment(ref issued);
        registration.StateChanged += state =>
        {
            if (state == RegistrationState.Ready) ready.Set();
        };
        registration.Start();
        try
        {
            // Registration gets 15 seconds to reach Ready; on a timeout Check throws, and the
            // finally block still disposes the registration.
            Check(ready.WaitOne(15000),
                "Linux reached Ready through the real private registration protocol");
            // A valid ID has seven characters and no leading zero, such as "7159421". OriginalId
            // must equal it, because no ID change has taken place.
            Check(identity.Id.Length == 7 && identity.Id[0] != '0'
                && identity.OriginalId == identity.Id,
                "New ID was assigned by the server with the expected format");
            Check(issued == (expectFirstIssue ? 1 : 0),
                expectFirstIssue
                    ? "Exactly one server assignment was accepted"
                    : "Reconnection used the saved ID without requesting another one");
            // A second DirectoryClient reads the key published for the ID, which must match the
            // installation key captured before registration.
            Check(Crypto.Equal(new DirectoryClient(config.Routes, config.Root, null)
                    .ReadPublishedKey(identity.Id, null), expectedPublicKey),
                "An independent directory connection found the same ID and verified its published key");
        }
        finally
        {
            registration.Dispose();
            Check(registration.WaitStopped(3000),
                "Private registration stopped without changing the installed host");
        }
    }

    internal static int Run()
    {
        // Reject any production authority before creating the first pending identity.
        var config = ConnectionConfig.Load();
        var route = config.Routes.Registration;
        if (Environment.GetEnvironmentVariable("SOLDELIN_LAB") != "1" || !route.Laboratory
            || !config.ServerIssuedIds || !Loopback(route.Host)
            || !Loopback(route.NetworkHost) || config.Account != null
            || config.SessionReporting)
            throw new InvalidOperationException("Isolated loopback ID authority required");
        // A random GUID suffix gives each run its own directory, so runs cannot share a profile.
        var profile = Path.Combine(Path.GetTempPath(), "soldelin-id151-" + Guid.NewGuid().ToString("N"));
        string firstId = null;
        byte[] firstPublicKey = null;
        try
        {
            // Each using block disposes the profile and identity before the next one opens, which
            // stands in for a process restart.
            using (new Profile(profile, false))
            {
                using var pending = DeviceIdentity.LoadOrCreate(profile, true);
                Check(pending.Id.Length == 0,
                    "Offline first launch has no invented device ID");
                firstPublicKey = pending.PublicKey;
            }
            using (new Profile(profile, false))
            {
                using var restarted = DeviceIdentity.LoadOrCreate(profile, true);
                Check(restarted.Id.Length == 0
                    && Crypto.Equal(restarted.PublicKey, firstPublicKey),
                    "Offline restart retains the pending installation key");
                Register(restarted, config, firstPublicKey, true);
                firstId = restarted.Id;
            }
            using (new Profile(profile, false))
            {
                using var reopened = DeviceIdentity.LoadOrCreate(profile, true);
                Check(reopened.Id == firstId
                    && Crypto.Equal(reopened.PublicKey, firstPublicKey),
                    "Assigned ID and installation key survive a profile restart");
                Register(reopened, config, firstPublicKey, false);
            }
            Console.WriteLine("ID REGISTRATION LAB OK");
            return 0;
        }
        finally
        {
            Crypto.Clear(firstPublicKey);
            // The trailing separator makes the prefix test match only real children: "/tmp/"
            // matches "/tmp/soldelin-id151-x" but not "/tmpx".
            var temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            // A directory is deleted only when it lies under the temporary path and its name has
            // the prefix this method created.
            if (Directory.Exists(profile) && Path.GetFullPath(profile).StartsWith(temp, StringComparison.Ordinal)
                && Path.GetFileName(profile).StartsWith("soldelin-id151-", StringComparison.Ordinal))
                Directory.Delete(profile, true);
        }
    }
}
