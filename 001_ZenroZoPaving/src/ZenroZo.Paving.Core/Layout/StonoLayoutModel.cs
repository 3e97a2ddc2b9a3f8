/*
 * TileSettings groups a border polyline, a side value, the band width (default 1), a row count
 * (default 3), a start offset and a reversal flag. Clone copies the scalars and clones Border,
 * keeping null as null.
 */
namespace App.PaverLayout
{
    public sealed class TileSettings
    {
        public Polyline2 Border = new();
        public ViewLayer Side;
        public double BandWidth = 1;
        public int RowCount = 3;
        public double StartOffset;
        public bool IsReversed;
        public TileSettings Clone()
        {
            return new TileSettings
            {
                Border = this.Border?.Clone(),
                Side = this.Side,
                BandWidth = this.BandWidth,
                RowCount = this.RowCount,
                StartOffset = this.StartOffset,
                IsReversed = this.IsReversed
            };
        }
    }
}
