/*
 * Ranks relay names by measured echo latency over TLS channels, and caches the results per trust
 * root and route set. Ranked builds a cache key from the root and every route. One caller per key
 * probes the relays while other callers for that key wait on the shared monitor. The samples are
 * then ordered, with stickiness toward the previous winner and an optional preferred relay moved
 * to the front. Probe opens one or two channels per relay and times the round trips, closing the
 * channels from a timer or from the caller's stop handle. Failed removes a relay's sample and
 * expires the entry, so the next Ranked call probes again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SoldeLin.Compatibility
{
    public static class RelaySelection
    {
        #region Fields and routing

        /// <summary>
        /// Guards cache and every Entry's fields. Ranked also waits on it and pulses it as a
        /// monitor, so both the lock and the wake-ups go through this object.
        /// </summary>
        private static readonly object gate = new object();
        /// <summary>
        /// Keyed by Key and capped at 16 entries. When the cache is full, Ranked evicts the entry
        /// that is not running and has the earliest Expires.
        /// </summary>
        private static readonly Dictionary<string, Entry> cache =
            new Dictionary<string, Entry>();
        /// <summary>
        /// Allows at most four probes at once across the whole process, shared by concurrent Ranked
        /// calls for different keys.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim capacity =
            new System.Threading.SemaphoreSlim(4, 4);
        /// <summary>
        /// One relay's result. Key is its RouteKey, which is used to merge names that point at the
        /// same endpoint and to recognise the same endpoint across calls.
        /// </summary>
        private sealed class Sample
        {
            public string
                Name,
                Key;
            public long
                Milliseconds;
        }
        /// <summary>
        /// Expires starting at MinValue makes a new entry stale on first use. Running marks a probe
        /// round in progress. Previous holds the Key of the sample that was ranked first last time.
        /// </summary>
        private sealed class Entry
        {
            public DateTime
                Expires = DateTime.MinValue;
            public bool
                Running;
            public string
                Previous;
            public List<Sample>
                Samples = new List<Sample>();
        }
        #endregion
        /// <summary>
        /// Joins every route field that matters for identity, lowercasing both host names. It
        /// recurses into Fallback, so routes that differ only in their fallback get distinct keys.
        /// </summary>
        private static string RouteKey(TlsRoute route)
        {
            return route.NetworkHost.ToLowerInvariant() + "|" +
                route.Host.ToLowerInvariant() + ":" +
                route.Port + route.Path +
                "|" + route.Pin + "|" + route.Laboratory + "|" +
                route.RequireIdentityProof +
                (route.Fallback == null ? "" : "|fallback=" + RouteKey(route.Fallback));
        }
        /// <summary>
        /// SHA-256 over the root and all route keys, taken in RelayNames order. A change to the
        /// root, the directory route or any relay route therefore gives a new cache entry.
        /// </summary>
        private static string Key(RouteTable routes, byte[] root)
        {
            return Convert.ToBase64String(Crypto.Sha256(
                System.Text.Encoding.UTF8.GetBytes(
                    Convert.ToBase64String(root) + "|" +
                    RouteKey(routes.Directory) + "|" +
                    string.Join(";",
                        routes.RelayNames.Select(n => n + "=" +
                            RouteKey(routes.Relay(n)))))));
        }
        /// <summary>
        /// Used as the timer callback and the stop-handle callback that set a round's shared budget
        /// event.
        /// </summary>
        private static void Signal(System.Threading.ManualResetEvent value)
        {
            // Bounded probes may finish after a caller unregisters its continuation.
            // That race has no effect and must not turn cancellation into an
            // UnhandledException once the runtime invokes the callback.
            try { value.Set(); }
            catch (ObjectDisposedException) { }
        }
        /// <summary>
        /// Polls with a zero timeout. A null handle never cancels.
        /// </summary>
        private static void Cancel(System.Threading.WaitHandle stopped)
        {
            if (stopped != null && stopped.WaitOne(0))
                throw new OperationCanceledException();
        }
        /// <summary>
        /// Produces one Sample per distinct endpoint. When two names share a RouteKey, the first
        /// name in RelayNames order is kept.
        /// </summary>
        private static List<Sample> Candidates(RouteTable routes)
        {
            var result = new List<Sample>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in routes.RelayNames)
            {
                var key = RouteKey(routes.Relay(name));
                if (seen.Add(key))
                    result.Add(new Sample { Name = name, Key = key });
            }
            return result;
        }
        /// <summary>
        /// Returns preferred if routes.Relay accepts it, otherwise the first alias it accepts,
        /// otherwise null. Rejection is detected through InvalidDataException from Relay.
        /// </summary>
        public static string MatchPreference(RouteTable routes, string preferred)
        {
            if (string.IsNullOrEmpty(preferred))
                return null;
            try
            {
                routes.Relay(preferred);
                return preferred;
            }
            catch (InvalidDataException) { }
            // Only a few preferred names have alias lists. Any other unknown name gets an empty
            // list, so the method returns null.
            var aliases = preferred == "tomsk" ?
                new[] {
                    "tsk-main.soldelin.example:21117",
                    "soldelin.example:21117", "203.0.113.10:21117" } :
                preferred == "moscow" || preferred == "moscow-1" ?
                new[] {
                    "moscow-1", "moscow", "msk1-relay.soldelin.example:21117" } :
                preferred == "moscow2" || preferred == "moscow-2" ?
                new[] {
                    "moscow-2", "moscow2", "msk2-svr-relay.soldelin.example:21117" } :
                new string[0];
            foreach (var alias in aliases)
            {
                try
                {
                    routes.Relay(alias);
                    return alias;
                }
                catch (InvalidDataException) { }
            }
            return null;
        }

        /// <summary>
        /// Returns relay names, fastest first. The array is empty when no probe succeeded, or when
        /// all 16 cache slots belong to running entries.
        /// </summary>
        public static string[] Ranked(RouteTable routes, byte[] root,
            string preferred = null, System.Threading.WaitHandle stopped = null,
            Action<TlsChannel> opening = null)
        {
            if (routes == null || root == null || root.Length != 32)
                throw new ArgumentException("Relay selection trust");
            Cancel(stopped);
            preferred = MatchPreference(routes, preferred);
            var key = Key(routes, root);
            bool run = false; Entry entry;
            lock (gate)
            {
                // The lookup is retried after each eviction. If every entry is running there is no
                // victim, and the call returns empty instead of waiting.
                while (!cache.TryGetValue(key, out entry))
                {
                    if (cache.Count < 16)
                    {
                        cache[key] = entry = new Entry(); break;
                    }
                    var victim = cache.Where(x => !x.Value.Running)
                        .OrderBy(x => x.Value.Expires).Select(x => x.Key)
                        .FirstOrDefault();
                    if (victim == null)
                        return new string[0];
                    cache.Remove(victim);
                }
                // Another caller is probing this key. Wait releases gate, and its 100 ms timeout
                // lets stopped be polled. When that caller finishes, the fresh Expires lets this
                // caller reuse its samples.
                while (entry.Running)
                {
                    Cancel(stopped);
                    System.Threading.Monitor.Wait(gate, 100);
                }
                // Only a caller that finds the entry expired claims the round. Setting Running
                // under the lock keeps every later caller for this key waiting.
                if (entry.Expires <= DateTime.UtcNow)
                {
                    entry.Running = true;
                    run = true;
                }
            }
            if (run)
            {
                var samples = new List<Sample>();
                // Cancellation shared by the whole round. It is set by the 4000 ms timer or by
                // stopped, and every probe watches it.
                var budget = new System.Threading.ManualResetEvent(false);
                try
                {
                    using (new System.Threading.Timer(
                        _ => Signal(budget), null, 4000, System.Threading.Timeout.Infinite))
                    {
                        // If the caller's stop handle is signaled,
                        // cancel every in-flight authenticated probe promptly.
                        var stopWatcher = stopped == null ?
                            null : System.Threading.ThreadPool.RegisterWaitForSingleObject(
                                stopped,
                                (state, timeout) => Signal(budget), null,
                                System.Threading.Timeout.Infinite, true);
                        try
                        {
                            // ToArray starts all the tasks at once. Each task waits for a capacity
                            // slot in 50 ms steps and gives up after 4000 ms in the queue.
                            var tasks = Candidates(routes).Select(candidate =>
                                System.Threading.Tasks.Task.Run(() =>
                                {
                                    bool acquired = false;
                                    // The listed network, TLS, data and cancellation failures
                                    // become a null result, so one bad relay cannot fail the
                                    // round. Any other exception propagates through task.Result.
                                    try
                                    {
                                        var queued = System.Diagnostics.Stopwatch.StartNew();
                                        while (!(acquired = capacity.Wait(50)))
                                        {
                                            Cancel(budget);
                                            if (queued.ElapsedMilliseconds >= 4000)
                                                return null;
                                        }
                                        Cancel(budget);
                                        // budget is passed as the stop handle, so the round
                                        // deadline also closes this probe's channels.
                                        candidate.Milliseconds = Probe(
                                            routes.Relay(candidate.Name),
                                            routes.Directory.RequireIdentityProof,
                                            root, budget, opening);
                                        return candidate;
                                    }
                                    catch (OperationCanceledException) { return null; }
                                    catch (InvalidDataException) { return null; }
                                    catch (ObjectDisposedException) { return null; }
                                    catch (System.IO.IOException) { return null; }
                                    catch (System.Net.Sockets.SocketException) { return null; }
                                    catch (TimeoutException) { return null; }
                                    catch (System.Security.Authentication.AuthenticationException) { return null; }
                                    catch (System.Security.Cryptography.CryptographicException) { return null; }
                                    finally { if (acquired) capacity.Release(); }
                                })).ToArray();
                            // Results are collected in candidate order. Ordering by latency
                            // happens later, under the lock.
                            foreach (var task in tasks) {
                                while (!task.Wait(50)) { }
                                if (task.Result != null) samples.Add(task.Result);
                            }
                        }
                        finally
                        {
                            stopWatcher?.Unregister(null);
                            lock (gate)
                            {
                                // The samples replace the old ones even when empty. An empty round
                                // expires after 5 s rather than 30 s, so it is retried sooner.
                                entry.Samples = samples;
                                entry.Expires = DateTime.UtcNow.AddSeconds(
                                    samples.Count > 0 ? 30 : 5);
                                entry.Running = false;
                                // Wakes the callers waiting in the Running loop above.
                                System.Threading.Monitor.PulseAll(gate);
                            }
                        }
                    }
                }
                finally
                {
                    // Continuations are unregistered in all paths. The event
                    // is disposed only after this method cannot signal it again.
                    budget?.Dispose();
                }
            }
            // A cached result is still withheld if the caller stopped in the meantime.
            Cancel(stopped);
            lock (gate)
            {
                // OrderBy is stable, so equal latencies keep candidate order.
                var ordered = entry.Samples.OrderBy(s => s.Milliseconds).ToList();
                if (ordered.Count == 0)
                    return new string[0];
                // The previous winner stays first while it is less than max(15 ms, a fifth of its
                // own time) slower than the fastest. With fastest 100 and previous 110, the gap 10
                // < 22, so previous stays first; with previous 130, the gap 30 ≥ 26, so the
                // fastest wins.
                var previous = ordered.Find(s => s.Key == entry.Previous);
                if (previous != null &&
                    previous.Milliseconds - ordered[0].Milliseconds < Math.Max(15, previous.Milliseconds / 5))
                {
                    ordered.Remove(previous); ordered.Insert(0, previous);
                }
                // The preferred relay goes first only if its endpoint produced a sample. It is
                // re-added under the preferred name so the caller gets back the name it asked for.
                if (!string.IsNullOrEmpty(preferred))
                {
                    TlsRoute manual = null;
                    try { manual = routes.Relay(preferred); }
                    catch (InvalidDataException) { manual = null; }
                    if (manual != null)
                    {
                        var preferredSample = ordered.Find(s => s.Key == RouteKey(manual));
                        if (preferredSample != null)
                        {
                            ordered.Remove(preferredSample);
                            ordered.Insert(0, new Sample
                            {
                                Name = preferred,
                                Key = preferredSample.Key,
                                Milliseconds = preferredSample.Milliseconds
                            });
                        }
                    }
                }
                // Remembered for stickiness on the next call, even when the first sample came from
                // the preference.
                entry.Previous = ordered[0].Key;
                return ordered.Select(s => s.Name).ToArray();
            }
        }

        // Persist unreachability so a cached endpoint cannot remain first
        // until a coarse TTL expires. Configuration reloads create a new
        // trusted-state key, naturally clearing this relevant invalidation.
        public static void Failed(RouteTable routes, byte[] root, string name)
        {
            lock (gate)
            {
                Entry entry;
                // Only the entry for this exact root and route set is touched. If nothing is
                // cached, nothing changes.
                if (cache.TryGetValue(Key(routes, root), out entry))
                {
                    var failed = RouteKey(routes.Relay(name));
                    entry.Samples.RemoveAll(s => s.Key == failed);
                    // MinValue makes the next Ranked call probe again, even though the other
                    // samples are kept.
                    entry.Expires = DateTime.MinValue;
                    if (entry.Previous == failed)
                        entry.Previous = null;
                }
            }
        }

        /// <summary>
        /// Compares by RouteKey, so two names with the same endpoint and settings count as equal.
        /// </summary>
        public static bool SameEndpoint(RouteTable routes, string a, string b)
        {
            return RouteKey(routes.Relay(a)) == RouteKey(routes.Relay(b));
        }

        // `opening` receives a channel before Connect can block.
        // The owner may then Dispose it at the public timeout so the caller
        // still waits for bounded exception handling instead of racing it.
        public static long Probe(TlsRoute route, bool independent,
            byte[] root, System.Threading.WaitHandle stopped = null,
            Action<TlsChannel> opening = null)
        {
            if (route == null || root == null || root.Length != 32)
                throw new ArgumentException("Relay probe trust");
            // Collects every opened channel so close can dispose them from the timer or a wait
            // thread. localGate orders channel registration against close.
            var channels = new List<TlsChannel>();
            var localGate = new object(); bool expired = false;
            // If close has already run, a newly opened channel is disposed at once and opening it
            // is aborted. Otherwise the channel is registered, passed to opening, and stopped is
            // polled.
            Action<TlsChannel> track = channel =>
            {
                lock (localGate)
                {
                    if (expired)
                    {
                        channel.Dispose();
                        throw new OperationCanceledException();
                    }
                    channels.Add(channel);
                }
                opening?.Invoke(channel); Cancel(stopped);
            };
            // Sets expired and disposes every channel, which makes blocked Send or Receive calls
            // fail. It can run more than once: from the timer, the stop handle and finally.
            Action close = () =>
            {
                lock (localGate)
                {
                    expired = true;
                    foreach (var channel in channels) channel.Dispose();
                }
            };
            using (new System.Threading.Timer(_ => close(), null, 3200,
                System.Threading.Timeout.Infinite))
            {
                // Closing both probe sockets is the public 3200 ms
                // cancellation boundary.
                var abort = stopped == null ? null :
                    System.Threading.ThreadPool.RegisterWaitForSingleObject(
                        stopped, (state, timeout) => close(), null,
                        System.Threading.Timeout.Infinite, true);
                try
                {
                    // Independent mode uses one channel to /probe with the same host, port and
                    // pin, and data echoes back on that lane. Otherwise two channels on the given
                    // route pass data to each other.
                    var candidate = independent ?
                        new TlsRoute(route.Host, route.Port, "/probe", route.Pin,
                            route.Laboratory, route.RequireIdentityProof, null, null, false) :
                        route;
                    using (var first = TlsChannel.Open(candidate, 1200, track))
                    using (var second = independent ? null :
                        TlsChannel.Open(candidate, 1200, track))
                    {
                    // Send the same nonce-bound hello on both lanes before
                    // the first timed echo.
                    if (!independent)
                    {
                        // The same hello, carrying a fresh nonce and the root, is sent on both
                        // lanes. The short sleeps space these sends before timing starts.
                        string nonce = Guid.NewGuid().ToString();
                        byte[] hello = new Wire.Writer().Message(18,
                            new Wire.Writer().Text(2, nonce)
                            .Text(6, Convert.ToBase64String(root))).ToArray();
                        first.Send(hello);
                        System.Threading.Thread.Sleep(50);
                        second.Send(hello);
                        System.Threading.Thread.Sleep(70);
                    }
                    var latencies = new List<long>();
                    // Makes four round trips. The first is a warm-up and is not recorded, which
                    // leaves three timings.
                    for (int i = 0; i < 4; i++)
                    {
                        Cancel(stopped);
                        var request = Crypto.Random(128);
                        var sample = System.Diagnostics.Stopwatch.StartNew();
                        first.Send(request);
                        // In two-lane mode the data goes first to second and then second to first,
                        // so each sample covers both directions.
                        var echoed = (independent ? first : second).Receive(256);
                        if (!Crypto.Equal(request, echoed))
                            throw new InvalidDataException("Relay probe data mismatch");
                        if (!independent)
                        {
                            // Measure the authenticated TLS path in both
                            // directions.
                            second.Send(echoed);
                            if (!Crypto.Equal(request, first.Receive(256)))
                                throw new InvalidDataException(
                                    "Relay reverse probe mismatch");
                        }
                        if (i > 0) latencies.Add(sample.ElapsedMilliseconds);
                        if (i < 3) System.Threading.Thread.Sleep(25);
                    }
                    // With three sorted timings, index 1 is the median. For 40, 90 and 55 the
                    // result is 55.
                    latencies.Sort(); return latencies[1];
                    }
                }
                finally
                {
                    // close runs on every exit, so the channels are disposed even when the timer
                    // never fired.
                    abort?.Unregister(null); close();
                }
            }
        }
    }
}
