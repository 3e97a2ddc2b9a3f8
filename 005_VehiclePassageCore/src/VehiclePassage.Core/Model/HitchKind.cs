namespace ZenroZo.VehiclePassage.Core.Model;

/// <summary>Способ присоединения звена к носителю: сзади (тяга) или сверху (седло).</summary>
internal enum HitchKind
{
    /// <summary>
    /// Saddle is zero and therefore the default hitch kind.
    /// </summary>
    Saddle,
    Drawbar,
}
