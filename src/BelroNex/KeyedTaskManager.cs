using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace BelroNex
{
    /// <summary>
    /// Runs work one item at a time per id, and, if a limit is given, at most that many items
    /// across all ids. Ids are compared ordinally, so case matters.
    /// </summary>
    public sealed class KeyedTaskManager : IDisposable
    {
        // ---- API publique
        public event EventHandler CountsChanged;

        public KeyedTaskManager(int? maxGlobalParallelism = null, int countsChangedMinIntervalMs = 200)
        {
            if (maxGlobalParallelism.HasValue && maxGlobalParallelism.Value < 1)
                throw new ArgumentOutOfRangeException(nameof(maxGlobalParallelism));
            if (countsChangedMinIntervalMs < 0)
                throw new ArgumentOutOfRangeException(nameof(countsChangedMinIntervalMs));

            _globalGate = maxGlobalParallelism.HasValue ? new SemaphoreSlim(maxGlobalParallelism.Value, maxGlobalParallelism.Value) : null;
            _countsChangedMinIntervalMs = countsChangedMinIntervalMs;
        }

        public int Queued => Volatile.Read(ref _queued);
        public int Running => Volatile.Read(ref _running);

        /// Enfile un work item ; sérialise uniquement les tâches qui partagent le même id.
        /// work reçoit un CancellationToken pour gérer l'arrêt propre.
        public Task Enqueue(string id, Func<CancellationToken, Task> work)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentException("Id required.", nameof(id));
            if (work == null) throw new ArgumentNullException(nameof(work));
            if (_disposed) throw new ObjectDisposedException(nameof(KeyedTaskManager));
            if (_cts.IsCancellationRequested) throw new InvalidOperationException("Task manager is stopping.");

            // On considère la tâche « en file » ici (avant attente de ressources).
            Interlocked.Increment(ref _queued);
            // Counted before Task.Run, so Dispose cannot free the token source or the gate while
            // RunAsync still uses them.
            Interlocked.Increment(ref _alive);
            RaiseCountsChanged();

            // On lance tout de suite un background worker qui gère l'ordonnancement.
            return Task.Run(() => RunAsync(id, work));
        }

        // ---- Internes

        private async Task RunAsync(string id, Func<CancellationToken, Task> work)
        {
            Entry entry = null;
            bool globalTaken = false, started = false;
            try
            {
                // 1) Parallélisme global (si configuré)
                if (_globalGate != null)
                    await _globalGate.WaitAsync(_cts.Token).ConfigureAwait(false);
                // Set only after the wait succeeds, so a canceled wait releases nothing.
                globalTaken = _globalGate != null;

                // 2) Verrou par id (sérialisation)
                lock (_locks) // an entry is taken and left atomically, so no id ever has two
                {
                    entry = _locks.GetOrAdd(id, _ => new Entry());
                    // RefCount counts the runner and the waiters of this id; the entry is dropped
                    // when it falls to 0.
                    Interlocked.Increment(ref entry.RefCount);
                }
                await entry.Gate.WaitAsync(_cts.Token).ConfigureAwait(false);
                try
                {
                    // On sort du mode "queued" au profit de "running".
                    Interlocked.Decrement(ref _queued);
                    Interlocked.Increment(ref _running);
                    // Tells the catch below whether _queued was already decremented.
                    started = true;
                    RaiseCountsChanged();

                    await work(_cts.Token).ConfigureAwait(false);
                }
                finally
                {
                    // Released first so the next task with the same id can start.
                    entry.Gate.Release();
                    Interlocked.Decrement(ref _running);
                    RaiseCountsChanged();
                }
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // arrêt normal ; une tâche annulée avant son départ quitte la file
                if (!started)
                {
                    Interlocked.Decrement(ref _queued);
                    RaiseCountsChanged();
                }
            }
            finally
            {
                // Nettoyage de l'entrée si plus personne dessus et libération du parallélisme global
                try
                {
                    lock (_locks)
                        if (entry != null && Interlocked.Decrement(ref entry.RefCount) == 0)
                            _locks.TryRemove(id, out _);
                }
                finally
                {
                    if (globalTaken)
                        _globalGate.Release();
                    LeaveAlive();
                }
            }
        }

        // ---- StopAndCancel

        public void StopAndCancel()
        {
            if (_cts.IsCancellationRequested) return;
            _cts.Cancel();
            RaiseCountsChanged();
        }

        /// <summary>
        /// Going idle always fires at once. Otherwise at most one event is raised per interval,
        /// with a delayed flush for the last change. Handlers run on the thread that changed the
        /// counts, possibly several at once.
        /// </summary>
        private void RaiseCountsChanged()
        {
            var handler = CountsChanged;
            if (handler == null) return;

            if (Queued == 0 && Running == 0)
            {
                // Reset so the first change after going idle fires at once.
                Interlocked.Exchange(ref _countsChangedPending, 0);
                Interlocked.Exchange(ref _lastCountsChangedTicks, 0);
                handler(this, EventArgs.Empty);
                return;
            }

            if (_countsChangedMinIntervalMs <= 0)
            {
                handler(this, EventArgs.Empty);
                return;
            }

            Interlocked.Exchange(ref _countsChangedPending, 1);

            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastCountsChangedTicks);
            if (last != 0 && (now - last) / TimeSpan.TicksPerMillisecond < _countsChangedMinIntervalMs)
            {
                // flush the pending change once the interval is over, even if no other change comes
                if (Interlocked.Exchange(ref _countsChangedFlushing, 1) == 0)
                    Task.Delay(_countsChangedMinIntervalMs).ContinueWith(_ => { Interlocked.Exchange(ref _countsChangedFlushing, 0); RaiseCountsChanged(); });
                return;
            }

            // Only the thread that moves the timestamp raises the event.
            if (Interlocked.CompareExchange(ref _lastCountsChangedTicks, now, last) != last)
                return;

            if (Interlocked.Exchange(ref _countsChangedPending, 0) == 1)
                handler(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            _cts.Cancel();
            LeaveAlive();
        }

        // The gate and token are freed by the last of the manager and its tasks to leave
        private void LeaveAlive()
        {
            if (Interlocked.Decrement(ref _alive) != 0) return;
            _globalGate?.Dispose();
            _cts.Dispose();
        }

        private sealed class Entry
        {
            public int RefCount;
            public readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
        }

        private readonly ConcurrentDictionary<string, Entry> _locks
            = new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        private readonly SemaphoreSlim _globalGate;     // null si pas de limite
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        private readonly int _countsChangedMinIntervalMs;
        private long _lastCountsChangedTicks;
        private int _countsChangedPending;
        private int _countsChangedFlushing;

        private int _queued;
        private int _running;
        private int _alive = 1; // the manager until disposed, and enqueued tasks whose RunAsync hasn't returned
        private bool _disposed;
    }
}
