/*
 * Shared helpers for multiplayer checks, damped and smoothstep maths, finding players by Photon
 * view id, damage, camera shake, delayed destroy, releasing grabbed props, raycasts that skip
 * enemies and back-face hits, and safe-room checks. Invalid input gives neutral results: null
 * players, -1 ids, and a far-away truck position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace Mannequin
{
    static class U
    {
        public static bool MP { get { return GameManager.Multiplayer(); } }
        public static bool Master { get { return SemiFunc.IsMasterClientOrSingleplayer(); } }
        public static Vector3 Flat(Vector3 v) { v.y = 0; return v; }
        public static bool Valid(PlayerAvatar p) { return p != null && !p.isDisabled && !p.deadSet; }
        /// <summary>
        /// Frame-rate independent smoothing: each call closes the fraction 1-exp(-s*dt) of the gap.
        /// With s=10 and dt=0.1 that is about 63%, and two steps of 0.05 give the same result as
        /// one step of 0.1.
        /// </summary>
        public static float Damp(float c, float t, float s, float dt) { return Mathf.Lerp(c, t, 1f - Mathf.Exp(-s * dt)); }
        /// <summary>
        /// Smoothstep: returns 0 at or below a, 1 at or above b, and 0.5 at the midpoint, easing at
        /// both ends.
        /// </summary>
        public static float Smooth(float a, float b, float x) { float t = Mathf.Clamp01((x - a) / (b - a)); return t * t * (3f - 2f * t); }
        /// <summary>
        /// A tumbling player is aimed at through the tumble object; otherwise the point is taken
        /// 0.9 above the avatar's origin.
        /// </summary>
        public static Vector3 Body(PlayerAvatar p) { return (p.tumble != null && p.tumble.isTumbling) ? p.tumble.transform.position : p.transform.position + Vector3.up * 0.9f; }

        public static PlayerAvatar Find(int viewId)
        {
            // -1 is the "no player" id that Id returns, so it is mapped straight back to null.
            if (viewId < 0) return null;
            var pv = PhotonView.Find(viewId);
            return pv ? pv.GetComponent<PlayerAvatar>() : null;
        }

        public static int Id(PlayerAvatar p) { return (p && p.photonView) ? p.photonView.ViewID : -1; }

        /// <summary>
        /// Never returns null, so callers can loop over the result directly.
        /// </summary>
        public static List<PlayerAvatar> Players() { return SemiFunc.PlayerGetList() ?? new List<PlayerAvatar>(); }

        public static void Shake(Vector3 pos, float strength, float time, float dMin, float dMax)
        {
            try { if (GameDirector.instance && GameDirector.instance.CameraShake) GameDirector.instance.CameraShake.ShakeDistance(strength, dMin, dMax, pos, time); }
            catch (Exception) { }
        }

        public static void Hurt(PlayerAvatar p, int dmg, Enemy by)
        {
            if (!Valid(p) || dmg <= 0 || p.playerHealth == null) return;
            p.playerHealth.HurtOther(dmg, p.transform.position + Vector3.up, false, SemiFunc.EnemyGetIndex(by));
        }

        public static Vector3 TruckPos()
        {
            var lg = LevelGenerator.Instance;
            // When there is no truck, a far-away point is returned, so distance checks against it
            // fail instead of throwing.
            return (lg && lg.LevelPathTruck) ? lg.LevelPathTruck.transform.position : new Vector3(9999, 9999, 9999);
        }

        public static void DestroyLater(GameObject go, float delay)
        {
            // The coroutine runs on the plugin object, so the delay does not depend on go's own
            // components. Without a plugin instance, nothing is destroyed.
            if (Plugin.Instance && go) Plugin.Instance.StartCoroutine(DestroyRun(go, delay));
        }
        static IEnumerator DestroyRun(GameObject go, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (go) UnityEngine.Object.Destroy(go);
        }

        /// Releases every player grabbing a prop. Returns one of the grabbers, if any.
        public static PlayerAvatar BreakGrabs(PhysGrabObject pgo)
        {
            if (!pgo || pgo.playerGrabbing.Count == 0) return null;
            PlayerAvatar first = null;
            int id = pgo.photonView ? pgo.photonView.ViewID : -1;
            // Loops over a copy, so the loop is not affected if releasing changes playerGrabbing.
            foreach (var g in new List<PhysGrabber>(pgo.playerGrabbing))
            {
                if (!g) continue;
                if (!first && Valid(g.playerAvatar)) first = g.playerAvatar;
                // Multiplayer releases through the grabber's networked release, and single player
                // overrides the grab locally.
                if (SemiFunc.IsMultiplayer()) g.ReleaseObject(id, 1.5f);
                else g.OverrideGrabRelease(id, 1.5f);
            }
            return first;
        }

        static readonly RaycastHit[] rayBuf = new RaycastHit[32];

        /// <summary>
        /// Closest thing on the mask between a and b, triggers ignored. Enemy bodies are always skipped,
        /// hitting a mesh's back face counts too, and the hit's normal is flipped to face the sender.
        /// NonAlloc on purpose: a shared buffer avoids allocating on every call.
        /// </summary>
        public static bool Linecast(Vector3 a, Vector3 b, int mask, out RaycastHit hit)
        {
            var d = b - a;
            float len = d.magnitude;
            // A segment shorter than 0.0001 reports no hit, because the direction cannot be
            // normalised.
            if (len < 0.0001f) { hit = default(RaycastHit); return false; }
            return Raycast(a, d / len, len, mask, out hit);
        }

        /// Linecast for occlusion only, the hit is discarded.
        public static bool Blocked(Vector3 a, Vector3 b, int mask)
        {
            return Linecast(a, b, mask, out _);
        }

        public static bool Raycast(Vector3 o, Vector3 dir, float max, int mask, out RaycastHit hit)
        {
            hit = default(RaycastHit);
            int n;
            // Back-face hits are switched on only for this query, and the old setting is restored
            // in finally even if the raycast throws.
            bool was = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try { n = Physics.RaycastNonAlloc(o, dir, rayBuf, max, mask, QueryTriggerInteraction.Ignore); }
            finally { Physics.queriesHitBackfaces = was; }
            float best = float.MaxValue;
            bool found = false;
            for (int i = 0; i < n; i++)
            {
                var h = rayBuf[i];
                // RaycastNonAlloc returns hits in no particular order, so the nearest one is
                // picked by hand, skipping any collider under an EnemyRigidbody.
                if (!h.collider || h.distance >= best) continue;
                if (h.collider.GetComponentInParent<EnemyRigidbody>()) continue;
                best = h.distance; hit = h; found = true;
            }
            // A back-face hit has a normal pointing along the ray, so it is flipped to face the
            // ray's origin.
            if (found && Vector3.Dot(hit.normal, dir) > 0) hit.normal = -hit.normal;
            return found;
        }

        public static bool InSafeRoom(Vector3 p)
        {
            // Searches all layers and includes triggers, so room volumes are found. Any truck or
            // extraction volume within 0.25 of the point counts as safe.
            foreach (var c in Physics.OverlapSphere(p, 0.25f, ~0, QueryTriggerInteraction.Collide))
            {
                if (!c) continue;
                var rv = c.GetComponentInParent<RoomVolume>();
                if (rv && (rv.Truck || rv.Extraction)) return true;
            }
            return false;
        }
    }
}
