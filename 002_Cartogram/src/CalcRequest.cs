/*
 * Holds the inputs of one cartogram calculation: both surfaces, the grid, the site contours, the
 * feature lines, the method and the output settings. Fields are public and have no validation
 * here, so the caller fills them directly.
 */
using System.Collections.Generic;
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Grid;
using ZenroZo.Cartogram.Core.Tin;

namespace ZenroZo.Cartogram.Core.Calc
{
    internal sealed class CalcRequest
    {
        public TinIndex Fact;          // фактическая поверхность (T_fact)
        public TinIndex Project;       // проектная поверхность (T_proj)
        /// <summary>
        /// GridSpec rejects non-positive steps in its constructor, so any existing Spec has
        /// positive StepX and StepY.
        /// </summary>
        public GridSpec Spec;

        /// <summary>Внешний контур участка.</summary>
        public IList<Polygon2> OuterContour;

        public IList<Polygon2> InnerContours;

        // Характерные линии

        public IList<Pt2[]> FeatureLines;

        public CalcMethod Method;

        /// <summary>Число десятичных знаков округления.</summary>
        public int RoundDigits = -1;
        public double MergeThreshold = 0.25;

        public string Name = "Картограмма";

        /// <summary>Название грунта.</summary>
        public string SoilName = "";
    }
}
