/*
 * Asks the service, in one request, which of up to 128 valid IDs are present, on behalf of ownId.
 * It returns one flag per requested ID in the same order.
 */
using System;
using System.IO;

namespace SoldeLin.Compatibility;

public static class PresenceClient {
  public static bool[] Query(TlsRoute route, byte[] root, string ownId,
      string[] ids, Action<TlsChannel> opening = null) {
    if (route == null || !IdentityMessage.ValidId(ownId) || ids == null ||
        ids.Length < 1 || ids.Length > 128)
      throw new ArgumentException("Presence batch");
    Wire.Writer request = new Wire.Writer().Text(1, ownId);
    foreach (string item in ids) {
      if (!IdentityMessage.ValidId(item)) throw new ArgumentException("Presence ID");
      request.Text(2, item);
    }
    using (TlsChannel channel = TlsChannel.Open(route, 3000, opening)) {
      channel.Send(new Wire.Writer().Message(23, request).ToArray());
      Wire.Reader answer = channel.Application(root, 4096);
      answer.Unique(24, 2);
      Wire.Reader result = answer.Child(24);
      result.Unique(1, 2);
      byte[] bits = result.Bytes(1);
      // The bitmap needs at least one byte per eight IDs, rounded up, and at most 32 bytes.
      if (bits.Length < (ids.Length + 7) / 8 || bits.Length > 32)
        throw new InvalidDataException("Presence response size");
      bool[] states = new bool[ids.Length];
      // Bits are read most significant first: index 9 is byte 1, mask 1 << 6.
      for (int i = 0; i < ids.Length; i++)
        states[i] = (bits[i / 8] & (1 << (7 - i % 8))) != 0;
      return states;
    }
  }
}
