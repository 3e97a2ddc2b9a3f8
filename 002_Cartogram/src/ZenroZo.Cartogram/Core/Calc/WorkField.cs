/*
 * Gives the work mark, project minus fact elevation, at a plan point, and fails when either
 * surface has no elevation there. When roundDigits is non-negative, both elevations are rounded
 * before subtracting.
 */
using ZenroZo.Cartogram.Core.Geom;
using ZenroZo.Cartogram.Core.Tin;

namespace ZenroZo.Cartogram.Core.Calc
{
    internal sealed class SurfaceWorkField : IWorkField
    {
        private readonly TinIndex _fact;
        private readonly TinIndex _project;
        private readonly int _roundDigits;

        public SurfaceWorkField(TinIndex fact, TinIndex project, int roundDigits)
        {
            _fact = fact; _project = project; _roundDigits = roundDigits;
        }

        public bool TryWork(Pt2 p, out double work)
        {
            // On failure the output is left at 0, and the calling methods also substitute 0 for a
            // missing point.
            work = 0;
            double fact;
            if (!_fact.TryElevation(p.X, p.Y, out fact)) return false;
            double project;
            if (!_project.TryElevation(p.X, p.Y, out project)) return false;
            if (_roundDigits >= 0)
            {
                fact = System.Math.Round(fact, _roundDigits);
                project = System.Math.Round(project, _roundDigits);
            }
            work = project - fact;
            return true;
        }
    }
}
