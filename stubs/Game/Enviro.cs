// Stand-in for the game: not the real game; just enough for the plug-in to run here.
// The game's sky system (Enviro) as far as the plug-in reads it: the first volumetric cloud layer.
using UnityEngine;

namespace Enviro
{
    public class EnviroManager : MonoBehaviour
    {
        // Private on purpose: the plug-in reads it by reflection.
        private static EnviroManager _instance;

        public static EnviroManager instance => _instance;

        public EnviroVolumetricCloudsModule VolumetricClouds;

        private void Awake() => _instance = this;
    }

    public class EnviroVolumetricCloudsModule
    {
        public EnviroCloudLayerSettings settingsLayer1;
    }

    public class EnviroCloudLayerSettings
    {
        public float coverage;
        /// <summary>Metres.</summary>
        public float bottomCloudsHeight;
        /// <summary>Metres.</summary>
        public float topCloudsHeight;
    }
}
