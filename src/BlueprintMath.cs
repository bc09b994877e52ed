using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.Blueprints
{
    /// <summary>
    /// Limits, geometry and cost rules, free of the engine. Rotations follow the engine's
    /// convention: a positive yaw turns +X towards -Z.
    /// </summary>
    internal static class BlueprintMath
    {
        private const int CenterMaxLength = 80;

        // NaN fails both comparisons and so becomes the lower bound.
        private static float Clamp(float value, float min, float max) { return value >= min ? (value <= max ? value : max) : min; }
        private static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }

        public static float ClampRadius(float radius) { return Clamp(radius, 1f, 64f); }
        public static int ClampCaptureMax(int pieces) { return Clamp(pieces, 1, 5000); }
        public static int ClampPreviewMax(int pieces) { return Clamp(pieces, 1, 2000); }
        public static int ClampPerFrame(int pieces) { return Clamp(pieces, 1, 100); }

        /// <summary>
        /// The middle of the pieces across the ground, at the height of the lowest, so a placed
        /// blueprint stands on the aim point.
        /// </summary>
        public static BpVec AnchorFrom(IList<BpVec> positions)
        {
            return new BpVec((positions.Min(p => p.X) + positions.Max(p => p.X)) / 2f, positions.Min(p => p.Y),
                (positions.Min(p => p.Z) + positions.Max(p => p.Z)) / 2f);
        }

        /// <summary>
        /// Indexes from the lowest position to the highest; ties keep their order.
        /// </summary>
        public static List<int> BottomToTop(IList<BpVec> positions)
        {
            return Enumerable.Range(0, positions.Count).OrderBy(i => positions[i].Y).ToList();
        }

        public static List<BlueprintPiece> SortedBottomUp(IReadOnlyList<BlueprintPiece> pieces)
        {
            return BottomToTop(pieces.Select(p => p.Position).ToList()).Select(i => pieces[i]).ToList();
        }

        public static BpPose ToRelative(BpVec anchor, BpVec position, BpQuat rotation)
        {
            return new BpPose(new BpVec(position.X - anchor.X, position.Y - anchor.Y, position.Z - anchor.Z), Normalize(rotation));
        }

        /// <summary>
        /// Turns the blueprint by the yaw about the vertical axis through the anchor.
        /// </summary>
        public static BpPose ToWorld(BpVec anchor, float yawDegrees, BpVec position, BpQuat rotation)
        {
            double half = yawDegrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half), c = (float)Math.Cos(half);
            // sin and cos of the whole yaw, from the half angle.
            float sin = 2f * s * c, cos = c * c - s * s;
            var world = new BpVec(anchor.X + position.X * cos + position.Z * sin, anchor.Y + position.Y, anchor.Z - position.X * sin + position.Z * cos);
            var q = Normalize(rotation);
            // The yaw (0, s, 0, c) times the piece's own rotation.
            var turned = new BpQuat(c * q.X + s * q.Z, c * q.Y + s * q.W, c * q.Z - s * q.X, c * q.W - s * q.Y);
            return new BpPose(world, turned);
        }

        public static BpQuat Normalize(BpQuat q)
        {
            float length = (float)Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W);
            if (!float.IsFinite(length) || length < 1e-6f) return new BpQuat(0f, 0f, 0f, 1f);
            return new BpQuat(q.X / length, q.Y / length, q.Z / length, q.W / length);
        }

        public static void AddLine(List<KeyValuePair<string, int>> lines, string item, int amount)
        {
            int at = lines.FindIndex(l => l.Key == item);
            if (at < 0) lines.Add(new KeyValuePair<string, int>(item, amount));
            else lines[at] = new KeyValuePair<string, int>(item, lines[at].Value + amount);
        }

        public static List<KeyValuePair<string, int>> SumCost(IEnumerable<KeyValuePair<string, int>> lines)
        {
            var sum = new List<KeyValuePair<string, int>>();
            foreach (var line in lines) AddLine(sum, line.Key, line.Value);
            return sum;
        }

        /// <summary>
        /// Each item that the inventory has too little of, with how many are lacking.
        /// </summary>
        public static List<KeyValuePair<string, int>> Missing(List<KeyValuePair<string, int>> need, Func<string, int> have)
        {
            var missing = new List<KeyValuePair<string, int>>();
            foreach (var line in need)
            {
                int lacking = line.Value - have(line.Key);
                if (lacking > 0) missing.Add(new KeyValuePair<string, int>(line.Key, lacking));
            }
            return missing;
        }

        public static int FirstShort(List<KeyValuePair<string, int>> cost, Func<string, int> have)
        {
            return cost.FindIndex(l => have(l.Key) < l.Value);
        }

        /// <summary>
        /// Largest amount first, then by item.
        /// </summary>
        public static List<KeyValuePair<string, int>> Ordered(List<KeyValuePair<string, int>> lines)
        {
            return lines.OrderByDescending(l => l.Value).ThenBy(l => l.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// For example, "12 Wood, 4 Stone and 2 more".
        /// </summary>
        public static string Describe(List<KeyValuePair<string, int>> lines, int max, Func<string, string> displayName)
        {
            string text = string.Join(", ", lines.Take(max).Select(l => l.Value + " " + displayName(l.Key)));
            return lines.Count > max ? text + " and " + (lines.Count - max) + " more" : text;
        }

        public static bool FitsCenter(string text)
        {
            return text.Length <= CenterMaxLength;
        }
    }
}
