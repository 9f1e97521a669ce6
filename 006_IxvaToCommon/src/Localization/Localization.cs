using System;
using IxvaTo.Common.Localization;

namespace IxvaTo.Common.Localization
{
    /// <summary>
    /// Provides a global singleton for accessing localization facilities
    /// from any place in the application without passing ITextLocalizer around.
    /// </summary>
    public static class Localization
    {
        // -----------------------------------------------------------------
        //  Internal state & thread‑safe initialisation helpers
        // -----------------------------------------------------------------
        private static readonly object _lock = new();
        /// <summary>
        /// Volatile so a localizer set on one thread is seen by readers on others without taking
        /// the lock.
        /// </summary>
        private static volatile ITextLocalizer? _current;

        /// <summary>
        /// Returns the current localizer.  Throws if you forgot to call
        /// <see cref="Initialize"/> or <see cref="Set"/> first.
        /// </summary>
        public static ITextLocalizer Current =>
            _current ?? throw new InvalidOperationException("Localization not initialized.");

        // -----------------------------------------------------------------
        //  Configuration
        // -----------------------------------------------------------------

        /// <summary>
        /// Replace the internal localizer.  Safe to call multiple times.
        /// </summary>
        public static void Initialize(ITextLocalizer localizer)
        {
            // The lock serializes writers only; readers go through the volatile field.
            lock (_lock) { _current = localizer; }
        }

        /// <summary>Alias of <see cref="Initialize"/> kept for readability.</summary>
        public static void Set(ITextLocalizer localizer)
        {
            lock (_lock) { _current = localizer; }
        }

        // -----------------------------------------------------------------
        //  Convenience wrapper:  Localization.L._("key", args)
        // -----------------------------------------------------------------
        public static class L
        {
            /// <summary>Syntax‑sugar for ‘Current[key, args]’.</summary>
            public static string _(string key, params object[] args) =>
                Current[key, args];
        }
    }
}
