// Stand-in host's built-in commands for Vehicle passage (005): they make the Civil 3D objects that its path pick reads,
// an alignment and a feature line, from typed points.
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>ALIGNMENT: name, starting station, then PI points "x,y" until Enter.</summary>
        [Builtin("ALIGNMENT")]
        private static void DrawAlignment()
        {
            var ed = Document.Editor;
            var name = ed.GetString(new PromptStringOptions("\nИмя трассы: ") { AllowSpaces = true });
            if (name.Status != PromptStatus.OK) return;
            var start = ed.GetDouble(new PromptDoubleOptions("\nНачальный пикет: ") { AllowNone = true });
            if (start.Status != PromptStatus.OK && start.Status != PromptStatus.None) return;
            var points = ReadPoints();
            if (points != null) AddToModelSpace(new Alignment(name.StringResult, start.Status == PromptStatus.OK ? start.Value : 0, points));
        }

        /// <summary>FEATURELINE: points "x,y[,z]" until Enter.</summary>
        [Builtin("FEATURELINE")]
        private static void DrawFeatureLine()
        {
            var points = ReadPoints();
            if (points != null) AddToModelSpace(new FeatureLine(points));
        }

        /// <summary>Points typed one a line until Enter; null on cancel or when fewer than two.</summary>
        private static List<Point3d> ReadPoints()
        {
            var points = new List<Point3d>();
            while (true)
            {
                var r = Document.Editor.GetPoint(new PromptPointOptions(points.Count == 0 ? "\nПервая точка: " : "\nСледующая точка или Enter: ") { AllowNone = points.Count > 0 });
                if (r.Status == PromptStatus.None) break;
                if (r.Status != PromptStatus.OK) return null;
                points.Add(r.Value);
            }
            if (points.Count >= 2) return points;
            Write("\nНужны хотя бы две точки.");
            return null;
        }
    }
}
