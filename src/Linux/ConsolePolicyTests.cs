/*
 * Checks the login-screen access policy and the credential rules of HostAuthorization through the
 * check callback. It verifies that a saved disabled policy reloads as disabled. It then signs in
 * once with a temporary password and once with a permanent one, and checks that only the permanent
 * one sets PermanentAuthenticated, both before and after owner approval. A local-approval session
 * must never set PermanentAuthenticated.
 */
using SoldeLin.Compatibility;
using static SoldeLin.Compatibility.Wire;

namespace SoldeLin.Linux;

internal static class ConsolePolicyTests
{
    internal static void Run(string directory,Action<bool,string> check)
    {
        check(new AccessSettings().AllowLoginScreen,"Fresh install permits login screen subject to permanent authentication");
        new AccessSettings{Password="FixturePassword387",AllowLoginScreen=false}.Save(directory);
        check(!AccessSettings.Load(directory).AllowLoginScreen,"Disabled login-screen policy survives an upgrade/reload");
        // Each pass uses a distinct ID. The proof is built from the permanent password on the
        // second pass and from the pending one on the first.
        foreach(bool permanent in new[]{false,true})
        {
            string id=permanent?"735601155":"735601154";
            string pending="TemporaryFixture783";
            string persistent="PermanentFixture493";
            using var host=new HostAuthorization(id,pending.ToCharArray(),persistent.ToCharArray(),false,null,null,false);
            check(!host.PermanentAuthenticated,"Pending handshake grants no protected-screen access");
            // The proof is computed from child 9 of the host's challenge, taking its fields 1 and
            // 2 with the chosen password. It is sent back in message 7 together with the ID and a
            // text field 4.
            var tlv=new Reader(host.Challenge).Child(9);
            byte[] proof=Crypto.PasswordProof((permanent?persistent:pending).ToCharArray(),tlv.Bytes(1),tlv.Bytes(2));
            byte[] login=new Writer().Message(7,new Writer().Text(1,id).Bytes(2,proof).Text(4,"owned-console-lab")).ToArray();
            // Both kinds of password must stop at ConsentRequired, and PermanentAuthenticated must
            // reflect only which password produced the proof.
            check(host.ReceiveLogin(login,out long pid,out _,false)==HostLoginResult.ConsentRequired&&host.PermanentAuthenticated==permanent,"Verified credential kind remains distinct before owner policy");
            check(host.Approve(pid,true)&&host.PermanentAuthenticated==permanent,"Owner approval cannot promote a temporary password to permanent access");
            // Disposed explicitly so the next check sees the closed session. The using declaration
            // disposes it again when the pass ends.
            host.Dispose();
            check(!host.PermanentAuthenticated,"Closed session loses protected-screen authorization");
        }

        // This host has an empty temporary password and no permanent password, and it takes the
        // local-approval path instead of a password proof.
        using(var notice=new HostAuthorization("735601156",System.Array.Empty<char>(),null,true,null,null,false)){
            byte[] hello=new Writer().Message(7,new Writer().Text(1,"735601156").Text(4,"owned-owner-approval")).ToArray();
            long pid=notice.RequestConsentAfterLocalApproval(hello,out _,false);
            check(notice.Approve(pid,true)&&!notice.PermanentAuthenticated,"Local confirmation never grants unattended login-screen access");
        }
    }
}
