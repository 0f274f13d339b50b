using UnityEngine;

namespace Mannequin
{
    // Build details shared by the mesh-export helper tools and the runtime builder so both agree.
    internal static class ModelLayout
    {
        public const float Height = 1.9f;

        // Hierarchy: pelvis -> torso -> {head, arms}, pelvis -> {legs}.
        public static readonly string[] Parts =
        {
            "pelvis",
            "torso",
            "head",
            "upperarm_l", "forearm_l", "hand_l",
            "upperarm_r", "forearm_r", "hand_r",
            "thigh_l", "shin_l", "foot_l",
            "thigh_r", "shin_r", "foot_r",
        };
        /// <summary>
        /// Parents runs parallel to Parts: entry i is the parent of Parts[i], and "" marks the
        /// root. Every parent comes before its children, so building in this order always finds the
        /// parent made.
        /// </summary>
        public static readonly string[] Parents =
        {
            "", "pelvis", "torso",
            "torso", "upperarm_l", "forearm_l",
            "torso", "upperarm_r", "forearm_r",
            "pelvis", "thigh_l", "shin_l",
            "pelvis", "thigh_r", "shin_r",
        };
        /// <summary>
        /// Joint positions in model space with the feet at y = 0, indexed like Parts. For example,
        /// shin_l at 0.51 lies between thigh_l at 0.915 and foot_l at 0.085.
        /// </summary>
        public static readonly Vector3[] Pivots =
        {
            new Vector3(0f, 0.98f, 0f),          // pelvis
            new Vector3(0f, 1.04f, 0f),          // torso
            new Vector3(0f, 1.53f, 0f),          // head
            new Vector3(-0.205f, 1.43f, 0f),     // upperarm_l
            new Vector3(-0.205f, 1.13f, 0f),     // forearm_l
            new Vector3(-0.205f, 0.87f, 0f),     // hand_l
            new Vector3(0.205f, 1.43f, 0f),      // upperarm_r
            new Vector3(0.205f, 1.13f, 0f),      // forearm_r
            new Vector3(0.205f, 0.87f, 0f),      // hand_r
            new Vector3(-0.095f, 0.915f, 0f),    // thigh_l
            new Vector3(-0.095f, 0.51f, 0f),     // shin_l
            new Vector3(-0.095f, 0.085f, 0f),    // foot_l
            new Vector3(0.095f, 0.915f, 0f),     // thigh_r
            new Vector3(0.095f, 0.51f, 0f),      // shin_r
            new Vector3(0.095f, 0.085f, 0f),     // foot_r
        };

        /// <summary>
        /// Empty, so every part stays in the jointed hierarchy.
        /// </summary>
        public static readonly string[] Detached = new string[0];
    }
}
