using System.Collections.Generic;

namespace App.PaverLayout
{
    public sealed class Polyline2
    {
        public List<Vector2> Points = [];
        public List<double> Lengths = [];
        public bool IsClosed;
        public string Label = Strings.StringTable.Text007();
        public Polyline2 Clone()
        {
            return new Polyline2
            {
                Points = new List<Vector2>(this.Points),
                Lengths = new List<double>(this.Lengths),
                IsClosed = this.IsClosed,
                Label = this.Label
            };
        }
    }
}
