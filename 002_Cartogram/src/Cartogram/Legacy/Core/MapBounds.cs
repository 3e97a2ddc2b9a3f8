/*
 * One grid node with its position, surveyed and project elevations, hole and label flags, and
 * corner offsets.
 */
using System;

namespace Cartogram2
{
    internal sealed class MapBounds
    {
        public double X;

        public double Y;

        public double FactElevation;

        public double ProjectElevation;

        public bool HasElevations;

        public bool IsHole;

        public Offset2D NorthWest;

        public Offset2D NorthEast;

        public Offset2D SouthWest;

        public Offset2D LabelOffset;

        public bool IsLabelHidden;

        /// <summary>
        /// Project minus fact: project 101.5 and fact 100.0 give 1.5.
        /// </summary>
        public double WorkElevation
        {
            get { return ProjectElevation - FactElevation; }
        }
    }
}
