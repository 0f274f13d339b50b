using UnityEngine;

namespace Mannequin
{
    // Line of sight and striking reach between the mannequin and players.
    internal static class Reach
    {
        /// <summary>
        /// Grabbable objects lighter than this never block sight or a strike.
        /// </summary>
        internal const float HeavyMass = 4f;
        internal const float UnreachableNear = 3f;
        internal const float UnreachableTime = 3f;

        /// <summary>
        /// These static buffers are reused on every call. A ray stops collecting after 32 hits, and
        /// the rest are not checked.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Points always returns this same array, so its contents are overwritten by the next call.
        /// </summary>
        private static readonly Vector3[] pts = new Vector3[3];
        private static int mask;

        /// <summary>
        /// A mask of 0 means it has not been computed yet. If none of the layers exist, it is
        /// looked up again on every call.
        /// </summary>
        private static int Mask => mask != 0
            ? mask
            : mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

        // Where the eyes are. The local player reads the camera; a tumbling player is carried by
        // the tumble body, not by the avatar's feet.
        internal static Vector3 Eye(PlayerAvatar p)
        {
            if (p.tumble && p.tumble.isTumbling) return p.tumble.transform.position + Vector3.up * 0.2f;
            if (p.isLocal)
            {
                var cam = Camera.main;
                if (cam) return cam.transform.position;
                if (p.localCamera) return p.localCamera.transform.position;
            }
            else if (p.clientCameraPosition != Vector3.zero) return p.clientCameraPosition;
            return p.transform.position + Vector3.up * (p.isCrouching ? 0.9f : 1.5f);
        }

        // Sight of a player counts when any point of them is open: the eyes, a point between them
        // and the body, or the body itself.
        internal static Vector3[] Points(PlayerAvatar p)
        {
            var body = p.tumble && p.tumble.isTumbling ? p.tumble.transform.position - Vector3.up * 0.2f : p.transform.position;
            var eye = Eye(p);
            // An eye point below the body or far off from it is not trusted: use a standing
            // height instead.
            if (eye.y < body.y + 0.3f || (eye - body).magnitude > 3f) eye = body + Vector3.up * 1.5f;
            pts[0] = eye; // head first
            // This point lies 55% of the way from the body up to the eye.
            pts[1] = Vector3.Lerp(body, eye, 0.55f);
            pts[2] = body + Vector3.up * 0.25f;
            return pts;
        }

        // Whether something solid lies between a and b. Static and kinematic colliders block;
        // enemies, players and loose dynamic bodies do not. A grabbable object blocks only when it
        // is heavy, not held by a player, not a tumbling player and not exempted by `ignore`.
        internal static bool Solid(Vector3 a, Vector3 b, System.Func<PhysGrabObject, bool> ignore = null)
        {
            var d = b - a;
            var len = d.magnitude;
            // Points less than 2 cm apart are never blocked.
            if (len < 0.02f) return false;
            // Hit back faces too, so a line that starts inside a mesh still finds it.
            int n;
            // The global setting is restored in finally, so other physics queries never see it
            // changed, even if the raycast throws.
            var prev = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            try
            {
                n = Physics.RaycastNonAlloc(a, d / len, hits, len, Mask, QueryTriggerInteraction.Ignore);
            }
            finally { Physics.queriesHitBackfaces = prev; }
            for (int i = 0; i < n; i++)
            {
                var h = hits[i].collider;
                if (!h || h.GetComponentInParent<EnemyRigidbody>() || h.GetComponentInParent<PlayerAvatar>()) continue;
                var pgo = h.GetComponentInParent<PhysGrabObject>();
                // Loose dynamic bodies with no grab object are skipped, while kinematic ones still
                // block.
                if (!pgo && h.attachedRigidbody && !h.attachedRigidbody.isKinematic) continue;
                if (pgo && pgo.GetComponent<PlayerTumble>()) continue;
                // Light, held or exempted objects do not block.
                if (pgo && (!pgo.rb || pgo.rb.mass < HeavyMass || pgo.playerGrabbing.Count > 0
                    || (ignore != null && ignore(pgo)))) continue;
                return true;
            }
            return false;
        }

        internal static bool Sees(Vector3 from, PlayerAvatar p, System.Func<PhysGrabObject, bool> ignore = null)
        {
            var pp = Points(p);
            // The head is tested first, so an open line to it returns without casting to the other
            // points.
            for (int i = 0; i < pp.Length; i++) if (!Solid(from, pp[i], ignore)) return true;
            return false;
        }

        // Same points, but only those within range.
        internal static bool CanStrike(Vector3 from, PlayerAvatar p, float range, System.Func<PhysGrabObject, bool> ignore = null)
        {
            var pp = Points(p);
            for (int i = 0; i < pp.Length; i++)
                if ((pp[i] - from).magnitude <= range && !Solid(from, pp[i], ignore)) return true;
            return false;
        }
    }
}
