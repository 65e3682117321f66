/*
 * Answers a directory challenge whose field 64 must hold a 32-byte nonce and exactly the expected
 * context. It signs a structure binding the nonce, context, ID, UUID and public key with the
 * identity seed, and sends the signature as message 66.
 */
using System.IO;

namespace SoldeLin.Compatibility;

public static class EndpointProof {
  public static void Respond(TlsChannel channel, Wire.Reader challenge,
      DeviceIdentity identity, string context) {
    challenge.Unique(64, 2);
    Wire.Reader outer = challenge.Child(64);
    outer.Unique(1, 2); outer.Unique(2, 2);
    byte[] nonce = outer.Bytes(1);
    if (nonce.Length != 32 || outer.Text(2) != context)
      throw new InvalidDataException("Authority proof context");
    byte[] domain = new Wire.Writer()
      .Text(1, "soldelin-endpoint-proof-v1").Bytes(2, nonce).Text(3, context)
      .Text(4, identity.Id).Bytes(5, identity.Uuid).Bytes(6, identity.PublicKey)
      .ToArray();
    // Crypto.Clear runs on the seed even when Send throws.
    byte[] seed = identity.Seed;
    try {
      channel.Send(new Wire.Writer().Message(66, new Wire.Writer()
        .Text(1, identity.Id).Bytes(2, identity.Uuid)
        .Bytes(3, identity.PublicKey).Bytes(4, Crypto.Sign(domain, seed)))
        .ToArray());
    } finally { Crypto.Clear(seed); }
  }
}
