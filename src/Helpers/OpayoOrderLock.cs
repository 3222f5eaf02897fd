using System.Collections.Concurrent;

namespace MelveVo.Plugin.Payments.OpayoPayment.Helpers;

/// <summary>
/// Serialises actions per order within this process, so requests for different orders never
/// wait for each other.
/// </summary>
public static class OpayoOrderLock
{
    /// <summary>
    /// The per-order gate and the number of callers holding or waiting for it
    /// </summary>
    private sealed class Entry
    {
        public int Users;
        public readonly SemaphoreSlim Gate = new(1, 1);
    }

    private static readonly Dictionary<Guid, Entry> Entries = new();
    private static readonly object DictionaryLock = new();

    /// <summary>
    /// Waits for the order's lock; the returned handle reports whether it was obtained before
    /// the timeout, so a caller that cannot wait can proceed without it.
    /// </summary>
    public static async Task<Handle> LockAsync(Guid orderGuid, int timeoutMs = 30000)
    {
        Entry entry;
        lock (DictionaryLock)
        {
            if (!Entries.TryGetValue(orderGuid, out entry))
            {
                entry = new Entry();
                Entries[orderGuid] = entry;
            }

            entry.Users++;
        }

        bool entered;
        try
        {
            entered = await entry.Gate.WaitAsync(timeoutMs);
        }
        catch
        {
            Release(orderGuid, entry, entered: false);
            throw;
        }

        return new Handle(orderGuid, entry, entered);
    }

    private static void Release(Guid orderGuid, Entry entry, bool entered)
    {
        if (entered)
            entry.Gate.Release();

        lock (DictionaryLock)
        {
            entry.Users--;
            if (entry.Users <= 0 && Entries.TryGetValue(orderGuid, out var current) && ReferenceEquals(current, entry))
                Entries.Remove(orderGuid);
        }
    }

    public sealed class Handle : IDisposable
    {
        private readonly Guid _orderGuid;
        private readonly Entry _entry;
        private bool _disposed;

        internal Handle(Guid orderGuid, object entry, bool entered)
        {
            _orderGuid = orderGuid;
            _entry = (Entry)entry;
            Entered = entered;
        }

        /// <summary>
        /// Whether the entry was obtained before the timeout
        /// </summary>
        public bool Entered { get; }

        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            Release(_orderGuid, _entry, Entered);
        }
    }
}
