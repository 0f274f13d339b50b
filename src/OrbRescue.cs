using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace Mannequin
{
    // A dead enemy's orb appears at CustomValuableSpawnTransform, falling back to the enemy's own
    // transform - which, for a body that has fallen over a pit, puts the orb into the void.
    // If the body has fallen over open air, the orb's spot gets an edge of solid floor instead.
    internal class OrbRescue : MonoBehaviour
    {
        /// <summary>
        /// NavMesh queries run every 0.1 s, about ten times a second, rather than every frame.
        /// </summary>
        private const float CheckEvery = 0.1f;
        /// <summary>
        /// The rescue spot is raised 0.6 m above the floor, and the same value limits how far floor
        /// past the rim may differ in height.
        /// </summary>
        private const float SpotHeight = 0.6f;

        private Enemy enemy;
        private Transform spot;
        private Vector3 safeFloor;
        private Vector3 rescue;
        private bool haveSafe;
        private bool overVoid;
        private bool warned;
        private float timer;

        internal static void Attach(Enemy e)
        {
            // A missing enemy, or one that already has an OrbRescue, is ignored, so attaching
            // twice adds no second component.
            if (!e || e.GetComponent<OrbRescue>()) return;
            var rescue = e.gameObject.AddComponent<OrbRescue>();
            rescue.enemy = e;
        }

        private Transform Body =>
            enemy.CenterTransform ? enemy.CenterTransform :
            enemy.HasRigidbody && enemy.Rigidbody ? enemy.Rigidbody.transform :
            enemy.transform;

        private void OnEnable()
        {
            // A pooled enemy comes back at its spawn point (at rest: nothing has moved it), so its
            // old safe floor could be well away from where it now stands.
            haveSafe = false;
            overVoid = false;
            timer = 0f;
        }

        private void OnDisable()
        {
            if (!overVoid || !enemy || !enemy.HasHealth || !enemy.Health || !enemy.Health.dead) return;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            Plugin.Log.LogInfo("[Mannequin] Killed over a pit: its orb appears on the edge, at " + rescue.ToString("F1"));
        }

        private void OnDestroy()
        {
            // Reset the spawn transform only when it is still ours.
            if (enemy && spot && enemy.CustomValuableSpawnTransform == spot) enemy.CustomValuableSpawnTransform = null;
            if (spot) Destroy(spot.gameObject);
        }

        private void LateUpdate()
        {
            if (!enemy || !SemiFunc.IsMasterClientOrSingleplayer()) return;
            // Once the enemy is dead the spot is no longer moved, so the orb appears at its last
            // position.
            if (enemy.HasHealth && enemy.Health && enemy.Health.dead) return;

            // The spot is created on first use, belongs to this component and is destroyed with it
            // in OnDestroy.
            if (!spot) spot = new GameObject("Mannequin orb spot").transform;
            if (enemy.CustomValuableSpawnTransform != spot)
            {
                // Someone else's spot: leave it alone.
                if (enemy.CustomValuableSpawnTransform && !warned)
                {
                    warned = true;
                    Plugin.Log.LogInfo("[Mannequin] Orb spot already set by something else: left alone.");
                }
                if (enemy.CustomValuableSpawnTransform) return;
                enemy.CustomValuableSpawnTransform = spot;
            }

            var body = Body.position;
            // The timer is reset to 0 on enable, so the first frame after it checks at once.
            if ((timer -= Time.deltaTime) <= 0f)
            {
                timer = CheckEvery;
                bool wasOverVoid = overVoid;
                Vector3 where;
                if (OverFloor(body, out where))
                {
                    safeFloor = where;
                    haveSafe = true;
                    overVoid = false;
                }
                else
                {
                    // A pit only counts while the body hangs over its rim, not once it has slid a
                    // long way down.
                    overVoid = haveSafe && body.y < safeFloor.y + 1.5f;
                }
                // Recomputed on the falling's first frame, so it sits on the nearest rim from
                // wherever it began to go.
                if (overVoid && !wasOverVoid) rescue = AwayFromEdge(safeFloor) + Vector3.up * SpotHeight;
            }

            // The spot stays on the rescue point while the body hangs over the void, and otherwise
            // follows the body.
            spot.position = overVoid ? rescue : body;
        }

        // A point past this rim, on safe floor. NavMesh.FindClosestEdge reports both the nearest
        // edge point and the boundary direction at it, so stepping along that direction from it
        // crosses the rim.
        private static Vector3 AwayFromEdge(Vector3 f)
        {
            NavMeshHit edge;
            // If there is no edge within 1.2 m, or the edge normal has no horizontal part, there
            // is no rim to cross and the last safe floor point is kept.
            if (!NavMesh.FindClosestEdge(f, out edge, NavMesh.AllAreas) || edge.distance > 1.2f) return f;
            var outward = edge.normal; outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f) return f;
            outward.Normalize();

            // Make no assumption about the normal's sign: look off each side and keep whatever
            // solid floor is there.
            foreach (float side in new[] { 1.0f, -1.0f })
            {
                NavMeshHit hit;
                // A candidate lies 1.2 m out from the edge and snaps to NavMesh within 0.5 m. It
                // must be within SpotHeight of the floor height and more than 0.9 m from the edge,
                // so it cannot be the rim point itself.
                if (NavMesh.SamplePosition(edge.position + outward * (1.2f * side), out hit, 0.5f, NavMesh.AllAreas)
                    && Mathf.Abs(hit.position.y - f.y) < SpotHeight
                    && (hit.position - edge.position).magnitude > 0.9f)
                    return hit.position;
            }
            return f;
        }

        // Within the NavMesh itself, close below the given point.
        private static bool OverFloor(Vector3 p, out Vector3 floor)
        {
            floor = p;
            NavMeshHit hit;
            if (!NavMesh.SamplePosition(p, out hit, 2.5f, NavMesh.AllAreas)) return false;
            var d = hit.position - p;
            // Floor counts only if it is within 0.75 m sideways, at most 0.5 m above and at most
            // 2.5 m below. With the body at y = 3, a hit at y = 1 passes (d.y = -2), but a hit at
            // y = 0 fails (d.y = -3).
            if (new Vector2(d.x, d.z).magnitude > 0.75f || d.y > 0.5f || d.y < -2.5f) return false;
            floor = hit.position;
            return true;
        }
    }
}
