using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Cartogram;
using Cartogram2;
using StandIn;
using Xunit;
using ZenroZo.Cartogram.Core.Model;

namespace ZenroZo.Tests.Cartogram;

/// <summary>The cartogram's jobs, each run from its command in the stand-in host, the dialogs answered by the test.</summary>
public class CartogramCommandTests
{
    private static string Run(Func<Form, DialogResult> dialog, params string[] lines)
    {
        // The handler is put back in finally, so a dialog delegate from one test cannot leak into
        // the next one, even if the typed command throws.
        var saved = Host.ModalDialogHandler;
        Host.ModalDialogHandler = dialog;
        try { return TestHost.Type(lines); }
        finally { Host.ModalDialogHandler = saved; }
    }

    /// <summary>The two surfaces of <see cref="CartogramComputationTests"/> and a cartogram on them, built by CARTOGRAM.</summary>
    private static void Create()
    {
        CartogramComputationTests.MakeSurfaces();
        // CARTOGRAM's dialog is simply accepted, and the summary must report two figures, which
        // all later tests take as their starting state.
        Assert.Contains("фигур 2", Run(form => DialogResult.OK, "CARTOGRAM"));
    }

    private static List<T> Entities<T>(Func<T, bool> where = null) where T : Entity
    {
        var db = Host.Document.Database;
        using var tr = db.TransactionManager.StartTransaction();
        // Only model space is read, so entities inside block definitions, such as the geometry of
        // a label block, are not returned.
        var space = (BlockTableRecord)tr.GetObject(((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        // The filter runs on objects opened in a transaction that is disposed on return, so
        // callers only read properties of the returned entities and do not open them for write.
        return space.Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().Where(e => where == null || where(e)).ToList();
    }

    private static BlockReference Label(string key) =>
        Entities<BlockReference>(b => XDataHelper.GetThirdXDataString(b) == key).Single();

    private static MapRegion Model()
    {
        var db = Host.Document.Database;
        using var tr = db.TransactionManager.StartTransaction();
        // Single asserts that the drawing holds exactly one stored cartogram model.
        return ModelRecordStore.LoadAllModels(db, tr).Single();
    }

    private static void Save(MapRegion region)
    {
        var db = Host.Document.Database;
        using var tr = db.TransactionManager.StartTransaction();
        ModelRecordStore.SaveModel(db, tr, region);
        // Without Commit the disposed transaction would roll back, and the edited model would not
        // reach CARTOGRAMEDIT.
        tr.Commit();
    }

    [Fact]
    public void CartogramBuildsWithinTheOuterContourPickedFromTheDialog()
    {
        CartogramComputationTests.MakeSurfaces();
        // A closed 30×20 rectangle is drawn last, so Entities<Polyline>().Last() is the contour
        // whose handle answers the pick prompt after the dialog's picker closes it; the empty line
        // then ends the selection.
        TestHost.Type("PLINE", "0,0", "30,0", "30,20", "0,20", "C");
        string contour = Entities<Polyline>().Last().Handle.ToString();
        string output = Run(form =>
        {
            ((CartogramSettingsForm)form).outerContourPicker();
            return DialogResult.OK;
        }, "CARTOGRAM", contour, "");

        // Restricting the build to the rectangle leaves one figure and changes the volumes from
        // the two-figure result.
        Assert.Contains("фигур 1, насыпь 533.3 м3, выемка 0.0 м3", output);
        var region = Model();
        Assert.Single(region.OuterRings);
        Assert.Equal("Факт", region.FactSurfaceName);
        Assert.Equal("Проект", region.ProjectSurfaceName);
        Assert.Contains(" : SOLID PreDefined ", TestHost.Type("LIST"));
        Assert.Single(Entities<BlockReference>(b => XDataHelper.GetSecondXDataString(b) == "cell-block"));
        Assert.Single(Entities<Table>());
    }

    [Fact]
    public void EditRecomputesAndKeepsMovedAndHiddenLabels()
    {
        Create();
        var moved = Label("n0");
        var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Only label n0 is moved, to a point away from its default, so the edit can be checked
            // to keep a user-placed position.
            BlockTextHelpers.MoveBlockToPoint(tr, (BlockReference)tr.GetObject(moved.ObjectId, OpenMode.ForRead), new Point3d(-7, -5, 0));
            tr.Commit();
        }
        var region = Model();
        region.Cells.Single(c => c.CellNumber == 2).IsLabelHidden = true;
        // HatchFill switches the figures from the SOLID fill seen after CARTOGRAM to a
        // user-defined line pattern.
        region.Style.HatchFill = true;
        Save(region);

        string output = TestHost.Type("CARTOGRAMEDIT", Label("c1").Handle.ToString());

        Assert.Contains("фигур 2, насыпь 633.3 м3, выемка 100.0 м3", output);
        Assert.DoesNotContain("изменилась", output);
        // The object moved before the edit is erased, so the edit rebuilds the labels; the new n0
        // label must still carry the moved position.
        Assert.True(moved.IsErased);
        Assert.Equal(-7, Label("n0").Position.X, 6);
        Assert.Equal(-5, Label("n0").Position.Y, 6);
        // A hidden label is not recreated at all, and the hidden flag survives the rewrite of the
        // model.
        Assert.Empty(Entities<BlockReference>(b => XDataHelper.GetThirdXDataString(b) == "c2"));
        Assert.True(Model().Cells.Single(c => c.CellNumber == 2).IsLabelHidden);
        Assert.Contains(" : _USER UserDefined lines 45° 1 ", TestHost.Type("LIST")); // the style's 45° and 2 mm at 1:500
    }

    [Fact]
    public void EditReportsTheSurfaceThatChanged()
    {
        Create();
        string cell = Label("c1").Handle.ToString();
        var project = Entities<Autodesk.Civil.DatabaseServices.TinSurface>(s => s.Name == "Проект").Single();
        var db = Host.Document.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // The project surface is erased and rebuilt below under the same name with two new
            // triangles, so only its contents differ from what the model recorded.
            tr.GetObject(project.ObjectId, OpenMode.ForWrite).Erase();
            tr.Commit();
        }
        TestHost.Type("TINSURFACE", "Проект", "0,0,1 20,0,1 20,20,1", "0,0,1 20,20,1 0,20,1", "");

        string output = TestHost.Type("CARTOGRAMEDIT", cell);

        Assert.Contains("Поверхность «Проект» изменилась.", output);
        Assert.DoesNotContain("«Факт» изменилась", output);
        // Against the rebuilt project surface, the recomputed cartogram has one figure with a fill
        // of 400.0 m3.
        Assert.Contains("фигур 1, насыпь 400.0 м3", output);
    }

    [Fact]
    public void EraseRemovesTheCartogramAndItsModel()
    {
        Create();
        Assert.Contains("удалена", TestHost.Type("CARTOGRAMERASE", Label("c1").Handle.ToString()));
        // After the erase, no model-space entity may carry a second xdata string, which is where
        // the cartogram marks each of its parts.
        Assert.Empty(Entities<Entity>(e => XDataHelper.GetSecondXDataString(e) != null));
        var db = Host.Document.Database;
        using var tr = db.TransactionManager.StartTransaction();
        Assert.Empty(ModelRecordStore.LoadAllModels(db, tr));
    }

    [Fact]
    public void LabelMovedByJigOrGripGetsItsLeaderAndStoredOffset()
    {
        Create();
        // CARTOGRAMLABEL takes a label and a new point; GRIPMOVE takes a label, a grip index of 0
        // and a target point, so the two ways of moving a label are both covered.
        TestHost.Type("CARTOGRAMLABEL", Label("n0").Handle.ToString(), "-6,-6");
        TestHost.Type("GRIPMOVE", Label("c2").Handle.ToString(), "0", "50,30");

        Assert.Equal(new Point3d(-6, -6, 0), Label("n0").Position);
        Assert.Equal(new Point3d(50, 30, 0), Label("c2").Position);
        // A leader's third xdata string joins the label key and the label kind with '|'.
        var leaders = Entities<Line>(l => XDataHelper.GetSecondXDataString(l) == "leader").Select(XDataHelper.GetThirdXDataString).ToList();
        Assert.Contains("n0|node-block", leaders);
        Assert.Contains("c2|cell-block", leaders);
        var region = Model();
        Assert.NotNull(region.Nodes[0].LabelOffset);
        Assert.NotNull(region.Cells.Single(c => c.CellNumber == 2).LabelOffset);
    }

    [Fact]
    public void SheetTablesAreInsertedAtThePickedPoint()
    {
        Create();
        // An empty answer takes the default sheet, whose table is placed at 100,0; the "Фигуры"
        // option needs a cartogram picked first, and its table goes to 100,50.
        TestHost.Type("CARTOGRAMSHEET", "", "100,0");
        TestHost.Type("CARTOGRAMSHEET", "Фигуры", Label("c1").Handle.ToString(), "100,50");

        var form7 = Entities<Table>(t => t.Position.X == 100 && t.Position.Y == 0).Single();
        Assert.Equal("Территория", form7.Cells[0, 0].TextString);
        Assert.Equal("633", form7.Cells[1, 2].TextString);
        var register = Entities<Table>(t => t.Position.X == 100 && t.Position.Y == 50).Single();
        Assert.Equal("V насыпь", register.Cells[0, 5].TextString);
        // Three rows are expected: one header row and one row for each of the cartogram's two
        // figures.
        Assert.Equal(3, register.NumRows);
        string surface = Entities<Autodesk.Civil.DatabaseServices.TinSurface>().First().Handle.ToString();
        // Picking a surface, which exists but is not part of the cartogram, must give the "not
        // part of the cartogram" message rather than the one for a drawing without cartograms.
        string notPart = TestHost.Type("CARTOGRAMSHEET", "Фигуры", surface);
        Assert.Contains("Объект не принадлежит картограмме.", notPart);
        Assert.DoesNotContain("В чертеже нет картограмм.", notPart);
    }

    [Fact]
    public void ExportWritesAnXlsxIntoTheExportFolder()
    {
        Create();
        string output = Run(form => DialogResult.OK, "CARTOGRAMEXPORT", Label("c1").Handle.ToString());

        // The 11 skipped characters are the length of "сохранена: ", so the rest of the line,
        // trimmed, is the saved file's path.
        string path = output.Substring(output.IndexOf("сохранена: ", StringComparison.Ordinal) + 11).Trim();
        Assert.StartsWith(AppPaths.GetExportFolder(), path);
        string zip = System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(path));
        // An .xlsx file is a zip archive, and entry names are stored uncompressed in its headers,
        // so the "PK" signature and the worksheet path are visible even when the bytes are read as
        // text.
        Assert.StartsWith("PK", zip);
        Assert.Contains("xl/worksheets/sheet1.xml", zip);
        // The file is deleted, so repeated runs do not fill the export folder.
        File.Delete(path);
    }

