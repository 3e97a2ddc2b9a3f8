/*
 * Three axle kinds a vehicle model uses: steered, fixed, turntable.
 */
namespace ZenroZo.VehiclePassage.Core.Model;

internal enum AxleType
{
    Steered,
    Fixed,
    Turntable,
}
