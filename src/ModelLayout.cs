using UnityEngine;

namespace Pince
{
    /// What each part of the model is, and what connects to what.
    internal static class ModelLayout
    {
        /// Of the final model, in its own units.
        public const float RailY = 0.445f;
        public const float CeilingY = 0.535f;
        /// <summary>
        /// Cable, head and prong pivots in Pivots sit at these heights.
        /// </summary>
        public const float CableTopY = -0.14f;
        public const float HeadRestY = -0.49f;
        /// <summary>
        /// Prongs sit 0.074 from the axis, 120 degrees apart: 0.074 × cos 30° ≈ 0.06409 and 0.074 ×
        /// sin 30° = 0.037.
        /// </summary>
        public const float ProngY = -0.61f;

        public static readonly string[] Parts =
            { "carriage", "cable", "head", "prong0", "prong1", "prong2", "rail", "chute" };
        /// <summary>
        /// Matched to Parts by index; an empty string means no parent.
        /// </summary>
        public static readonly string[] Parents =
            { "", "carriage", "carriage", "head", "head", "head", "", "" };

        /// Where each part turns about.
        public static readonly Vector3[] Pivots =
        {
            new Vector3(0f, 0f, 0f),        // carriage
            new Vector3(0f, CableTopY, 0f),    // cable
            new Vector3(0f, HeadRestY, 0f),    // head
            new Vector3(0f, ProngY, 0.074f),
            new Vector3(0.06409f, ProngY, -0.037f),
            new Vector3(-0.06409f, ProngY, -0.037f),
            new Vector3(0f, 0f, 0f),        // rail
            new Vector3(0f, 0f, 0f),        // chute
        };

        /// The two parts that have no parent.
        public static readonly string[] Detached = { "rail", "chute" };
    }
}
