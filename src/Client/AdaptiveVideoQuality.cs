/*
 * Adjusts a video stream's quality percent, frame rate and bitrate from each sample of round-trip
 * time, decode or producer time, receive backlog and send time. Configure sets a bitrate budget
 * from the resolution and clears all counters. Latency keeps a ring of fresh round-trip times
 * whose minimum is the baseline. Sample compares each reading with that baseline and with decode
 * capacity: two bad network samples in a row cut the settings, and eight healthy streaming samples
 * raise them. A separate processing ceiling caps Fps when decoding or backlog falls behind, and
 * Sample returns true only when a public value changed.
 */
using System;

namespace SoldeLin.Client;

public sealed class AdaptiveVideoQuality
{
    public int Percent { get; private set; }
    public int Fps { get; private set; }
    public int BitrateKbps { get; private set; }
    public bool NetworkLimited { get; private set; }
    public bool ProcessingLimited { get; private set; }
    public double BaselineMilliseconds { get { return baseline; } }

    private readonly double[] latency = new double[30];
    private int bad, good, idle, processing, processingClear, at, count;
    private bool direct, motionSinceLatency;
    private int normalBudget, processingCeiling;
    private double baseline;

    public AdaptiveVideoQuality() { Reset(); }
    public void Reset() { Configure(false, 1366, 768); }

    /// <summary>
    /// Worked example: 1920x1080 gives an area of 2073600 and a scale of about 1.406. The relay
    /// budget is then min(1500, 1406), which rounds to the nearest 50 as 1400, and the direct
    /// budget is 2109, which rounds to 2100. The Reset size of 1366x768 gives a scale of exactly 1
    /// and a relay budget of 1000.
    /// </summary>
    public void Configure(bool isDirect, int width, int height)
    {
        direct = isDirect;
        var area = Math.Max(160000, Math.Min(2073600, (long)width * height));
        var scale = Math.Sqrt(area / 1049088.0);
        normalBudget = (int)Math.Round(Math.Max(400, Math.Min(direct ? 2400 : 1500,
            (direct ? 1500 : 1000) * scale)) / 50.0) * 50;
        // The starting bitrate is half the budget, but at least 256. For example, a budget of 1000
        // starts at 500.
        Percent = 35; Fps = 20; BitrateKbps = Math.Max(256, normalBudget / 2);
        bad = good = idle = processing = processingClear = at = count = 0;
        motionSinceLatency = false;
        processingCeiling = 60;
        baseline = 0; NetworkLimited = ProcessingLimited = false;
    }

    /// <summary>
    /// Non-positive, NaN and infinite values are ignored. Slots fill from index 0, so before the
    /// ring wraps, the first count slots hold exactly the values stored so far, and afterwards the
    /// baseline is the minimum of the last 30.
    /// </summary>
    private void Latency(double rtt)
    {
        if (rtt <= 0 || double.IsNaN(rtt) || double.IsInfinity(rtt)) return;
        latency[at] = rtt;
        at = (at + 1) % latency.Length;
        count = Math.Min(latency.Length, count + 1);
        baseline = latency[0];
        for (var i = 1; i < count; i++) baseline = Math.Min(baseline, latency[i]);
    }

