/*
 * Polyline2 holds a point list with one bulge value list, a closed flag and a handle string. Clone
 * builds new lists, so adding or removing points on the copy leaves the original's lists
 * untouched.
 */
using System.Collections.Generic;

namespace App.PaverLayout
{
    public sealed class Polyline2
    {
        public List<Vector2> Points = [];
        public List<double> Bulges = [];
        public bool IsClosed;
        public string Handle = Strings.StringTable.Text007();
        public Polyline2 Clone()
        {
            return new Polyline2
            {
                Points = new List<Vector2>(this.Points),
                Bulges = new List<double>(this.Bulges),
                IsClosed = this.IsClosed,
                Handle = this.Handle
            };
        }
    }
}
