// Stand-in for the game: not the real game; just enough for the plug-in to run here.
// The flight scene, its environment, the proximity loader and the game's own runway light scripts.
using Assets.Scripts.Environment;
using UnityEngine;

namespace Assets.Scripts.Environment
{
    /// <summary>The flight's time of day and weather.</summary>
    public interface IEnvironment
    {
        /// <summary>Hours, 0 to 24.</summary>
        float TimeOfDay { get; }
        float WeatherValue { get; }
        float CloudsCoverage { get; }
        /// <summary>Metres.</summary>
        float CloudBottomHeight { get; }
        /// <summary>Metres.</summary>
        float CloudTopHeight { get; }
    }

    /// <summary>Stand-in only: an environment whose values are simply set.</summary>
    public class EnvironmentState : IEnvironment
    {
        public float TimeOfDay { get; set; }
        public float WeatherValue { get; set; }
        public float CloudsCoverage { get; set; }
        public float CloudBottomHeight { get; set; }
        public float CloudTopHeight { get; set; }
    }
}

namespace Assets.Scripts.Flight
{
    public class FlightSceneScript : MonoBehaviour
    {
        public static FlightSceneScript Instance { get; private set; }

        public IEnvironment Environment { get; set; }

        private void Awake() => Instance = this;
    }
}

namespace Assets.Scripts.Flight.Proximity
{
    /// <summary>Loads parts of the world near the camera, each as a child object named after its part.</summary>
    public class ProximityLoader : MonoBehaviour
    {
        public static ProximityLoader Instance { get; private set; }

        private void Awake() => Instance = this;

        /// <summary>The loaded object of that name anywhere under the loader (an island's parts sit inside its
        /// clone); null while it isn't there.</summary>
        public GameObject GetProximityLoadedGameObject(string name)
        {
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t != transform && t.name == name) return t.gameObject;
            return null;
        }
    }
}

namespace Assets.Scripts.Flight.WorldObjects
{
    /// <summary>A set of runway lights (the classic islands' kind), shown through its lights object.</summary>
    public class RunwayLightsScript : MonoBehaviour
    {
        public GameObject LightsGameObject { get; set; }
    }

    public class EnableGameObjectsAtNightScript : MonoBehaviour { }
}

namespace Assets.Scripts.Flight.WorldObjects.Structures
{
    public class RunwayLightParticlesScript : MonoBehaviour { }
}
