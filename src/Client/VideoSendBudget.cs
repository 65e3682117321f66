/*
 * Paces video sending as a token bucket: credit in bytes grows by rate × 0.125 per millisecond and
 * is capped at 250 ms worth. Example: 1000 kbit/s gives 125 bytes per ms and a cap of 31250.
 * TryFrame allows a frame while credit is not negative, Account charges each packet its size plus
 * 64, and a rate of 0 turns pacing off.
 */
using System;

namespace SoldeLin.Client;

public sealed class VideoSendBudget
{
    private long previous = -1;
    private int rate;
    private double credit;

    public bool TryFrame(long milliseconds, int kilobits)
    {
        if (milliseconds < 0 || kilobits < 0 || kilobits > 5000 || (kilobits > 0 && kilobits < 128))
            throw new ArgumentOutOfRangeException("Video budget");
        if (previous < 0)
            previous = milliseconds;
        if (milliseconds < previous)
            throw new ArgumentException("Video clock moved backwards");
        if (rate > 0)
            credit = Math.Min(rate * 125 * 0.25, credit + (milliseconds - previous) * rate * 0.125);
        previous = milliseconds;
        // A rate change clips credit to the new cap, and a rate of 0 zeroes it. Negative credit is
        // kept and is paid back as time passes.
        if (kilobits != rate) { rate = kilobits; credit = rate == 0 ? 0 : Math.Min(credit, rate * 125 * 0.25); }
        return rate == 0 || credit >= 0;
    }

    public void Account(int bytes)
    {
        if (bytes < 0 || bytes > 16777216)
            throw new ArgumentOutOfRangeException("Video packet");
        if (rate > 0)
            credit -= bytes + 64;
    }
}
