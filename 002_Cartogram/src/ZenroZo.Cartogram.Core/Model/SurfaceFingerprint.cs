using System;

namespace ZenroZo.Cartogram.Core.Model
{
    /// <summary>
    /// A cheap, approximate fingerprint of a surface: triangle and vertex counts and the
    /// elevation range. Two fingerprints that differ tell that the surface has changed.
    /// </summary>
    internal sealed class SurfaceFingerprint
    {
        public string Name;
        public int TriangleCount;
        public int VertexCount;
        public double MinElevation;
        public double MaxElevation;

        /// <summary>
        /// Name is not compared, and elevations match within 1e-6. Equal fingerprints do not prove
        /// a surface is unchanged. Only a difference shows a change.
        /// </summary>
        public bool SameAs(SurfaceFingerprint other)
        {
            if (other == null)
            {
                return false;
            }

            return TriangleCount == other.TriangleCount &&
                   VertexCount == other.VertexCount &&
                   Math.Abs(MinElevation - other.MinElevation) < 1.0e-6 &&
                   Math.Abs(MaxElevation - other.MaxElevation) < 1.0e-6;
        }
    }
}