    public bool Sample(double rtt, double decode, double backlog, bool motion,
        double receivedFps = 30, bool freshFrame = true, double producerMilliseconds = 0,
        bool freshLatency = true, double networkSendMilliseconds = 0,
        bool producerRateLimited = false)
    {
        var beforePercent = Percent;
        var beforeFps = Fps;
        var beforeRate = BitrateKbps;
        var beforeNetwork = NetworkLimited;
        var beforeProcessing = ProcessingLimited;
        // value marks a usable round-trip time, and actualLatency additionally requires it to be
        // fresh. Only actualLatency samples enter the ring or move the idle, bad and good counters
        // through the latency path.
        var value = rtt > 0 && !double.IsNaN(rtt) && !double.IsInfinity(rtt);
        var actualLatency = freshLatency && value;
        // idle counts fresh latency samples seen while there is neither a fresh motion frame nor a
        // rate-limited producer. Once it reaches 8, upgrades stop.
        if (motion && freshFrame)
        {
            motionSinceLatency = true;
            idle = 0;
        }
        else if (producerRateLimited)
            idle = 0;
        else if (actualLatency)
            idle++;
        // streaming is read before the flag is cleared, so motion seen since the previous fresh
        // latency still counts for this sample.
        var streaming = motionSinceLatency || producerRateLimited;
        if (actualLatency)
            motionSinceLatency = false;
        // The probe is checked against the baseline before this rtt enters the ring. The baseline
        // comparison needs at least two stored values; until then only values over 900 count.
        // Example: with a baseline of 100 the limit is 100 + max(70, 50) = 170, and with a
        // baseline of 400 it is 600.
        var probe = value && (rtt > 900 || (count >= 2 && rtt > baseline + Math.Max(70, baseline * 0.5)));
        var sendBehind = freshFrame && motion && networkSendMilliseconds > 180;
        // Because && binds tighter than ||, this is severe either on a large latency jump or on a
        // send time over 500 ms while sendBehind holds. Severe selects the stronger cuts below.
        var severeBacklog = value && (rtt > 1500 || (baseline > 0 && rtt > baseline + 500))
            || (sendBehind && networkSendMilliseconds > 500);
        if (actualLatency) Latency(rtt);
        var decodeMilliseconds = Math.Max(decode, producerMilliseconds);
        if (double.IsNaN(decodeMilliseconds) || double.IsInfinity(decodeMilliseconds) || decodeMilliseconds < 0)
            decodeMilliseconds = 0;
        // Estimates decodable frames per second as 800 / decode time, clamped to 5..60; no
        // measured time gives 60. Example: 40 ms gives 20, 10 ms gives 80 and is clamped to 60,
        // and 200 ms gives 4 and is raised to 5.
        var maxDecode = decodeMilliseconds > 0 ? Math.Max(5, Math.Min(60, (int)(800 / Math.Max(1, decodeMilliseconds)))) : 60;
        var processingBad = freshFrame && (backlog > 80 || maxDecode < Fps);
        if (processingBad)
        {
            processingClear = 0;
            // The ceiling drops after two consecutive bad fresh frames, or at once when the
            // backlog exceeds 220. With a backlog over 80 it also stays at least 3 below the
            // current Fps, floored at 5. Math.Min means this branch never raises it.
            if (++processing >= 2 || backlog > 220)
                processingCeiling = Math.Min(processingCeiling,
                    backlog > 80 ? Math.Min(maxDecode, Math.Max(5, Fps - 3)) : maxDecode);
        }
        else
        {
            processing = 0;
            // Three clear fresh frames (backlog under 40) raise the ceiling by 5, but never above
            // the current decode estimate. Non-fresh samples leave the clear count untouched.
            if (freshFrame && backlog < 40 && ++processingClear >= 3)
            {
                processingClear = 0;
                processingCeiling = Math.Min(maxDecode, processingCeiling + 5);
            }
        }
        Fps = Math.Min(Fps, processingCeiling);
        ProcessingLimited = processingCeiling < (direct ? 30 : 25);
        if (probe || sendBehind)
        {
            idle = good = 0;
            // Only fresh latency or a lagging send advance bad, and the second such sample applies
            // the cut. Example from bitrate 1000, Fps 20, Percent 35: an ordinary cut gives 750,
            // 17 and 28, and a severe one gives 550, 15 and 22.
            if ((actualLatency || sendBehind) && ++bad >= 2)
            {
                bad = 0;
                BitrateKbps = Math.Max(128, (int)(BitrateKbps * (severeBacklog ? 0.55 : 0.75)));
                Fps = Math.Min(Fps, Math.Max(5, Fps - (severeBacklog ? 5 : 3)));
                Percent = Math.Max(17, (int)(Percent * (severeBacklog ? 0.65 : 0.8)));
                NetworkLimited = true;
            }
        }
        else
        {
            if (actualLatency) bad = 0;
            // Healthy needs a fresh rtt within max(400, baseline + 80), a backlog under 80 and a
            // send time under 100 ms.
            var healthy = actualLatency && rtt <= Math.Max(400, baseline + 80)
                && backlog < 80 && networkSendMilliseconds < 100;
            // Eight idle latency samples hold good at zero, so quality rises only while frames are
            // actually streaming.
            if (idle >= 8) good = 0;
            else if (healthy && streaming && ++good >= 8)
            {
                good = 0;
                // Each step adds max(50, budget / 16), up to the budget; a budget of 1000 steps by
                // 62. Fps is left alone while processing is bad, and otherwise may rise by 2,
                // capped by 30 and by the ceiling.
                BitrateKbps = Math.Min(normalBudget, BitrateKbps + Math.Max(50, normalBudget / 16));
                Percent = Math.Min(direct ? 70 : 60, Percent + 3);
                if (!processingBad) Fps = Math.Min(30, Math.Min(Fps + 2, processingCeiling));
                NetworkLimited = false;
            }
            else if (actualLatency && !healthy) good = 0;
        }
        // Compares the snapshot taken at entry, so the result is true only if some public value
        // differs after this sample.
        return beforePercent != Percent || beforeFps != Fps || beforeRate != BitrateKbps
            || beforeNetwork != NetworkLimited || beforeProcessing != ProcessingLimited;
    }
}
