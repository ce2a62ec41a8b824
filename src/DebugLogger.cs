using System;
using System.Collections.Generic;
using System.Linq;

namespace ICQReborn
{
    public static class DebugLogger
    {
        public const int MaxEntries = 500;

        private static readonly List<string> _buffer = new List<string>();
        private static readonly object _lock = new object();

        /// <summary>Fires on the calling thread whenever a new line is appended.</summary>
        public static event Action<string> EntryAdded;

        /// <summary>Add a timestamped line to the buffer and notify subscribers.</summary>
        public static void Log(string message)
        {
            string line = $"[{DateTime.Now:HH:mm:ss.fff}]  {message}";
            lock (_lock)
            {
                _buffer.Add(line);
                // Holds at most MaxEntries lines. The oldest is dropped once the 501st is added.
                if (_buffer.Count > MaxEntries)
                    _buffer.RemoveAt(0);
            }
            // Raised outside the lock, so subscribers run on the logging thread without holding
            // it.
            EntryAdded?.Invoke(line);
        }

        /// <summary>Snapshot of all buffered lines (oldest → newest).</summary>
        public static IReadOnlyList<string> GetHistory()
        {
            lock (_lock)
                return _buffer.ToList();
        }

        public static void Clear()
        {
            // No event is raised, so each open window clears its own box.
            lock (_lock)
                _buffer.Clear();
        }
    }
}
