using UnityEngine;

namespace AirportLights
{
    /// <summary>
    /// Opaque, non-instanced lit materials for the light structures, with an unlit
    /// fallback where no lit shader is supported.
    /// </summary>
    internal static class SurfaceMaterials
    {
        // Lit first, so scene lights and ambient shade the structures and they receive
        // shadows. Both the URP and the built-in property names are set where present.
        public static Material Lit(string name, Color color, float smoothness, float metallic)
        {
            // The first supported shader in this order wins.
            Shader lit = Find("Universal Render Pipeline/Lit", "Universal Render Pipeline/Simple Lit", "Standard");
            if (lit == null)
            {
                // Nothing lit available: an unlit fallback keeps the structures flat-but-present.
                lit = Find("Universal Render Pipeline/Unlit", "Unlit/Color");
                // Null makes Props stop asking and draw no structures.
                if (lit == null)
                    return null;
            }

            var m = new Material(lit) { name = name };
            // Each shader has only one of each name pair; HasProperty skips the other.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            m.enableInstancing = false;
            return m;
        }

        private static Shader Find(params string[] names)
        {
            foreach (string n in names)
            {
                Shader s = Shader.Find(n);
                // A shader can be found yet be unsupported on the current pipeline or hardware;
                // such a shader is passed over.
                if (s != null && s.isSupported)
                    return s;
            }
            return null;
        }
    }
}
