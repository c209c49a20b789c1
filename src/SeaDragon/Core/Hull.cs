using System;

namespace SeaDragon.Core
{
    public sealed class HullBox
    {
        public float CenterX, CenterZ, HalfX, HalfZ;
    }

    /// <summary>The boarding test, without the world: is a point within the height band over a hull
    /// and inside its rotated plan area, with a margin. Separated from the ship handling so it is checkable.</summary>
    public static class Hull
    {
        public const float Margin = 1.5f;
        public const float Below = -2f;
        public const float Above = 8f;

        public static readonly string[] ShipPrefabs = { "Karve", "VikingShip", "VikingShip_Ashlands" };

        /// <summary>dx,dz: offset from the ship; yawDegrees: its heading.</summary>
        public static bool OnBoard(HullBox hull, float dx, float dy, float dz, float yawDegrees)
        {
            // The height band is relative to the ship: from 2 m below to 8 m above.
            if (hull == null || dy < Below || dy > Above) return false;
            double r = yawDegrees * Math.PI / 180.0;
            double cos = Math.Cos(r), sin = Math.Sin(r);
            // This turns the world offset into the ship's own frame by its yaw before comparing
            // against the box.
            double localX = cos * dx - sin * dz, localZ = sin * dx + cos * dz;
            // Margin widens each side. For example, HalfX 2 accepts up to 3.5 from CenterX.
            return Math.Abs(localX - hull.CenterX) <= hull.HalfX + Margin
                && Math.Abs(localZ - hull.CenterZ) <= hull.HalfZ + Margin;
        }
    }
}
