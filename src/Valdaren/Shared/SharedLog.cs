using System.Collections.Generic;
using BepInEx.Logging;
namespace Valdaren.Shared
{
    /// <summary>
    /// The one log source the mods share, named after the assembly unless another is set.
    /// </summary>
    internal static class SharedLog
    {
        private static ManualLogSource _source;

        public static ManualLogSource Source
        {
            // Created on first use from the assembly name; a source set before that is kept.
            get => _source ?? (_source = Logger.CreateLogSource(typeof(SharedLog).Assembly.GetName().Name));
            set => _source = value;
        }

        /// <summary>Once per key. A recurring condition would otherwise scroll the rest off.</summary>
        private static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>True the first time a key is reported.</summary>
        public static bool First(string key) => Logged.Add(key ?? "");

        /// <summary>
        /// The key is used up even if logging throws. The exception is swallowed so logging never
        /// breaks the caller. A null key shares the "" slot.
        /// </summary>
        public static void Once(string key, string message, LogLevel level = LogLevel.Warning)
        {
            if (!First(key)) return;
            try { Source.Log(level, message); } catch { }
        }

        /// <summary>A key that logs once per exception site, not once for the whole session.</summary>
        public static string KeyFor(string key, System.Exception e)
            => e == null ? key : key + ":" + e.GetType().FullName + ":" + e.TargetSite?.Name;
    }
}
