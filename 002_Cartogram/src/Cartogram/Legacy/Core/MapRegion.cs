using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Model;
using Resources;

namespace Cartogram2
{
    internal sealed class MapRegion
    {
        public const int DefaultPrecision = 7;

        public Fingerprint PrimaryBoundary;

        public Fingerprint SecondaryBoundary;

        public double MinX;

        public double MinY;

        public double Margin;

        public global::Cartogram.Channel Layer;

        public Offset2D Origin;

        public int DigitCount = 7;

        public string Identifier = Guid.NewGuid().ToString(StringTable.GetString356());

        public string Name = StringTable.GetString48();

        public string Code = StringTable.GetString7();

        public string Group = StringTable.GetString7();

        public string Key = StringTable.GetString7();

        public double CellWidth = 20.0;

        public double CellHeight = 20.0;

        public int Level = -1;

        public double Ratio = 0.25;

        public double MaxX;

        public double MinXBound;

        public double Height;

        public double Depth;

        public double OffsetX;

        public double OffsetY;

        public double Scale;

        public int Rank;

        public double Width
        {
            get { return MaxX - MinXBound; }
        }

        public StyleSettings Style = DefaultStyles.CreateDefault();

        public List<global::Cartogram.Point2D[]> OuterRings = new List<global::Cartogram.Point2D[]>();

        public List<global::Cartogram.Point2D[]> InnerRings = new List<global::Cartogram.Point2D[]>();

        public List<global::Cartogram.Point2D[]> Holes = new List<global::Cartogram.Point2D[]>();

        public List<MapBounds> Children = new List<MapBounds>();

        public List<GridCell> Cells = new List<GridCell>();

    }
}
