/*
 * Scans the sampled vehicle states along a path and turns runs of consecutive out-of-limit samples
 * into Violation records, while also tracking running extremes in a CheckSummary. Run takes the
 * radius limit from the first link and makes one radius pass over all states. It then makes one
 * fold pass for each link from index 1. Each pass opens a Violation on the first bad sample,
 * extends it while samples stay bad, and hands it to Close on the first good sample or at the end.
 * Close is the only place counts and lengths are added, so the summary totals always match the
 * Violations list.
 */
using System;
using System.Collections.Generic;
using ZenroZo.VehiclePassage.Core.Kinematics;

namespace ZenroZo.VehiclePassage.Core.Check;

/// <summary>
/// Chooses which counters Close updates; anything that is not Radius is counted as a fold.
/// </summary>
internal enum ViolationKind
{
    Radius,
    Fold
}

/// <summary>Нарушение — непрерывный проблемный отрезок с уже посчитанными итогами.</summary>
internal sealed class Violation
{
    public ViolationKind Kind;
    public double FromStation;
    public double ToStation;

    /// <summary>Худшее значение: наименьший радиус дуги или наибольший угол сгиба.</summary>
    public double Worst;

    /// <summary>Для сгиба — какое именно сочленение перегнуто; для дуги не имеет смысла.</summary>
    public int LinkIndex;

    /// <summary>
    /// Zero when the run is a single sample, since FromStation and ToStation are both set to that
    /// sample's station.
    /// </summary>
    public double Length => ToStation - FromStation;
}

internal sealed class CheckSummary
{
    /// <summary>
    /// Largest fold angle in degrees over every checked link and state, updated even when a link's
    /// limit turns its violations off; stays 0 when there are no fold links.
    /// </summary>
    public double MaxFoldAngleDeg;

    /// <summary>Минимальный радиус кривизны осевой линии по всем пройденным положениям.</summary>
    public double MinPathRadius = double.PositiveInfinity;

    public double RadiusViolationLength;
    public double FoldViolationLength;
    public int RadiusViolationCount;
    public int FoldViolationCount;
    /// <summary>
    /// Filled in closing order: all radius runs first, then fold runs grouped by link index.
    /// </summary>
    public List<Violation> Violations = new List<Violation>();
}

/// <summary>
/// Читает пройденный проезд и фиксирует нарушения. Содержит ровно две
/// проверки: минимальный радиус поворота и максимальный угол сгиба.
/// </summary>
internal static class PassageChecks
{
    /// <summary>
    /// Предел радиуса сравнивается с фактической кривизной пути в каждом
    /// положении, а не с углом между соседними кадрами.
    /// </summary>
    public static CheckSummary Run(
        ICenterline path,
        IList<VehicleState> states,
        IList<ChainLink> links)
    {
        CheckSummary summary = new CheckSummary();
        // With no states the defaults stand: MinPathRadius stays infinite and there are no
        // violations.
        if (states.Count == 0)
        {
            return summary;
        }

        // The turning-radius limit comes from the first link alone and is applied to the path
        // curvature for the whole train.
        double minRadius = links[0].Unit == null
            ? double.PositiveInfinity
            : Model.VehicleGeometry.MinTurnRadius(links[0].Unit);

        CollectRadius(path, states, minRadius, summary);
        // Link 0 gets no fold check; each later link is checked against its own MaxFoldAngleDeg
        // and its own FoldAngles entry.
        for (int link = 1; link < links.Count; link++)
        {
            CollectFold(states, links, link, summary);
        }

        return summary;
    }

    private static void CollectRadius(
        ICenterline path,
        IList<VehicleState> states,
        double minRadius,
        CheckSummary summary)
    {
        Violation current = null;
        foreach (VehicleState state in states)
        {
            double curvature = Math.Abs(path.CurvatureAt(state.Station));
            // Near-zero curvature is a straight run and gets infinite radius instead of a huge
            // quotient; for example, curvature -0.05 becomes radius 20 m.
            double radius = curvature < 1e-9 ? double.PositiveInfinity : 1.0 / curvature;
            if (radius < summary.MinPathRadius)
            {
                summary.MinPathRadius = radius;
            }

            // The 1e-9 margin keeps a radius equal to the limit from counting as a violation.
            bool bad = radius < minRadius - 1e-9;
            if (bad && current == null)
            {
                current = new Violation
                {
                    Kind = ViolationKind.Radius,
                    FromStation = state.Station,
                    ToStation = state.Station,
                    Worst = radius
                };
            }
            else if (bad)
            {
                current.ToStation = state.Station;
                if (radius < current.Worst)
                {
                    current.Worst = radius;
                }
            }
            else if (current != null)
            {
                Close(summary, current);
                current = null;
            }
        }

        if (current != null)
        {
            Close(summary, current);
        }
    }

    private static void CollectFold(
        IList<VehicleState> states,
        IList<ChainLink> links,
        int link,
        CheckSummary summary)
    {
        double limit = links[link].MaxFoldAngleDeg;
        Violation current = null;
        foreach (VehicleState state in states)
        {
            // Converts radians to degrees: 0.5 rad gives about 28.65°. The sign is dropped so left
            // and right folds share one limit.
            double angleDeg = Math.Abs(state.FoldAngles[link]) * 180.0 / Math.PI;
            if (angleDeg > summary.MaxFoldAngleDeg)
            {
                summary.MaxFoldAngleDeg = angleDeg;
            }

            // A limit of zero or less turns the check off for this link, though the maximum above
            // is still tracked.
            bool bad = limit > 0 && angleDeg > limit + 1e-9;
            if (bad && current == null)
            {
                current = new Violation
                {
                    Kind = ViolationKind.Fold,
                    FromStation = state.Station,
                    ToStation = state.Station,
                    Worst = angleDeg,
                    LinkIndex = link
                };
            }
            else if (bad)
            {
                current.ToStation = state.Station;
                if (angleDeg > current.Worst)
                {
                    current.Worst = angleDeg;
                }
            }
            else if (current != null)
            {
                Close(summary, current);
                current = null;
            }
        }

        if (current != null)
        {
            Close(summary, current);
        }
    }

    private static void Close(CheckSummary summary, Violation violation)
    {
        summary.Violations.Add(violation);
        if (violation.Kind == ViolationKind.Radius)
        {
            summary.RadiusViolationCount++;
            summary.RadiusViolationLength += violation.Length;
        }
        else
        {
            summary.FoldViolationCount++;
            summary.FoldViolationLength += violation.Length;
        }
    }
}
