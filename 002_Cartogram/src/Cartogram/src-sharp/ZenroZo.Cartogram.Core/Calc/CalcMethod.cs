/*
 * Lists the three calculation method choices: squares, mean and exact.
 */
namespace ZenroZo.Cartogram.Core.Calc
{
    internal enum CalcMethod
    {
        Squares,

        Mean,

        Exact
    }
}
