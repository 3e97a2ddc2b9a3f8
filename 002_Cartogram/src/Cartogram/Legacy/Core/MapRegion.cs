/*
 * Holds everything about one cartogram region: placement, surface and soil names, cell size,
 * computed fill and cut totals and areas, style, boundary and feature polylines, nodes and cells.
 * GridBuilder reads the cells and cell size, ExportRowMapper the names and volumes, and
 * SummaryFormatter the areas.
 */
using System;
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Model;
using Resources;

namespace Cartogram2
{
    internal sealed class MapRegion
    {
        public const int DefaultPrecision = 7;

        public Fingerprint FactFingerprint;

        public Fingerprint ProjectFingerprint;

        public double OriginX;

        public double OriginY;

        public double Rotation;

        public global::Cartogram.Channel Method;

        public Offset2D TableOffset;

        public int SchemaVersion = 7;

        /// <summary>
        /// Each new instance gets a fresh GUID string, so regions built by the constructor get
        /// different identifiers.
        /// </summary>
        public string Identifier = Guid.NewGuid().ToString(StringTable.GetString356());

        public string Name = StringTable.GetString48();

        public string SoilName = StringTable.GetString7();

        public string FactSurfaceName = StringTable.GetString7();

        public string ProjectSurfaceName = StringTable.GetString7();

        public double CellWidth = 20.0;

        public double CellHeight = 20.0;

        public int RoundDigits = -1;

        public double MergeThreshold = 0.25;

        public double TotalFillVolume;

        public double TotalCutVolume;

        public double TotalFillArea;

        public double TotalCutArea;

        public double UncoveredArea;

        public double UnionArea;

        public double IntersectionArea;

        public int DiscardedCells;

        /// <summary>
        /// Fill minus cut: fill 120 and cut 80 give 40. The result is negative when cut exceeds
        /// fill.
        /// </summary>
        public double NetVolume
        {
            get { return TotalFillVolume - TotalCutVolume; }
        }

        /// <summary>
        /// Each region starts with its own default style object.
        /// </summary>
        public StyleSettings Style = DefaultStyles.CreateDefault();

        public List<global::Cartogram.Point2D[]> OuterRings = new List<global::Cartogram.Point2D[]>();

        public List<global::Cartogram.Point2D[]> InnerRings = new List<global::Cartogram.Point2D[]>();

        public List<global::Cartogram.Point2D[]> FeatureLines = new List<global::Cartogram.Point2D[]>();

        public List<MapBounds> Nodes = new List<MapBounds>();

        public List<GridCell> Cells = new List<GridCell>();

    }
}
