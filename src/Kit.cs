/*
 * Loads an embedded texture atlas, makes materials that use it, parses packed mesh data into
 * Parts, and builds GameObjects from those parts. Init must run before Mat, because Mat reads the
 * atlas, the cloned vase material and the Standard shader that Init sets. Materials must be filled
 * before MatsFor, MakePart, Prop or Build run, because those index into it by each part's material
 * ids. LoadMeshes produces the Part dictionary that Build then arranges into a rig by following
 * the ModelLayout arrays.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mannequin
{
    /// <summary>Mannequin materials and meshes: one texture atlas on materials cloned from the game's vase shader, or Standard.</summary>
    static class Kit
    {
        public static Material[] Materials;     // index = material id used by parts
        public static Texture2D Atlas;

        public static void Init()
        {
            // The 2x2 size is only a start, because LoadImage resizes the texture to the decoded
            // image; the true argument asks for mipmaps.
            Atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            ImageConversion.LoadImage(Atlas, Resource.Embedded("Mannequin.atlas.png"), false);
            Atlas.name = "Mannequin Atlas";
            Atlas.wrapMode = TextureWrapMode.Clamp;
            Atlas.filterMode = FilterMode.Trilinear;
            Atlas.anisoLevel = 4;
            // Rebuilds the mipmaps for the loaded image, and the second true makes the texture
            // non-readable, which drops its CPU-side copy.
            Atlas.Apply(true, true);
            // This flag keeps the atlas from being freed when unused assets are unloaded, even
            // though no scene object holds it.
            Atlas.hideFlags = HideFlags.DontUnloadUnusedAsset;

            // borrow the vase's material so ours match the game's render pipeline
            var vase = Resource.Load<GameObject>("Valuables/03 Medium/Valuable Manor Vase");
            // If the vase or its renderer is not found, baseMat stays null and Mat falls back to
            // the Standard shader or to Diffuse.
            if (vase) { var mr = vase.GetComponentInChildren<MeshRenderer>(true); if (mr) baseMat = mr.sharedMaterial; }
            standard = Shader.Find("Standard");
        }

        public static Material Mat(string name, float gloss, float metal = 0f, Color emission = default, float alpha = 1f)
        {
            // Any alpha below 0.999 counts as transparent, so 1 stays opaque and 0.99 turns on the
            // fade setup below.
            bool transparent = alpha < 0.999f;
            // Transparent materials use a fresh Standard material unless the vase material already
            // uses Standard, so the Standard blend settings below take effect; for example alpha
            // 0.5 with a non-Standard vase material gives Standard. Opaque materials clone the
            // vase material, then fall back to Standard, then to Diffuse.
            Material m = (transparent && standard && (!baseMat || baseMat.shader.name != "Standard")) ? new Material(standard)
                       : (baseMat ? new Material(baseMat) : new Material(standard ? standard : Shader.Find("Diffuse")));
            m.name = "Mannequin " + name;
            m.mainTexture = Atlas;
            m.color = new Color(1, 1, 1, alpha);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            // The default emission colour is all zero, so callers that pass no colour get the else
            // branch and emission stays off.
            if (emission.maxColorComponent > 0.001f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", emission);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", Atlas);
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else
            {
                m.DisableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            }
            if (transparent)
            {
                // Sets Standard's Fade mode, then sets the blend factors, depth write and keywords
                // by hand, because setting _Mode alone does not update them.
                if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f); // Fade
                m.SetOverrideTag("RenderType", "Transparent");
                m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                m.SetInt("_ZWrite", 0);
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                // 3000 is the Transparent render queue, so these materials draw after opaque
                // geometry.
                m.renderQueue = 3000;
            }
            m.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return m;
        }

        static Material baseMat;   // material to clone, grabbed off the vase
        static Shader standard;

        public static Material[] MatsFor(int[] ids)
        {
            var r = new Material[ids.Length];
            // Out-of-range ids are clamped to the nearest slot, so with 5 materials, id 7 uses
            // slot 4 and id -2 uses slot 0. Materials must hold at least one entry.
            for (int i = 0; i < r.Length; i++) r[i] = Materials[Mathf.Clamp(ids[i], 0, Materials.Length - 1)];
            return r;
        }

        public static Transform MakePart(string name, Part p, Transform parent, Vector3 localPos)
        {
            var go = new GameObject(name);
            // Passing false keeps local values, so localPos is measured from the parent and not
            // from the world origin.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            // sharedMesh means every object built from the same Part uses one Mesh asset, so
            // editing the mesh changes all of them.
            go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = MatsFor(p.MatIds);
            return go.transform;
        }

        public static GameObject Prop(string name, Part p, Vector3 pos, Quaternion rot, float scale = 1f)
        {
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = Vector3.one * scale;
            go.AddComponent<MeshFilter>().sharedMesh = p.Mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = MatsFor(p.MatIds);
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            return go;
        }

        /// <summary>Rig and its part transforms, pivots in ModelLayout order</summary>
        public static Dictionary<string, Transform> Build(Transform model, Dictionary<string, Part> parts, Dictionary<string, Part> detached = null /* optional out */)
        {
            // Parts are visited in ModelLayout order, so every parent must appear earlier than its
            // children. Otherwise the t[pn] lookup throws KeyNotFoundException.
            var t = new Dictionary<string, Transform>();
            for (int i = 0; i < ModelLayout.Parts.Length; i++)
            {
                string n = ModelLayout.Parts[i];
                // Parts named in ModelLayout.Detached are never built; they are only copied into
                // the optional detached dictionary. A detached part therefore cannot serve as the
                // parent of another part.
                if (Array.IndexOf(ModelLayout.Detached, n) >= 0) { if (detached != null) detached[n] = parts[n]; continue; }
                string pn = ModelLayout.Parents[i];
                Transform pt = string.IsNullOrEmpty(pn) ? model : t[pn];
                // Pivots are in model space, so a child's local offset is its pivot minus its
                // parent's pivot. For example, a pivot at (0,1,0) under a parent pivot of
                // (0,0.8,0) gives a local position of (0,0.2,0); root parts sit at their own
                // pivot.
                Vector3 pp = string.IsNullOrEmpty(pn) ? Vector3.zero : ModelLayout.Pivots[Array.IndexOf(ModelLayout.Parts, pn)];
                t[n] = MakePart(n, parts[n], pt, ModelLayout.Pivots[i] - pp);
            }
            return t;
        }

        // ---------------------------------------------------------------------
        // Mesh data loader (FMSH format)
        // ---------------------------------------------------------------------
        public static Dictionary<string, Part> LoadMeshes(byte[] data)
        {
            var parts = new Dictionary<string, Part>();
            using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data)))
            {
                // Layout: "FMSH", an int32 part count, then for each part an int32-length UTF-8
                // name, an int32 vertex count, positions (3 floats each), normals (3 floats each),
                // UVs (2 floats each), and an int32 submesh count. Each submesh holds an int32
                // material id, an int32 index count and the int32 indices. Data that ends early
                // makes BinaryReader throw.
                if (new string(r.ReadChars(4)) != "FMSH") throw new Exception("Bad mesh data");
                int count = r.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    string name = System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                    int nv = r.ReadInt32();
                    var v = new Vector3[nv]; var nr = new Vector3[nv]; var uv = new Vector2[nv];
                    for (int j = 0; j < nv; j++) v[j] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int j = 0; j < nv; j++) nr[j] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    for (int j = 0; j < nv; j++) uv[j] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    int nsub = r.ReadInt32();
                    var mesh = new Mesh { name = "Mannequin " + name };
                    // 16-bit indices reach only 65535 vertices, so larger meshes switch to 32-bit
                    // indices before any vertices are assigned.
                    if (nv > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                    mesh.vertices = v; mesh.normals = nr; mesh.uv = uv;
                    mesh.subMeshCount = nsub;
                    var ids = new int[nsub];
                    for (int s = 0; s < nsub; s++)
                    {
                        // Each submesh's material id is stored in order, so slot s of MatIds
                        // matches submesh s when MatsFor builds the renderer's material array.
                        ids[s] = r.ReadInt32();
                        int ni = r.ReadInt32();
                        var idx = new int[ni];
                        for (int k = 0; k < ni; k++) idx[k] = r.ReadInt32();
                        mesh.SetTriangles(idx, s);
                    }
                    mesh.RecalculateBounds();
                    // Tangents are computed from the normals and UVs, so they are recalculated
                    // only after all submeshes are set.
                    mesh.RecalculateTangents();
                    mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    // If a name appears twice, the later part replaces the earlier one.
                    parts[name] = new Part { Mesh = mesh, MatIds = ids };
                }
            }
            return parts;
        }
    }
}
