/*
 * Kind of check violation: turning radius or folding.
 */
namespace ZenroZo.VehiclePassage.Core.Check;

internal enum ViolationKind { Radius, Fold }
