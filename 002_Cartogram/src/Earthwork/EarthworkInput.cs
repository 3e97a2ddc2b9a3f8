/*
 * Plain input for EarthworkCalculator.BuildReport. There only the length of Segments is read, and
 * LeftDepths and RightDepths are indexed up to that length.
 */
namespace Cartogram2
{
    /// <summary>Исходные данные для таблицы объёмов.</summary>
    internal sealed class EarthworkInput
    {
        public int[] Segments;
        public double[] LeftDepths;
        public double[] RightDepths;
        public double FinalLeftDepth;
        public double FinalRightDepth;
        public double BaseX;
        public double BaseY;
        public double RoadWidth;
    }
}
