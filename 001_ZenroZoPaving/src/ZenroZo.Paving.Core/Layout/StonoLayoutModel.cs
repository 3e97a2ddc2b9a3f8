namespace App.PaverLayout
{
    public sealed class TileSettings
    {
        public Polyline2 Border = new();
        public ViewLayer Finish;
        public double Gap = 1;
        public int Divisions = 3;
        public double Scale;
        public bool IsFixed;
        public TileSettings Clone()
        {
            return new TileSettings
            {
                Border = this.Border?.Clone(),
                Finish = this.Finish,
                Gap = this.Gap,
                Divisions = this.Divisions,
                Scale = this.Scale,
                IsFixed = this.IsFixed
            };
        }
    }
}
