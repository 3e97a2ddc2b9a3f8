// Stand-in of AutoCAD's ARC and HATCH commands for the paving plug-in: they make the arc that the linear modes
// follow and the hatch whose loops the area mode reads.
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace StandIn
{
    public static partial class Host
    {
        /// <summary>ARC: centre, radius, start and end angle in degrees (counter-clockwise).</summary>
        [Builtin("ARC")]
        private static void DrawArc()
        {
            var ed = Document.Editor;
            var c = ed.GetPoint("\nЦентр дуги: ");
            if (c.Status != PromptStatus.OK) return;
            var r = ed.GetDouble(new PromptDoubleOptions("\nРадиус: ") { AllowNegative = false, AllowZero = false });
            if (r.Status != PromptStatus.OK) return;
            var a0 = ed.GetDouble("\nНачальный угол, град: ");
            if (a0.Status != PromptStatus.OK) return;
            var a1 = ed.GetDouble("\nКонечный угол, град: ");
            if (a1.Status != PromptStatus.OK) return;
            AddToModelSpace(new Arc(c.Value, r.Value, a0.Value * Math.PI / 180, a1.Value * Math.PI / 180));
        }

        /// <summary>HATCH: a SOLID hatch whose loops are the picked closed polylines (the first outer, the others holes).</summary>
        [Builtin("HATCH")]
        private static void DrawHatch()
        {
            var ed = Document.Editor;
            var hatch = new Hatch();
            hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
            while (true)
            {
                var pick = ed.GetEntity(hatch.NumberOfLoops == 0 ? "\nЗамкнутая полилиния контура: " : "\nЗамкнутая полилиния отверстия или Enter: ");
                if (pick.Status == PromptStatus.None && hatch.NumberOfLoops > 0) break;
                if (pick.Status != PromptStatus.OK) return;
                if (!(pick.ObjectId.Target is Polyline pl) || !pl.Closed) { Write("\nНужна замкнутая полилиния."); continue; }
                var vertices = new Point2dCollection();
                var bulges = new DoubleCollection();
                for (int i = 0; i < pl.NumberOfVertices; i++)
                {
                    vertices.Add(pl.GetPoint2dAt(i));
                    bulges.Add(pl.GetBulgeAt(i));
                }
                vertices.Add(pl.GetPoint2dAt(0));
                bulges.Add(0);
                hatch.AppendLoop(hatch.NumberOfLoops == 0 ? HatchLoopTypes.External : HatchLoopTypes.Default, vertices, bulges);
            }
            AddToModelSpace(hatch);
        }
    }
}
