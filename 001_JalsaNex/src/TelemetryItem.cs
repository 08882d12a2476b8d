using System;

namespace JalsaNex
{
    /// <summary>
    /// One entry of the Telemetry pane: a data-collection source with its
    /// detection and switch actions.
    /// </summary>
    internal class TelemetryItem
    {
        public string Id;
        public string Category;
        public string Name;
        public string Sends;             // what it reports, in plain language
        public string Note;
        public bool Optional;
        public Func<TState> Detect;
        public Func<bool> Disable;
        public Func<bool> Enable;
        // Why the row is unavailable, or null when it is not.
        public Func<string> WhyNot;

        /// <summary>
        /// A throwing WhyNot is treated as "no reason", so building a row never fails because of
        /// it.
        /// </summary>
        public string Reason()
        {
            try { return WhyNot != null ? WhyNot() : null; } catch { return null; }
        }

        /// <summary>
        /// Any detection failure, a null Detect included, reads as Unknown instead of reaching the
        /// caller.
        /// </summary>
        public TState State() { try { return Detect(); } catch { return TState.Unknown; } }
    }
}
