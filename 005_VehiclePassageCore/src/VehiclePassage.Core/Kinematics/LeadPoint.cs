namespace ZenroZo.VehiclePassage.Core.Kinematics;

/// <summary>
/// К какой оси привязывается проезд.
/// </summary>
internal enum LeadPoint
{
    /// <summary>
    /// FrontAxle is zero. PassageService maps a settings value of 1 to RearAxle.
    /// </summary>
    FrontAxle,
    RearAxle,
}
