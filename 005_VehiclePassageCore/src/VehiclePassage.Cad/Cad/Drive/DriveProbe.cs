namespace ZenroZo.VehiclePassage.Cad.Drive;

/// <summary>
/// Inputs the manual-pick probe can feed the drive commit loop.
/// </summary>
public enum ProbeInput { Point, None, Keyword, Cancel }

/// <summary>
/// What the commit loop decided to do with one probed input.
/// </summary>
public enum ProbeAction { Commit, Finish, Undo, Cancel }
