/*
 * Records every BepInEx log line as "level: text" while the capture is open. It does this by
 * adding a listener to Logger.Listeners in the constructor and removing it in Dispose. Has and
 * Count search the lines under the same lock the listener takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace CompatShield.Tests
{
    // Collects the log lines written while it is open.
    internal sealed class LogCapture : IDisposable
    {
        public readonly List<string> Lines = new List<string>();
        private readonly Action<LogLevel, string, string> listener;

        public LogCapture()
        {
            listener = (level, source, line) => { lock (Lines) Lines.Add(level + ": " + line); };
            Logger.Listeners.Add(listener);
        }

        public bool Has(string part) { lock (Lines) return Lines.Any(l => l.Contains(part)); }

        public int Count(string part) { lock (Lines) return Lines.Count(l => l.Contains(part)); }

        public void Dispose() => Logger.Listeners.Remove(listener);
    }
}
