/*
 * Looks up game assets by path, trying a lowercase copy of the path if the exact path gives
 * nothing. It also reads embedded resources from the plugin assembly as byte arrays, and finds a
 * component inside a loaded prefab.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Mannequin
{
    static class Resource
    {
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            var a = UnityEngine.Resources.Load<T>(path);
            if (a == null) a = UnityEngine.Resources.Load<T>(path.ToLowerInvariant());
            return a;
        }

        /// <summary>raw bytes of an embedded (linked) resource</summary>
        public static byte[] Embedded(string name)
        {
            using (var s = typeof(Plugin).Assembly.GetManifestResourceStream(name))
            {
                // A wrong resource name throws at once instead of returning null, so a bad name
                // fails where it is looked up.
                if (s == null) throw new FileNotFoundException("Embedded resource missing: " + name);
                using (var m = new MemoryStream())
                {
                    s.CopyTo(m);
                    return m.ToArray();
                }
            }
        }

        /// <summary>First component of type T under a game prefab, inactive children included</summary>
        public static T AnimOf<T>(string path) where T : Component
        {
            var go = Load<GameObject>(path); if (!go) return null;
            // Returns null when the prefab is not found; otherwise the search includes inactive
            // children.
            return go.GetComponentInChildren<T>(true);
        }
    }
}
