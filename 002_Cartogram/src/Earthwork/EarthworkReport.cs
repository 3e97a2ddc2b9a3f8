/*
 * Result of EarthworkCalculator.BuildReport. CreatePoint adds an offset to OriginX and OriginY, so
 * a column position from Items becomes an absolute point.
 */
using Cartogram;

namespace Cartogram2
{
    /// <summary>Разметка таблицы объёмов земляных работ.</summary>
    internal sealed class EarthworkReport
    {
        public CostLine[] Items;
        public double Total;
        public double TopWidth;
        public double OriginX;
        public double OriginY;
        public double Scale;
        public double SlopeRise;

        public Point2D CreatePoint(double dx, double dy)
        {
            return new Point2D(OriginX + dx, OriginY + dy);
        }
    }
}
