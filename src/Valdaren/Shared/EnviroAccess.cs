using System;
using System.Reflection;
using Enviro;
using HarmonyLib;
using UnityEngine;
namespace Valdaren.Shared
{
    /// <summary>
    /// The way every one of these mods reaches <see cref="EnviroManager"/>: through the private
    /// <c>_instance</c> field where it exists, otherwise through the public <c>instance</c> property,
    /// looked up at most every five seconds until found.
    /// </summary>
    internal static class EnviroAccess
    {
        /// <summary>
        /// Null when the field doesn't exist, which sends every lookup down the public path.
        /// </summary>
        private static readonly FieldInfo InstanceField =
            AccessTools.Field(typeof(EnviroManager), "_instance");

        private static EnviroManager _publicManager;
        private static float _nextPublicLookup;
        private static bool _fieldWarned;

        /// <summary>The live manager, or null before it exists. Cheap enough to call every frame.</summary>
        public static EnviroManager Manager
        {
            get
            {
                if (InstanceField != null)
                {
                    // When the field exists its value is returned even if null, and the public
                    // path is never used.
                    try { return InstanceField.GetValue(null) as EnviroManager; }
                    catch (Exception) { }
                }

                // Warned only once per session.
                if (!_fieldWarned)
                {
                    _fieldWarned = true;
                    SharedLog.Source.LogWarning("EnviroManager._instance not found in this version of the game; " +
                                  "looking the sky system up through its public property instead.");
                }

                // Once found, the manager is cached; while missing, lookups are throttled to one
                // every five unscaled seconds and return null in between.
                if (_publicManager != null) return _publicManager;
                if (Time.unscaledTime < _nextPublicLookup) return null;

                _nextPublicLookup = Time.unscaledTime + 5f;
                // A throw counts as not found and is retried after the interval.
                try { _publicManager = EnviroManager.instance; }
                catch (Exception) { _publicManager = null; }
                return _publicManager;
            }
        }
    }
}
