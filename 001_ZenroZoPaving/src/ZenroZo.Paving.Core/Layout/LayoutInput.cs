/*
 * Holds the parameters of one paving layout request: tile size and joint width, the scheme or
 * custom pattern, the rotation and origin of the tile frame, the boundary areas, and the materials
 * with the rules that pick one for each piece. The generator works from PaddedWidth and
 * PaddedHeight as its lattice steps, and Copy makes a duplicate whose collections can be edited
 * without touching the original.
 */
using System.Collections.Generic;
using App.PaverLayout;

namespace ZenroZo.Paving.Core.Layout
{
    public sealed class LayoutInput
    {
        public PanelMode Mode;
        public double TileWidth;
        public double TileHeight;
        public double TileThickness;
        public double JointWidth;
        public TilePattern Pattern;
        public double Rotation;
        public Vector2 Origin;
        public bool IsDetailed;
        /// <summary>
        /// The padded sizes are the lattice steps; one joint width is added on both axes. Example:
        /// a 0.2 x 0.1 tile with a 0.005 joint gives 0.205 x 0.105.
        /// </summary>
        public double PaddedWidth() => this.TileWidth + this.JointWidth;
        public double PaddedHeight() => this.TileHeight + this.JointWidth;
        /// <summary>
        /// Areas, sequence arrays, materials, the pattern and the settings are rebuilt rather than
        /// shared, so editing the copy's geometry or materials leaves this instance unchanged.
        /// </summary>
        public LayoutInput Copy()
        {
            LayoutInput copy = new()
            {
                Name = this.Name,
                TileWidth = this.TileWidth,
                TileHeight = this.TileHeight,
                TileThickness = this.TileThickness,
                JointWidth = this.JointWidth,
                Scheme = this.Scheme,
                Rotation = this.Rotation,
                Origin = this.Origin,
                IsDetailed = this.IsDetailed,
                Pattern = this.Pattern?.Clone(),
                Mode = Mode,
                Settings = this.Settings?.Clone()
            };
            foreach(Vector2[] area in this.Areas)
            {
                copy.Areas.Add((Vector2[])area.Clone());
            }
            foreach(Material material in this.Materials)
            {
                copy.Materials.Add(new Material
                {
                    Name = material.Name,
                    Color = material.Color
                });
            }
            // The strings themselves are shared; only the list is new.
            copy.FallbackMaterials.AddRange(this.FallbackMaterials);
            foreach(string[] sequence in this.MaterialSequences)
            {
                copy.MaterialSequences.Add((string[])sequence.Clone());
            }
            foreach(KeyValuePair<string, string> entry in this.MaterialOverrides)
            {
                copy.MaterialOverrides[entry.Key] = entry.Value;
            }
            return copy;
        }
        public TileSettings Settings = new();
        public List<Vector2[]> Areas = [];
        public string Name = Strings.StringTable.Text007();
        public List<Material> Materials = [];
        public LayoutScheme Scheme = LayoutScheme.RunningHalf;
        public List<string> FallbackMaterials = [];
        public List<string[]> MaterialSequences = [];
        public Dictionary<string, string> MaterialOverrides = [];
    }
}
