/*
 * Samples the difference between two triangulated surfaces at a point, for callers that take an
 * IMeasurer. Measure reads the nearest height from each grid within 0.0001 and rounds both when
 * decimal places are non-negative. It returns the second grid's height minus the first's, or false
 * with value 0 if either lookup fails.
 */
using System;
using Cartogram2;
 
namespace Cartogram.Sampling
{
    internal sealed class DifferenceSampler : IMeasurer
    {
        private readonly TriangleGrid _demRaster;
        private readonly TriangleGrid _tinRaster;
        private readonly int _decimalPlaces;
 
        public DifferenceSampler(TriangleGrid demRaster, TriangleGrid tinRaster, int decimalPlaces)
        {
            _demRaster = demRaster;
            _tinRaster = tinRaster;
            _decimalPlaces = decimalPlaces;
        }
 
        public bool Measure(Point2D p, out double weightedValue)
        {
            weightedValue = 0.0;
            double minOverFill;
            if (!_demRaster.TryFindNearestHeight(p.X, p.Y, 0.0001, out minOverFill))
                return false;
 
            double maxCut;
            if (!_tinRaster.TryFindNearestHeight(p.X, p.Y, 0.0001, out maxCut))
                return false;
 
            // Rounding happens before subtraction: with 2 places, 10.004 and 10.556 give 0.56
            // instead of 0.552.
            if (_decimalPlaces >= 0)
            {
                minOverFill = Math.Round(minOverFill, _decimalPlaces);
                maxCut = Math.Round(maxCut, _decimalPlaces);
            }
 
            weightedValue = maxCut - minOverFill;
            return true;
        }
    }
}
