/*
 * Samples a work value at a plan point, returning false when none is available there.
 */
using ZenroZo.Cartogram.Core.Geom;

namespace ZenroZo.Cartogram.Core.Calc
{
    internal interface IWorkField
    {
        bool TryWork(Pt2 p, out double work);
    }
}
