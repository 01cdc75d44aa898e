using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AirportLights;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

// The engine stand-in and the plug-in hold static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AirportLights.Tests;

/// <summary>Drives the plug-in as the example does: the example's world, the plug-in created through the loader
/// stand-in, frames run; the results read from what the plug-in shows.</summary>
internal static class Host
{
    public static readonly string ConfigFile = Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg");
    static StringWriter _log;

    /// <summary>Everything the plug-in logged since the last <see cref="Start"/>.</summary>
    public static string Log => _log.ToString();

    /// <summary>An empty world and no plug-ins loaded; the settings file holds <paramref name="config"/> (none by default).</summary>
    public static void Reset(string config = null)
    {
        FrameLoop.Reset();
        Chainloader.PluginInfos.Clear();
        if (File.Exists(ConfigFile)) File.Delete(ConfigFile);
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
            File.WriteAllText(ConfigFile, config);
        }
        Console.SetOut(_log = new StringWriter());
    }

    /// <summary>The example's world at this hour and weather, with <paramref name="change"/> applied to it, and the
    /// plug-in loaded.</summary>
    public static Plugin Start(float hour = 0f, float weather = 0f, Action change = null, string config = null)
    {
        Reset(config);
        World.Build(hour, weather);
        change?.Invoke();
        return Chainloader.LoadPlugin<Plugin>();
    }

    public static void Run(float seconds) => World.Run(seconds);

    /// <summary>The menu's status rows by label.</summary>
    public static Dictionary<string, string> Rows() => Plugin.ValdarenMenuStatus().ToDictionary(r => r.label, r => r.value);

    public static void Action(string label) => Plugin.ValdarenMenuActions.Single(a => a.label == label).action();

    /// <summary>The glows the plug-in submitted this frame.</summary>
    public static ParticleSystem.Particle[] Glows() => Particles("AirportLights Lights");

    public static ParticleSystem.Particle[] Particles(string name)
    {
        var go = GameObject.Find(name);
        if (go == null || !go.GetComponent<ParticleSystemRenderer>().enabled) return new ParticleSystem.Particle[0];
        var system = go.GetComponent<ParticleSystem>();
        var buffer = new ParticleSystem.Particle[system.particleCount];
        system.GetParticles(buffer);
        return buffer;
    }

    /// <summary>Moves the camera to an absolute position, looking at another.</summary>
    public static void Camera(Vector3 at, Vector3 lookAt) =>
        World.Camera.transform.SetPositionAndRotation(at - World.Offset, Quaternion.LookRotation(lookAt - at, Vector3.up));
}
