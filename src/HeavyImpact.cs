using Photon.Pun;
using UnityEngine;

namespace Mannequin
{
    /// <summary>
    /// Reports heavy hits by grabbable props to its owner, and optionally slams against static geometry.
    /// Players and enemies are never reported.
    /// </summary>
    public class HeavyImpact : MonoBehaviour
    {
        internal IHeavyHit ai;
        internal static float MinMass = 2f, MinSpeed = 4f, SlamSpeed = 0f;

        void OnCollisionEnter(Collision c)
        {
            // Only the host evaluates hits, so each one is reported once.
            if (ai == null || !SemiFunc.IsMasterClientOrSingleplayer()) return; // host only
            var rb = c.rigidbody;
            // No rigidbody or a kinematic one means static geometry.
            if (rb == null || rb.isKinematic)
            {
                // SlamSpeed 0 or less turns slams off.
                if (SlamSpeed <= 0) return; // bounce-off slams are off by default
                // environment: hard enough => slam
                var slam = ai as ISlamHit;
                // Needs an armed ISlamHit owner; touching players never slams.
                if (slam == null || !slam.SlamArmed || c.collider.GetComponentInParent<PlayerAvatar>()) return;
                float sv = c.relativeVelocity.magnitude; if (sv < SlamSpeed) return;
                slam.SlamHit(sv, c.contactCount > 0 ? c.GetContact(0).point : transform.position);
                return;
            }
            var pgo = rb.GetComponent<PhysGrabObject>();
            // Only grabbable props count, never players or enemies.
            if (pgo == null || rb.GetComponent<PlayerAvatar>() || rb.GetComponentInParent<EnemyParent>()) return;
            float v = c.relativeVelocity.magnitude;
            // Both thresholds must pass: a 3 kg prop at 5 m/s counts, a 1.5 kg prop does not.
            if (rb.mass < MinMass || v < MinSpeed) return;
            // Reports the first contact point, or this object's position if there is none.
            ai.HeavyHit(pgo, v, c.contactCount > 0 ? c.GetContact(0).point : transform.position);
        }
    }
}
