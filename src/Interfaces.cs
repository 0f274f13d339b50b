/*
 * Two hit-receiver contracts: one takes the striking grabbed object, speed and point; the other
 * adds an armed flag.
 */
using UnityEngine;

namespace Mannequin
{
    internal interface IHeavyHit
    {
        void HeavyHit(PhysGrabObject by, float speed, Vector3 point);
    }

    internal interface ISlamHit
    {
        bool SlamArmed { get; }
        void SlamHit(float speed, Vector3 point);
    }
}
