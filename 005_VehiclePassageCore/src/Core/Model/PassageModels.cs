/*
 * Holds an internal enum with two values, Path and Drive, naming where a passage comes from.
 */
namespace ZenroZo.VehiclePassage.Core.Model;

internal enum PassageSource
{
    Path,
    Drive
}
