/*
 * Resolves the desktop proxy for HTTPS destinations on one background worker thread. Callers in
 * Get look up or create a Request keyed by scheme and authority, queue it, and wait up to the
 * configured timeout. Concurrent callers for the same key share one in-flight request. The worker
 * calls the injected lookup, picks a proxy with Select, and caches success for 30 s and failure
 * for 5 s. It calls pump after every queue poll and cleanup when it exits. The gate lock guards
 * the cache, expiry times and the closed flag. Invalidate, driven by GioProxy change
 * notifications, fails all entries and empties the cache.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace SoldeLin.Linux
{
    sealed class DesktopProxy : IDisposable
    {
        /// <summary>
        /// The shared instance is built on first use around one GioProxy. Its Pump and Dispose run
        /// on the worker thread, and its Changed callback is wired to Invalidate after the proxy
        /// exists.
        /// </summary>
        static readonly Lazy<DesktopProxy> shared = new(() =>
        {
            GioProxy gio = new();
            DesktopProxy proxy = new(
                gio.Lookup,
                4000,
                gio.Pump,
                gio.Dispose,
                null);
            gio.Changed = proxy.Invalidate;
            return proxy;
        });
        internal static Uri? Resolve(Uri destination) => shared.Value.Get(destination);
        /// <summary>
        /// Invalidates only an existing instance, so clearing never starts the worker thread.
        /// </summary>
        internal static void Clear()
        {
            if (shared.IsValueCreated)
                shared.Value.Invalidate();
        }

        sealed class Request
        {
            internal readonly string Url;
            internal long Expires;
            internal readonly CancellationTokenSource Cancel = new();
            /// <summary>
            /// Continuations run asynchronously because Invalidate completes replies while holding
            /// gate. The faulted-only continuation observes exceptions that no waiter reads, for
            /// example after a caller timed out.
            /// </summary>
            internal readonly TaskCompletionSource<Uri?> Reply = new(
                TaskCreationOptions.RunContinuationsAsynchronously);
            internal Request(string url, long expires)
            {
                Url = url;
                Expires = expires;
                Reply.Task.ContinueWith(
                    static task => { _ = task.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            /// <summary>
            /// The worker disposes Cancel after handling a request, so a late Stop would hit a
            /// disposed source. That exception is ignored.
            /// </summary>
            internal void Stop()
            {
                try { Cancel.Cancel(); }
                catch (ObjectDisposedException) { }
            }
        }

        readonly Func<string, CancellationToken, string[]> lookup;
        readonly Action? pump;
        readonly Action? cleanup;
        readonly int timeout;
        readonly Func<long> clock;
        readonly object gate = new();
        readonly Dictionary<string, Request> cache = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds at most 16 requests waiting for the worker. Get refuses new work rather than
        /// blocking when the queue is full.
        /// </summary>
        readonly BlockingCollection<Request> queue = new(16);
        readonly Thread worker;
        bool closed;

        internal DesktopProxy(
            Func<string, CancellationToken, string[]> lookup,
            int timeout = 4000,
            Action? pump = null,
            Action? cleanup = null,
            Func<long>? clock = null)
        {
            if (lookup is null || timeout is < 1 or > 10000)
                throw new ArgumentException("Proxy resolver bounds");
            this.lookup = lookup;
            this.timeout = timeout;
            this.pump = pump;
            this.cleanup = cleanup;
            // The default clock turns Stopwatch ticks into monotonic milliseconds, so expiry is
            // unaffected by wall-clock changes.
            this.clock = clock ?? (() => (long)(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency));
            worker = new Thread(Work)
            {
                IsBackground = true,
                Name = "Desktop proxy resolver"
            };
            worker.Start();
        }

        internal Uri? Get(Uri destination)
        {
            if (destination is null || destination.Scheme != Uri.UriSchemeHttps
                                    || destination.Host.Length == 0)
                throw new ArgumentException("Proxy destination");
            string url = destination.GetLeftPart(UriPartial.Authority) + "/";
            Request request;
            lock (gate)
            {
                if (closed) throw new ObjectDisposedException(nameof(DesktopProxy));
                long now = clock();
                // An entry is dropped only when it has both expired and completed. A still-pending
                // request is reused even past its expiry, so concurrent callers join it.
                if (cache.TryGetValue(url, out request!)
                    && now >= request.Expires
                    && request.Reply.Task.IsCompleted)
                {
                    cache.Remove(url);
                    request = null!;
                }
                if (request is null)
                {
                    // At 64 entries, completed expired entries are pruned first. The method throws
                    // only if all 64 are still live.
                    if (cache.Count >= 64)
                    {
                        List<string> stale = new();
                        foreach (var pair in cache)
                            if (pair.Value.Reply.Task.IsCompleted && now >= pair.Value.Expires)
                                stale.Add(pair.Key);
                        foreach (string value in stale)
                            cache.Remove(value);
                    }
                    if (cache.Count >= 64)
                        throw new System.IO.IOException("Слишком много одновременных запросов к системному прокси. Повторите подключение.");
                    request = new(url, now + 30000);
                    cache.Add(url, request);
                    // When the queue is full, the new entry is removed and its token source
                    // disposed here, because the worker will never see it.
                    if (!queue.TryAdd(request))
                    {
                        cache.Remove(url);
                        request.Cancel.Dispose();
                        throw new System.IO.IOException("Системный прокси занят. Повторите подключение.");
                    }
                }
            }
            try
            {
                // On timeout the lookup is cancelled, but the entry stays cached. The worker then
                // fails it, so callers sharing it receive the same error for 5 s.
                if (!request.Reply.Task.Wait(timeout))
                {
                    request.Stop();
                    throw new System.IO.IOException("Не удалось вовремя определить системный прокси. Проверьте настройки соединения.");
                }
            }
            catch (AggregateException)
            {
                // Wait wraps a faulted reply in AggregateException. GetResult rethrows the
                // original IOException unwrapped.
                return request.Reply.Task.GetAwaiter().GetResult();
            }
            return request.Reply.Task.GetAwaiter().GetResult();
        }

        void Work()
        {
            try
            {
                while (!queue.IsCompleted)
                {
                    // The 50 ms poll keeps pump running even when no requests arrive. The loop
                    // ends only after CompleteAdding has been called and the queue has drained.
                    if (queue.TryTake(out Request request, 50))
                    {
                        try
                        {
                            if (request.Cancel.IsCancellationRequested)
                                throw new OperationCanceledException();
                            string[] values = lookup(request.Url, request.Cancel.Token);
                            // A result that arrives after cancellation is discarded and reported
                            // as a failure.
                            request.Cancel.Token.ThrowIfCancellationRequested();
                            Uri? result = Select(values);
                            // Expires is written under gate because Get reads it there. Success is
                            // reused for 30 s.
                            lock (gate) request.Expires = clock() + 30000;
                            request.Reply.TrySetResult(result);
                        }
                        catch (Exception exception)
                        {
                            // Failures are cached for only 5 s. Non-IO exceptions are wrapped in
                            // IOException, so callers see one exception type.
                            lock (gate) request.Expires = clock() + 5000;
                            request.Reply.TrySetException(
                                exception is System.IO.IOException
                                ? exception
                                : new System.IO.IOException(
                                    "Не удалось определить системный прокси. Проверьте настройки соединения.",
                                    exception));
                        }
                        finally { request.Cancel.Dispose(); }
                    }
                    pump?.Invoke();
                }
            }
            finally
            {
                // However the loop ends, every cached request is failed and further Get calls
                // throw. Cleanup runs outside the lock.
                lock (gate)
                {
                    closed = true;
                    foreach (Request request in cache.Values)
                    {
                        request.Stop();
                        request.Reply.TrySetException(
                            new System.IO.IOException("Системный обработчик прокси остановлен."));
                    }
                }
                cleanup?.Invoke();
            }
        }

        internal static Uri? Select(string[] candidates)
        {
            if (candidates is null || candidates.Length is < 1 or > 16)
                throw new System.IO.IOException("Система не вернула допустимые настройки прокси.");
            string first = candidates[0];
            if (first == "direct://") return null;
            // The proxy must be an absolute URI with a host, a positive port, no query or
            // fragment, and at most a "/" path.
            if (first is null || first.Length > 4096
                || !Uri.TryCreate(first, UriKind.Absolute, out Uri? uri)
                || uri.Host.Length == 0 || uri.Port < 1
                || uri.Fragment.Length > 0 || uri.Query.Length > 0
                || (uri.AbsolutePath != "" && uri.AbsolutePath != "/"))
                throw new System.IO.IOException("Система вернула недопустимые настройки прокси.");
            // Credentials inside the system proxy URI are refused. The message points the user to
            // entering them in the application settings.
            if (uri.UserInfo.Length > 0)
                throw new System.IO.IOException("Укажите логин и пароль прокси в настройках EvveRa.");
            if (uri.Scheme is not ("http" or "https" or "socks5"))
                throw new System.IO.IOException("Тип системного прокси не поддерживается. Укажите HTTP, HTTPS или SOCKS5 в настройках EvveRa.");
            return uri;
        }

        /// <summary>
        /// Stopped lookups that finish later cannot overwrite these failures, because TrySetResult
        /// has no effect on a completed task. The cleared cache makes the next Get start a fresh
        /// lookup.
        /// </summary>
        internal void Invalidate()
        {
            lock (gate)
            {
                foreach (Request request in cache.Values)
                {
                    request.Stop();
                    request.Reply.TrySetException(
                        new System.IO.IOException("Настройки прокси изменились. Повторите подключение."));
                }
                cache.Clear();
            }
        }

        /// <summary>
        /// A repeat call returns at once. Queued requests are stopped, and the worker drains them
        /// as failures and exits. The method waits at most 1000 ms for that to happen.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (closed) return;
                closed = true;
                foreach (Request request in cache.Values)
                    request.Stop();
                queue.CompleteAdding();
            }
            worker.Join(1000);
        }
    }
}
