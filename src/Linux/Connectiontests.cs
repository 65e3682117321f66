/*
 * Runs Linux connection and identity checks and reports each outcome through the check callback.
 * It parses a JSON configuration with direct services enabled and verifies the registration route
 * derived from it, including its backup routes. It then loads device identities in two separate
 * profile directories, covering server-issued IDs and the carry-over of an ID created with
 * server-issued IDs off. The finally block restores the global service state whatever a check or
 * parse does.
 */
using System.Text;
using SoldeLin.Compatibility;

namespace SoldeLin.Linux;

internal static class ConnectionTests
{
    internal static void Run(string root, Action<bool,string> check)
    {
        // Captured before anything runs so that the finally block can put the previous setting
        // back even if parsing or a check throws.
        bool previous=DirectServices.Enabled;
        try
        {
            // The checks below expect registration port 21122 and path "/id", although the JSON
            // names port 443 and "/connect/v1/id". They therefore test the route that Parse
            // derives, not the literal cluster values.
            string json="{\"direct_services\":true,\"server_issued_ids\":true,\"public_crl_mirror\":true,"+
                "\"clusters\":[{\"host\":\"soldelin.example\",\"port\":443,\"laboratory\":false,\"independent\":false,"+
                "\"registration\":\"/connect/v1/id\",\"directory\":\"/connect/v1/id\","+
                "\"root\":\""+Convert.ToBase64String(new byte[32])+"\",\"relays\":{\"main\":{\"host\":\"soldelin.example\",\"port\":443,\"path\":\"/connect/v1/relay\"}}}]}";
            var config=ConnectionConfig.Parse(Encoding.UTF8.GetBytes(json));
            var registration=config.Routes.Registration;
            check(config.ServerIssuedIds&&config.PublicCrlMirror&&registration.Port==21122&&registration.Path=="/id",
                "Linux uses direct services and server-issued identity configuration");
            check(registration.Fallback!=null&&registration.Fallback.Port==21122&&
                registration.Fallback.NetworkHost=="203.0.113.10"&&registration.Fallback.Fallback.Port==443,
                "Direct registration retains backup host and restricted-network HTTPS route");
            check(registration.PublicRevocationFallback&&registration.Fallback.PublicRevocationFallback,
                "Direct registration retains CA-signed revocation fallback");

            // Each scenario uses its own directory under root, inside a Profile scope, so identity
            // files from one scenario cannot affect the other.
            string fresh=System.IO.Path.Combine(root,"server-issued");
            using(new Profile(fresh,false)){
                // The same directory is loaded three times with server-issued IDs on. The first
                // two loads must both yield an empty Id. ApplyPlan then stores "6101349", and the
                // third load must read it back as both Id and OriginalId.
                using(var identity=DeviceIdentity.LoadOrCreate(fresh,true))check(identity.Id.Length==0,
                    "Fresh installation waits for an authoritative ID instead of inventing one offline");
                using(var pending=DeviceIdentity.LoadOrCreate(fresh,true))
                {
                    check(pending.Id.Length==0,"Offline restart preserves the pending registration key");
                    pending.ApplyPlan("6101349","6101349");
                }
                using(var assigned=DeviceIdentity.LoadOrCreate(fresh,true))
                    check(assigned.Id=="6101349"&&assigned.OriginalId=="6101349",
                        "An assigned ID survives subsequent restarts");
            }

            string upgraded=System.IO.Path.Combine(root,"older-linux-id");
            using(new Profile(upgraded,false))
            {
                string id;byte[] publicKey;
                // The identity is first created with the flag false and its Id and public key are
                // kept. A reload with the flag true must return the same Id and an equal key.
                using(var older=DeviceIdentity.LoadOrCreate(upgraded,false))
                {
                    id=older.Id;publicKey=older.PublicKey;
                }
                using(var server=DeviceIdentity.LoadOrCreate(upgraded,true))
                    check(server.Id==id&&Crypto.Equal(server.PublicKey,publicKey),
                        "Upgrade to server-issued IDs preserves the old Linux ID and key");
            }
        }
        finally
        {
            // Puts back the DirectServices state saved at the start and calls
            // ProtectedData.Configure with root once the scenarios end.
            DirectServices.Configure(previous);
            ProtectedData.Configure(root);
        }
    }
}
