/*
 * Converts a MapRegion to JSON text and back through plain DTO classes and System.Text.Json. It
 * also defines the style model those DTOs mirror, plus Fingerprint, a surface summary compared by
 * counts and areas. Serialize passes the region through one ToDto overload per nested type.
 * Deserialize rejects unreadable text or a SchemaVersion outside 1 to 7, then rebuilds the region
 * through the matching FromDto overloads. Style loading starts from DefaultStyles.CreateDefault
 * and overlays only the fields read for the stored version, after which the region is stamped
 * version 7. Many DTO properties carry short JsonPropertyName keys, and those keys are what the
 * JSON actually contains.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Cartogram2;
using Channel = Cartogram.Channel;
using RingPoint = Cartogram.Point2D;

namespace ZenroZo.Cartogram.Core.Model
{
    /// <summary>
    /// Drawing attributes of one layer: a layer name, a color index, a linetype name and a line
    /// weight. A new instance starts with color index 7 and line weight -3, and takes its name and
    /// linetype from the string table. DefaultStyles.CreateDefault replaces all four values for
    /// every layer it builds.
    /// </summary>
    sealed class LayerStyle
    {
        public string LayerName { get; set; }
        public short ColorIndex { get; set; }
        public string Linetype { get; set; }
        public short LineWeight { get; set; }

        public LayerStyle()
        {
            LayerName = Resources.StringTable.GetString7();
            ColorIndex = 7;
            Linetype = Resources.StringTable.GetString366();
            LineWeight = -3;
        }

        /// <summary>
        /// Returns a separate instance with the same four values; since strings are immutable,
        /// later edits to either instance do not reach the other.
        /// </summary>
        public LayerStyle Clone()
        {
            return new LayerStyle
            {
                LayerName = LayerName,
                ColorIndex = ColorIndex,
                Linetype = Linetype,
                LineWeight = LineWeight,
            };
        }
    }

    /// <summary>
    /// Every display option of a region in one object: one LayerStyle per drawn element, text
    /// heights in millimetres, decimal digit counts, visibility and hatch switches, hatch pattern
    /// parameters, overlay transparency, plot scale and layout tuning values. ModelJson maps it
    /// property for property onto StyleDto, which adds only a LayoutV2 flag.
    /// </summary>
    sealed class StyleSettings
    {
        public string Name { get; set; }
        public LayerStyle Grid { get; set; }
        public LayerStyle Nodes { get; set; }

        public LayerStyle ProjectElevation { get; set; }
        public LayerStyle FactElevation { get; set; }
        public LayerStyle WorkElevation { get; set; }
        public short WorkCutColorIndex { get; set; }

        public LayerStyle Volumes { get; set; }
        public LayerStyle ZeroLine { get; set; }
        public LayerStyle Contour { get; set; }

        public LayerStyle FillHatch { get; set; }
        public LayerStyle CutHatch { get; set; }

        public LayerStyle FillOverlay { get; set; }
        public LayerStyle CutOverlay { get; set; }
        public double OverlayTransparencyPercent { get; set; }

        public double ElevationHeightMm { get; set; }
        public double VolumeHeightMm { get; set; }

        public int ElevationDigits { get; set; }
        public int VolumeDigits { get; set; }

        public bool ShowPlusForWork { get; set; }
        public bool ShowAreas { get; set; }
        public bool ShowCellNumber { get; set; }
        public bool ShowVolumes { get; set; }
        public bool HatchCut { get; set; }
        public bool HatchFill { get; set; }

        public string CutHatchPattern { get; set; }
        public double CutHatchScaleMm { get; set; }
        public double CutHatchAngleDeg { get; set; }
        public string FillHatchPattern { get; set; }
        public double FillHatchScaleMm { get; set; }
        public double FillHatchAngleDeg { get; set; }

        public bool HatchOverlayEnabled { get; set; }

        public double PlotScale { get; set; }

        public bool AutoLayout { get; set; }
        public int LayoutIterations { get; set; }
        public double MaxShiftFactor { get; set; }
        public bool AutoRecalculate { get; set; }

        /// <summary>
        /// DefaultStyles.CreateDefault assigns every property in its object initializer, so an
        /// instance it returns keeps none of these values. Values not set here stay at their type
        /// defaults, for example VolumeDigits 0, AutoLayout false, null hatch pattern names and
        /// OverlayTransparencyPercent 0. Each layer property gets its own LayerStyle, so no two
        /// share an instance.
        /// </summary>
        public StyleSettings()
        {
            Name = Resources.StringTable.GetString189();
            Grid = new LayerStyle();
            Nodes = new LayerStyle();
            ProjectElevation = new LayerStyle();
            FactElevation = new LayerStyle();
            WorkElevation = new LayerStyle();
            Volumes = new LayerStyle();
            ZeroLine = new LayerStyle();
            Contour = new LayerStyle();
            FillHatch = new LayerStyle();
            CutHatch = new LayerStyle();
            FillOverlay = new LayerStyle();
            CutOverlay = new LayerStyle();
            ElevationHeightMm = 2.5;
            VolumeHeightMm = 3.5;
            ElevationDigits = 2;
            ShowPlusForWork = true;
            ShowCellNumber = true;
            ShowVolumes = true;
            HatchCut = true;
            PlotScale = 500;
            AutoLayout = false;
            LayoutIterations = 24;
            MaxShiftFactor = 0.5;
        }

        /// <summary>
        /// MemberwiseClone copies all numbers, flags and string references, and the twelve
        /// LayerStyle properties are then cloned one by one. This way, editing a layer of the copy
        /// leaves the original untouched. A LayerStyle property added to the class needs its own
        /// line here, or the copy would share it. A null layer property makes this throw
        /// NullReferenceException.
        /// </summary>
        public StyleSettings Clone()
        {
            var clone = (StyleSettings)MemberwiseClone();
            clone.Grid = Grid.Clone();
            clone.Nodes = Nodes.Clone();
            clone.ProjectElevation = ProjectElevation.Clone();
            clone.FactElevation = FactElevation.Clone();
            clone.WorkElevation = WorkElevation.Clone();
            clone.Volumes = Volumes.Clone();
            clone.ZeroLine = ZeroLine.Clone();
            clone.Contour = Contour.Clone();
            clone.FillHatch = FillHatch.Clone();
            clone.CutHatch = CutHatch.Clone();
            clone.FillOverlay = FillOverlay.Clone();
            clone.CutOverlay = CutOverlay.Clone();
            return clone;
        }
    }
}

namespace Cartogram2
{
    /// <summary>
    /// Summary of a surface, used to tell whether two surfaces are the same: triangle and vertex
    /// counts plus a smallest and a largest area. ModelJson stores these under the keys Tri, Vert,
    /// Min and Max.
    /// </summary>
    sealed class Fingerprint
    {
        public string Name;
        public int TriangleCount;
        public int VertexCount;
        public double MinArea;
        public double MaxArea;

        /// <summary>
        /// Name is not compared. The counts must be equal and each area must differ by less than
        /// 1e-06 in absolute terms, so MinArea 4.0000004 matches 4.0 but 4.000002 does not. A null
        /// other gives false.
        /// </summary>
        public bool Matches(Fingerprint other)
        {
            if (other == null) return false;
            return TriangleCount == other.TriangleCount
                && VertexCount == other.VertexCount
                && Math.Abs(MinArea - other.MinArea) < 1e-06
                && Math.Abs(MaxArea - other.MaxArea) < 1e-06;
        }
    }
}

namespace ZenroZo.Cartogram.Core.Model
{
    static class ModelJson
    {
        /// <summary>
        /// A 2D displacement. The Offset2D helpers turn a null offset into JSON null and back into
        /// null, so a missing offset survives a round trip.
        /// </summary>
        public sealed class OffsetDto
        {
            public double Dx { get; set; }
            public double Dy { get; set; }
        }

        /// <summary>
        /// Stores one ring or line as two parallel coordinate lists, with X and Y values at
        /// matching indices, instead of a list of point objects.
        /// </summary>
        public sealed class RingDto
        {
            public List<double> Xs { get; set; }
            public List<double> Ys { get; set; }
        }

        /// <summary>
        /// One grid node. ToDto and FromDto pair these properties with MapBounds properties of
        /// other names: Elevation with FactElevation, Weight with ProjectElevation, IsLocked with
        /// HasElevations, IsBoundary with IsHole, ProjectOffset with NorthWest, FactOffset with
        /// NorthEast, WorkOffset with SouthWest, NominalOffset with LabelOffset and IsSelected with
        /// IsLabelHidden. The short attribute keys are the stored names. Renaming them makes
        /// previously written JSON load with those values at their defaults.
        /// </summary>
        public sealed class NodeDto
        {
            public double X { get; set; }
            public double Y { get; set; }
            [JsonPropertyName("F")]
            public double Elevation { get; set; }
            [JsonPropertyName("P")]
            public double Weight { get; set; }
            [JsonPropertyName("D")]
            public bool IsLocked { get; set; }
            [JsonPropertyName("A")]
            public bool IsBoundary { get; set; }
            [JsonPropertyName("Po")]
            public OffsetDto ProjectOffset { get; set; }
            [JsonPropertyName("Fo")]
            public OffsetDto FactOffset { get; set; }
            [JsonPropertyName("Wo")]
            public OffsetDto WorkOffset { get; set; }
            [JsonPropertyName("No")]
            public OffsetDto NominalOffset { get; set; }
            [JsonPropertyName("H")]
            public bool IsSelected { get; set; }
        }

        /// <summary>
        /// One grid cell; IsHatched carries GridCell.IsLabelHidden. The key H also appears in
        /// NodeDto, which does no harm because keys only need to be unique within one object.
        /// </summary>
        public sealed class CellDto
        {
            [JsonPropertyName("N")]
            public int CellNumber { get; set; }
            public int Col { get; set; }
            public int Row { get; set; }
            [JsonPropertyName("Fv")]
            public double FillVolume { get; set; }
            [JsonPropertyName("Cv")]
            public double CutVolume { get; set; }
            [JsonPropertyName("Fa")]
            public double FillArea { get; set; }
            [JsonPropertyName("Ca")]
            public double CutArea { get; set; }
            [JsonPropertyName("Ax")]
            public double CentroidX { get; set; }
            [JsonPropertyName("Ay")]
            public double CentroidY { get; set; }
            [JsonPropertyName("Lo")]
            public OffsetDto LabelOffset { get; set; }
            [JsonPropertyName("H")]
            public bool IsHatched { get; set; }
        }

        /// <summary>
        /// No JsonPropertyName attributes are set, so the keys are the property names themselves.
        /// Tri, Vert, Min and Max carry TriangleCount, VertexCount, MinArea and MaxArea.
        /// </summary>
        public sealed class FingerprintDto
        {
            public string Name { get; set; }
            public int Tri { get; set; }
            public int Vert { get; set; }
            public double Min { get; set; }
            public double Max { get; set; }
        }

        /// <summary>
        /// A LayerStyle in stored form, with the one-letter keys L, C, T and W.
        /// </summary>
        public sealed class LayerDto
        {
            [JsonPropertyName("L")]
            public string LayerName { get; set; }
            [JsonPropertyName("C")]
            public short ColorIndex { get; set; }
            [JsonPropertyName("T")]
            public string Linetype { get; set; }
            [JsonPropertyName("W")]
            public short LineWeight { get; set; }
        }

        /// <summary>
        /// Mirrors StyleSettings property for property, plus LayoutV2, which ToDto always writes as
        /// true. On reading, a style whose JSON lacks LayoutV2 gets false, and FromDto then ignores
        /// the stored AutoLayout and turns auto layout on.
        /// </summary>
        public sealed class StyleDto
        {
            public string Name { get; set; }
            public LayerDto Grid { get; set; }
            public LayerDto Nodes { get; set; }
            public LayerDto ProjectElevation { get; set; }
            public LayerDto FactElevation { get; set; }
            public LayerDto WorkElevation { get; set; }
            public short WorkCutColorIndex { get; set; }
            public LayerDto Volumes { get; set; }
            public LayerDto ZeroLine { get; set; }
            public LayerDto Contour { get; set; }
            public LayerDto FillHatch { get; set; }
            public LayerDto CutHatch { get; set; }
            public LayerDto FillOverlay { get; set; }
            public LayerDto CutOverlay { get; set; }
            public double ElevationHeightMm { get; set; }
            public double VolumeHeightMm { get; set; }
            public int ElevationDigits { get; set; }
            public int VolumeDigits { get; set; }
            public bool ShowPlusForWork { get; set; }
            public bool ShowAreas { get; set; }
            public bool ShowCellNumber { get; set; }
            public bool ShowVolumes { get; set; }
            public bool HatchCut { get; set; }
            public bool HatchFill { get; set; }
            public string CutHatchPattern { get; set; }
            public double CutHatchScaleMm { get; set; }
            public double CutHatchAngleDeg { get; set; }
            public string FillHatchPattern { get; set; }
            public double FillHatchScaleMm { get; set; }
            public double FillHatchAngleDeg { get; set; }
            public bool HatchOverlayEnabled { get; set; }
            public double OverlayTransparencyPercent { get; set; }
            public double PlotScale { get; set; }
            public bool AutoLayout { get; set; }
            public bool LayoutV2 { get; set; }
            public int LayoutIterations { get; set; }
            public double MaxShiftFactor { get; set; }
            public bool AutoRecalculate { get; set; }
        }

        /// <summary>
        /// Root of the JSON. SchemaVersion selects which style fields FromDto reads, StepX and
        /// StepY carry the region's CellWidth and CellHeight, and Method holds the integer value of
        /// the Channel enum.
        /// </summary>
        public sealed class ModelDto
        {
            public int SchemaVersion { get; set; }
            public string Id { get; set; }
            public string Name { get; set; }
            public string SoilName { get; set; }
            public string FactSurfaceName { get; set; }
            public string ProjectSurfaceName { get; set; }
            public FingerprintDto FactFingerprint { get; set; }
            public FingerprintDto ProjectFingerprint { get; set; }
            public double OriginX { get; set; }
            public double OriginY { get; set; }
            public double StepX { get; set; }
            public double StepY { get; set; }
            public double Rotation { get; set; }
            public int Method { get; set; }
            public int RoundDigits { get; set; }
            public double MergeThreshold { get; set; }
            public List<RingDto> OuterRings { get; set; }
            public List<RingDto> InnerRings { get; set; }
            public List<RingDto> FeatureLines { get; set; }
            public List<NodeDto> Nodes { get; set; }
            public List<CellDto> Cells { get; set; }
            public double TotalFillVolume { get; set; }
            public double TotalCutVolume { get; set; }
            public double TotalFillArea { get; set; }
            public double TotalCutArea { get; set; }
            public double UncoveredArea { get; set; }
            public int DiscardedCells { get; set; }
            public StyleDto Style { get; set; }
            public OffsetDto TableOffset { get; set; }
        }

        /// <summary>
        /// Uses the default serializer options, so keys are the C# names or the attribute names
        /// exactly as written. The region and its Nodes, Cells, OuterRings, InnerRings and
        /// FeatureLines lists must not be null, because ToDto reads their Count without checks.
        /// </summary>
        public static string Serialize(MapRegion m)
        {
            return System.Text.Json.JsonSerializer.Serialize(ToDto(m));
        }

        /// <summary>
        /// Returns null instead of throwing in all of these cases: null or empty text, malformed
        /// JSON or JSON that does not fit the DTO types, the JSON literal null, and a SchemaVersion
        /// outside 1 to 7. A document without a SchemaVersion key reads it as 0 and is rejected,
        /// and one stamped 8 is rejected too.
        /// </summary>
        public static MapRegion Deserialize(string json)
        {
            if (string.IsNullOrEmpty(json)) return null;
            ModelDto dto;
            try
            {
                // With default options, keys match case-sensitively, unknown keys are ignored, and
                // missing keys leave the DTO property at 0, false or null. The FromDto overloads
                // deal with those defaults.
                dto = System.Text.Json.JsonSerializer.Deserialize<ModelDto>(json);
            }
            catch (Exception)
            {
                return null;
            }
            if (dto == null) return null;
            if (dto.SchemaVersion < 1 || dto.SchemaVersion > 7) return null;
            return FromDto(dto);
        }

        /// <summary>
        /// Copies scalar fields straight across and converts each nested object with the overload
        /// for its type. It then fills the node and cell lists, pre-sized to the source counts. The
        /// SchemaVersion written is the region's own value, which is 7 for any region produced by
        /// FromDto.
        /// </summary>
        private static ModelDto ToDto(MapRegion m)
        {
            var dto = new ModelDto
            {
                SchemaVersion = m.SchemaVersion,
                Id = m.Identifier,
                Name = m.Name,
                SoilName = m.SoilName,
                FactSurfaceName = m.FactSurfaceName,
                ProjectSurfaceName = m.ProjectSurfaceName,
                FactFingerprint = ToDto(m.FactFingerprint),
                ProjectFingerprint = ToDto(m.ProjectFingerprint),
                OriginX = m.OriginX,
                OriginY = m.OriginY,
                StepX = m.CellWidth,
                StepY = m.CellHeight,
                Rotation = m.Rotation,
                Method = (int)m.Method,
                RoundDigits = m.RoundDigits,
                MergeThreshold = m.MergeThreshold,
                TotalFillVolume = m.TotalFillVolume,
                TotalCutVolume = m.TotalCutVolume,
                TotalFillArea = m.TotalFillArea,
                TotalCutArea = m.TotalCutArea,
                UncoveredArea = m.UncoveredArea,
                DiscardedCells = m.DiscardedCells,
                Style = ToDto(m.Style),
                TableOffset = ToDto(m.TableOffset),
                OuterRings = ToDto(m.OuterRings),
                InnerRings = ToDto(m.InnerRings),
                FeatureLines = ToDto(m.FeatureLines),
                Nodes = new List<NodeDto>(m.Nodes.Count),
                Cells = new List<CellDto>(m.Cells.Count),
            };
            // Nodes keep their list order, and FromDto appends them in the same order, so node
            // indices survive a round trip.
            foreach (var n in m.Nodes)
            {
                dto.Nodes.Add(new NodeDto
                {
                    X = n.X, Y = n.Y, Elevation = n.FactElevation, Weight = n.ProjectElevation,
                    IsLocked = n.HasElevations, IsBoundary = n.IsHole,
                    ProjectOffset = ToDto(n.NorthWest),
                    FactOffset = ToDto(n.NorthEast),
                    WorkOffset = ToDto(n.SouthWest),
                    NominalOffset = ToDto(n.LabelOffset),
                    IsSelected = n.IsLabelHidden,
                });
            }
            // Cells keep their order and their CellNumber, which ModelMatcher.TransferAttributes
            // uses to pair cells between two regions.
            foreach (var c in m.Cells)
            {
                dto.Cells.Add(new CellDto
                {
                    CellNumber = c.CellNumber, Col = c.ColumnIndex, Row = c.RowIndex,
                    FillVolume = c.FillVolume, CutVolume = c.CutVolume,
                    FillArea = c.FillArea, CutArea = c.CutArea,
                    CentroidX = c.CentroidX,
                    CentroidY = c.CentroidY,
                    LabelOffset = ToDto(c.LabelOffset),
                    IsHatched = c.IsLabelHidden,
                });
            }
            return dto;
        }

        /// <summary>
        /// Creates the region with all scalar fields and nested objects in one initializer, then
        /// appends nodes and cells to the collections the new MapRegion already holds. A missing
        /// Nodes or Cells list leaves those collections as created. The style is read with the
        /// stored SchemaVersion, so fields not read for that version keep their defaults. Ring
        /// lists come back empty rather than null.
        /// </summary>
        private static MapRegion FromDto(ModelDto dto)
        {
            var m = new MapRegion
            {
                SchemaVersion = dto.SchemaVersion,
                Identifier = dto.Id,
                Name = dto.Name,
                SoilName = dto.SoilName,
                FactSurfaceName = dto.FactSurfaceName,
                ProjectSurfaceName = dto.ProjectSurfaceName,
                FactFingerprint = FromDto(dto.FactFingerprint),
                ProjectFingerprint = FromDto(dto.ProjectFingerprint),
                OriginX = dto.OriginX,
                OriginY = dto.OriginY,
                CellWidth = dto.StepX,
                CellHeight = dto.StepY,
                Rotation = dto.Rotation,
                Method = (Channel)dto.Method,
                RoundDigits = dto.RoundDigits,
                MergeThreshold = dto.MergeThreshold,
                TotalFillVolume = dto.TotalFillVolume,
                TotalCutVolume = dto.TotalCutVolume,
                TotalFillArea = dto.TotalFillArea,
                TotalCutArea = dto.TotalCutArea,
                UncoveredArea = dto.UncoveredArea,
                DiscardedCells = dto.DiscardedCells,
                Style = FromDto(dto.Style, dto.SchemaVersion),
                TableOffset = FromDto(dto.TableOffset),
                OuterRings = FromDto(dto.OuterRings),
                InnerRings = FromDto(dto.InnerRings),
                FeatureLines = FromDto(dto.FeatureLines),
            };
            if (dto.Nodes != null)
            {
                foreach (var n in dto.Nodes)
                {
                    m.Nodes.Add(new MapBounds
                    {
                        X = n.X, Y = n.Y, FactElevation = n.Elevation, ProjectElevation = n.Weight,
                        HasElevations = n.IsLocked, IsHole = n.IsBoundary,
                        NorthWest = FromDto(n.ProjectOffset),
                        NorthEast = FromDto(n.FactOffset),
                        SouthWest = FromDto(n.WorkOffset),
                        LabelOffset = FromDto(n.NominalOffset),
                        IsLabelHidden = n.IsSelected,
                    });
                }
            }
            if (dto.Cells != null)
            {
                foreach (var c in dto.Cells)
                {
                    m.Cells.Add(new GridCell
                    {
                        CellNumber = c.CellNumber, ColumnIndex = c.Col, RowIndex = c.Row,
                        FillVolume = c.FillVolume, CutVolume = c.CutVolume,
                        FillArea = c.FillArea, CutArea = c.CutArea,
                        CentroidX = c.CentroidX,
                        CentroidY = c.CentroidY,
                        LabelOffset = FromDto(c.LabelOffset),
                        IsLabelHidden = c.IsHatched,
                    });
                }
            }
            // The stored version has already been used to read the style, so the region is stamped
            // 7 here and the next Serialize writes 7. For example, a version 5 document keeps the
            // default PlotScale of 500 on load, because PlotScale is read only from version 6 on.
            // It then saves as version 7 with that 500.
            m.SchemaVersion = 7;
            return m;
        }

        /// <summary>
        /// A null offset becomes a null DTO, and FromDto reverses this, so a missing offset is kept
        /// rather than turned into (0, 0).
        /// </summary>
        private static OffsetDto ToDto(Offset2D offset)
        {
            return offset == null ? null : new OffsetDto { Dx = offset.X, Dy = offset.Y };
        }

        private static Offset2D FromDto(OffsetDto dto)
        {
            return dto == null ? null : new Offset2D(dto.Dx, dto.Dy);
        }

        /// <summary>
        /// Null passes through in both directions, so a region without a fingerprint saves and
        /// loads without one.
        /// </summary>
        private static FingerprintDto ToDto(Fingerprint f)
        {
            if (f == null) return null;
            return new FingerprintDto { Name = f.Name, Tri = f.TriangleCount, Vert = f.VertexCount, Min = f.MinArea, Max = f.MaxArea };
        }

        private static Fingerprint FromDto(FingerprintDto d)
        {
            if (d == null) return null;
            var f = new Fingerprint();
            f.Name = d.Name; f.TriangleCount = d.Tri; f.VertexCount = d.Vert; f.MinArea = d.Min; f.MaxArea = d.Max;
            return f;
        }

        private static LayerDto ToDto(LayerStyle ls)
        {
            if (ls == null) return null;
            return new LayerDto { LayerName = ls.LayerName, ColorIndex = ls.ColorIndex, Linetype = ls.Linetype, LineWeight = ls.LineWeight };
        }

        /// <summary>
        /// A missing layer keeps the fallback, which is the layer from DefaultStyles.CreateDefault.
        /// A present layer replaces all four values with no per-field fallback: {"C":3} yields
        /// color index 3, line weight 0, and a null layer name and linetype.
        /// </summary>
        private static LayerStyle FromDto(LayerDto d, LayerStyle fallback)
        {
            if (d == null) return fallback;
            return new LayerStyle { LayerName = d.LayerName, ColorIndex = d.ColorIndex, Linetype = d.Linetype, LineWeight = d.LineWeight };
        }

        /// <summary>
        /// LayoutV2 is written as true so that FromDto takes the stored AutoLayout as it is.
        /// </summary>
        private static StyleDto ToDto(StyleSettings s)
        {
            if (s == null) return null;
            return new StyleDto
            {
                Name = s.Name,
                Grid = ToDto(s.Grid),
                Nodes = ToDto(s.Nodes),
                ProjectElevation = ToDto(s.ProjectElevation),
                FactElevation = ToDto(s.FactElevation),
                WorkElevation = ToDto(s.WorkElevation),
                WorkCutColorIndex = s.WorkCutColorIndex,
                Volumes = ToDto(s.Volumes),
                ZeroLine = ToDto(s.ZeroLine),
                Contour = ToDto(s.Contour),
                FillHatch = ToDto(s.FillHatch),
                CutHatch = ToDto(s.CutHatch),
                FillOverlay = ToDto(s.FillOverlay),
                CutOverlay = ToDto(s.CutOverlay),
                ElevationHeightMm = s.ElevationHeightMm,
                VolumeHeightMm = s.VolumeHeightMm,
                ElevationDigits = s.ElevationDigits,
                VolumeDigits = s.VolumeDigits,
                ShowPlusForWork = s.ShowPlusForWork,
                ShowAreas = s.ShowAreas,
                ShowCellNumber = s.ShowCellNumber,
                ShowVolumes = s.ShowVolumes,
                HatchCut = s.HatchCut,
                HatchFill = s.HatchFill,
                CutHatchPattern = s.CutHatchPattern,
                CutHatchScaleMm = s.CutHatchScaleMm,
                CutHatchAngleDeg = s.CutHatchAngleDeg,
                FillHatchPattern = s.FillHatchPattern,
                FillHatchScaleMm = s.FillHatchScaleMm,
                FillHatchAngleDeg = s.FillHatchAngleDeg,
                HatchOverlayEnabled = s.HatchOverlayEnabled,
                OverlayTransparencyPercent = s.OverlayTransparencyPercent,
                PlotScale = s.PlotScale,
                AutoLayout = s.AutoLayout,
                LayoutV2 = true,
                LayoutIterations = s.LayoutIterations,
                MaxShiftFactor = s.MaxShiftFactor,
                AutoRecalculate = s.AutoRecalculate,
            };
        }

        /// <summary>
        /// Starts from DefaultStyles.CreateDefault and overwrites defaults with stored values,
        /// grouped by the schema version from which each field is read. Most numeric fields and the
        /// hatch pattern names replace the default only when positive or non-empty, so 0 keeps the
        /// default; a version 4 style with CutHatchAngleDeg 0 keeps 45. The boolean switches, the
        /// digit counts and AutoRecalculate are copied as stored, 0 and false included.
        /// </summary>
        private static StyleSettings FromDto(StyleDto d, int schemaVersion)
        {
            StyleSettings s = DefaultStyles.CreateDefault();
            // A region with no style in its JSON gets the full default set.
            if (d == null) return s;
            s.Name = d.Name ?? s.Name;
            s.Grid = FromDto(d.Grid, s.Grid);
            s.Nodes = FromDto(d.Nodes, s.Nodes);
            s.Volumes = FromDto(d.Volumes, s.Volumes);
            s.ZeroLine = FromDto(d.ZeroLine, s.ZeroLine);
            s.Contour = FromDto(d.Contour, s.Contour);
            s.FillHatch = FromDto(d.FillHatch, s.FillHatch);
            s.CutHatch = FromDto(d.CutHatch, s.CutHatch);
            // Text heights are read only from version 3 on, and only when positive; earlier
            // versions keep 2.5 and 3.5 mm.
            if (schemaVersion >= 3)
            {
                if (d.ElevationHeightMm > 0) s.ElevationHeightMm = d.ElevationHeightMm;
                if (d.VolumeHeightMm > 0) s.VolumeHeightMm = d.VolumeHeightMm;
            }
            // Copied unconditionally, so a style JSON without these keys sets both digit counts to
            // 0 rather than keeping the default of 2 for elevations.
            s.ElevationDigits = d.ElevationDigits;
            s.VolumeDigits = d.VolumeDigits;
            s.ShowPlusForWork = d.ShowPlusForWork;
            s.ShowAreas = d.ShowAreas;
            s.ShowCellNumber = d.ShowCellNumber;
            if (schemaVersion >= 7) s.ShowVolumes = d.ShowVolumes; // v<7 keeps the default (true)
            s.HatchCut = d.HatchCut;
            s.HatchFill = d.HatchFill;
            // A stored style without LayoutV2 reads it as false and gets AutoLayout true, whatever
            // its AutoLayout key holds. With LayoutV2 true the stored value is used, so a saved
            // false stays false.
            s.AutoLayout = d.LayoutV2 ? d.AutoLayout : true;
            // A value of 0 or less keeps the defaults of 24 iterations and a shift factor of 0.5.
            if (d.LayoutIterations > 0) s.LayoutIterations = d.LayoutIterations;
            if (d.MaxShiftFactor > 0) s.MaxShiftFactor = d.MaxShiftFactor;
            s.AutoRecalculate = d.AutoRecalculate;
            // The elevation layers, work cut color, hatch pattern settings and overlays are read
            // only from version 4 on. Versions 1 to 3 keep all of these at their defaults,
            // including HatchOverlayEnabled true and 85 percent transparency.
            if (schemaVersion >= 4)
            {
                s.ProjectElevation = FromDto(d.ProjectElevation, s.ProjectElevation);
                s.FactElevation = FromDto(d.FactElevation, s.FactElevation);
                s.WorkElevation = FromDto(d.WorkElevation, s.WorkElevation);
                if (d.WorkCutColorIndex > 0) s.WorkCutColorIndex = d.WorkCutColorIndex;
                if (!string.IsNullOrEmpty(d.CutHatchPattern)) s.CutHatchPattern = d.CutHatchPattern;
                if (d.CutHatchScaleMm > 0) s.CutHatchScaleMm = d.CutHatchScaleMm;
                if (d.CutHatchAngleDeg > 0) s.CutHatchAngleDeg = d.CutHatchAngleDeg;
                if (!string.IsNullOrEmpty(d.FillHatchPattern)) s.FillHatchPattern = d.FillHatchPattern;
                if (d.FillHatchScaleMm > 0) s.FillHatchScaleMm = d.FillHatchScaleMm;
                if (d.FillHatchAngleDeg > 0) s.FillHatchAngleDeg = d.FillHatchAngleDeg;
                s.HatchOverlayEnabled = d.HatchOverlayEnabled;
                s.FillOverlay = FromDto(d.FillOverlay, s.FillOverlay);
                s.CutOverlay = FromDto(d.CutOverlay, s.CutOverlay);
                if (d.OverlayTransparencyPercent > 0) s.OverlayTransparencyPercent = d.OverlayTransparencyPercent;
            }
            // Plot scale is read from version 6 on and only when positive; otherwise the default
            // 500 stays.
            if (schemaVersion >= 6 && d.PlotScale > 0) s.PlotScale = d.PlotScale;
            return s;
        }

        /// <summary>
        /// Each ring becomes two lists of equal length. The rings list and every ring in it must be
        /// non-null.
        /// </summary>
        private static List<RingDto> ToDto(List<RingPoint[]> rings)
        {
            var list = new List<RingDto>(rings.Count);
            foreach (var r in rings)
            {
                var dto = new RingDto { Xs = new List<double>(r.Length), Ys = new List<double>(r.Length) };
                for (int i = 0; i < r.Length; i++) { dto.Xs.Add(r[i].X); dto.Ys.Add(r[i].Y); }
                list.Add(dto);
            }
            return list;
        }

        /// <summary>
        /// Never returns null: a null list gives an empty one, and a null ring or a ring missing
        /// either coordinate list is skipped. If the two lists differ in length, the ring is cut to
        /// the shorter one, so 5 X values and 4 Y values give 4 points.
        /// </summary>
        private static List<RingPoint[]> FromDto(List<RingDto> rings)
        {
            var list = new List<RingPoint[]>();
            if (rings == null) return list;
            foreach (var r in rings)
            {
                if (r == null || r.Xs == null || r.Ys == null) continue;
                int n = Math.Min(r.Xs.Count, r.Ys.Count);
                var pts = new RingPoint[n];
                for (int i = 0; i < n; i++) pts[i] = new RingPoint(r.Xs[i], r.Ys[i]);
                list.Add(pts);
            }
            return list;
        }
    }
}
