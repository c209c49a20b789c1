using System;

namespace SeaDragon.Core
{
    /// <summary>A point in the server's frame: X and Z on the water, Y the height.</summary>
    public struct Vec
    {
        public double X, Y, Z;
        public Vec(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static double DistXZ(Vec a, Vec b)
        {
            double dx = a.X - b.X, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        public override string ToString() => string.Format("({0:0}, {1:0}, {2:0})", X, Y, Z);
    }

    /// <summary>The heights and distances the flight plan works with, checkable without a world.</summary>
    public sealed class FlightNumbers
    {
        public double Height = 18;
        public double PassRadius = 12;
        public double LeaveDistance = 250;
        public double Water = 30;
    }

    public static class FlightPlan
    {
        /// <summary>The spawn point: out along the approach line at flight height.</summary>
        public static Vec StartPoint(Vec anchor, double angle, double distance, FlightNumbers n)
        {
            // Height is water plus flight height whatever the anchor's height is. The angle is in
            // radians, from +X towards +Z.
            return new Vec(anchor.X + distance * Math.Cos(angle), n.Water + n.Height, anchor.Z + distance * Math.Sin(angle));
        }

        public static Vec Above(Vec anchor, FlightNumbers n)
        {
            // The higher of the anchor and the water is used, so the dragon stays Height above a
            // ship or the sea.
            return new Vec(anchor.X, Math.Max(anchor.Y, n.Water) + n.Height, anchor.Z);
        }

        /// <summary>The moment to stop repeating: the dragon is ON the anchor, not merely facing it.</summary>
        public static bool Passed(Vec pos, Vec anchor, FlightNumbers n) => Vec.DistXZ(pos, anchor) <= n.PassRadius;

        /// <summary>Where to fly on once it has passed: onward along the approach line, not back along it.</summary>
        public static Vec Exit(Vec start, Vec anchor, Vec pos, FlightNumbers n)
        {
            double dx = anchor.X - start.X, dz = anchor.Z - start.Z;
            // Under 1 m between spawn and anchor leaves no approach line, so the direction from
            // the anchor to the dragon is used.
            if (dx * dx + dz * dz < 1) { dx = pos.X - anchor.X; dz = pos.Z - anchor.Z; }   // spawn ON the anchor
            return Away(anchor, dx, dz, n);
        }

        /// <summary>Straight away from the anchor, on the side where the dragon is.</summary>
        public static Vec Flee(Vec pos, Vec anchor, FlightNumbers n) => Away(anchor, pos.X - anchor.X, pos.Z - anchor.Z, n);

        private static Vec Away(Vec from, double dx, double dz, FlightNumbers n)
        {
            double len = Math.Sqrt(dx * dx + dz * dz);
            // A zero direction falls back to +X, so the exit point is always defined.
            if (len < 1e-3) { dx = 1; dz = 0; len = 1; }
            // The exit is LeaveDistance out and 10 above flight height. For example, Water 30 and
            // Height 18 give Y 58.
            return new Vec(from.X + dx / len * n.LeaveDistance, n.Water + n.Height + 10, from.Z + dz / len * n.LeaveDistance);
        }

        public static Vec Target(DragonMode mode, int phase, Vec anchor, Vec exit, FlightNumbers n)
        {
            // Only flyby phase 0 heads above the anchor; every other mode and phase heads for
            // the exit.
            return mode == DragonMode.Flyby && phase == 0 ? Above(anchor, n) : exit;
        }

        public static bool Done(DragonMode mode, int phase, Vec pos, Vec anchor, Vec exit, FlightNumbers n)
        {
            bool leaving = mode == DragonMode.Leaving || (mode == DragonMode.Flyby && phase == 1);
            // A leaving flight is done within 15 m of either limit: far from the anchor or near
            // the exit. Other modes never finish here.
            return leaving && (Vec.DistXZ(pos, anchor) >= n.LeaveDistance - 15 || Vec.DistXZ(pos, exit) <= 15);
        }

        /// <summary>One frame of gliding: straight at the target, at most <paramref name="speed"/> m/s
        /// for <paramref name="dt"/> seconds, never past the target.</summary>
        public static Vec Glide(Vec pos, Vec target, double speed, double dt)
        {
            double dx = target.X - pos.X, dy = target.Y - pos.Y, dz = target.Z - pos.Z;
            double dist = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            double step = Math.Max(0, speed * dt);
            // Snapping to the target stops overshoot and avoids dividing by a near-zero distance.
            // A negative speed or dt gives step 0, so no movement.
            if (dist <= step || dist < 1e-6) return target;
            return new Vec(pos.X + dx / dist * step, pos.Y + dy / dist * step, pos.Z + dz / dist * step);
        }

        /// <summary>Yaw in degrees from a to b, measured from +Z towards +X.</summary>
        public static double Yaw(Vec a, Vec b) => Math.Atan2(b.X - a.X, b.Z - a.Z) * 180.0 / Math.PI;
    }
}
