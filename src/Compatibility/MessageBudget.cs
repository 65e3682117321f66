/*
 * Fixed-window rate limiters: a window resets once a full second of Stopwatch ticks has passed
 * since it began. Chat allows 20 calls per window, so the 21st within a second throws. Receive
 * allows 1024 messages and 256 KiB per window.
 */
using System.Diagnostics;
using System.IO;

namespace SoldeLin.Compatibility;

internal sealed class MessageBudget { // 20 chat frames/second per session
  long since = Stopwatch.GetTimestamp();
  int count;

  public void Chat() {
    long now = Stopwatch.GetTimestamp();
    if (now - since >= Stopwatch.Frequency) {
      since = now;
      count = 0;
    }
    if (++count > 20) throw new InvalidDataException("Chat message rate limit");
  }
}

internal sealed class AuthenticationBudget { // Bounds authentication messages and bytes per second
  long since = Stopwatch.GetTimestamp();
  int messages, bytes;

  public void Receive(int size) {
    long now = Stopwatch.GetTimestamp();
    if (now - since >= Stopwatch.Frequency) {
      since = now;
      bytes = messages = 0;
    }
    if (++messages > 1024 || (bytes += size) > (1 << 18))
      throw new InvalidDataException("Authentication message rate limit");
  }
}