    [Fact]
    public void StylesFormDeletesAPreset()
    {
        // The module's assembly is loaded without building a cartogram, because this test only
        // needs the styles command and its presets.
        TestHost.Load(typeof(MapRegion).Assembly);
        var store = new StyleSettingsRepository();
        var style = DefaultStyles.CreateDefault();
        style.Name = "Тест удаления";
        store.Save(style);

        Run(form =>
        {
            // The form is shown only inside the handler, so that its controls can be driven before
            // the handler returns OK.
            form.Show();
            form.Controls.OfType<ListBox>().Single().SelectedItem = "Тест удаления";
            form.Controls.OfType<Button>().Single(b => b.Text == "Удалить").PerformClick();
            form.Hide();
            return DialogResult.OK;
        }, "CARTOGRAMSTYLES");

        Assert.DoesNotContain("Тест удаления", store.ListNames());
    }

    [Fact]
    public void AboutAndReleaseNotesShowTheModule()
    {
        TestHost.Load(typeof(MapRegion).Assembly);
        var shown = new List<string>();
        DialogResult Show(Form form)
        {
            shown.Add(form.GetType().Name + ": " + form.Text + string.Concat(form.Controls.OfType<RichTextBox>().Select(b => " " + b.Text)));
            return DialogResult.OK;
        }
        Run(Show, "CARTOGRAMABOUT");
        Run(Show, "CARTOGRAMNEWS");

        // Each entry records the form's type, caption and rich text, so the checks cover which
        // dialog opened as well as its title.
        Assert.Equal("StartupDialog: ALDETIX | Картограмма земляных масс", shown[0]);
        Assert.StartsWith("TextViewForm: Что нового Картограмма 1.0.0", shown[1]);
    }
}
