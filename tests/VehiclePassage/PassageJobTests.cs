/*
 * Runs the vehicle passage commands through the host and inspects the drawing database directly.
 * AnswerBuild installs one modal handler that fills the build dialog and keeps the text of any
 * later form in _report. Drawn, StoredModels and Stamp then read the entities, the stored model
 * dictionary and the single stamp block. Dialog fields and handlers are reached by reflection, so
 * the tests depend on those private member names. Each test has its own profile folder, set on the
 * extension before loading and deleted on Dispose.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using StandIn;
using Xunit;
using ZenroZo.VehiclePassage;
using ZenroZo.VehiclePassage.Core.Model;
using ZenroZo.VehiclePassage.Ui;

namespace ZenroZo.Tests.VehiclePassage;

/// <summary>The five jobs of Vehicle passage, each through its command as the host runs it.</summary>
public sealed class PassageJobTests : IDisposable
{
    /// <summary>
    /// The name is unique per test instance, so saved settings and libraries from one test are not
    /// in the next one's folder.
    /// </summary>
    private readonly string _profile = Path.Combine(Path.GetTempPath(), "passage-tests-" + Guid.NewGuid().ToString("N"));
    private string _report;

    public PassageJobTests()
    {
        // Set on each construction, before Load, because the plug-in itself is loaded only once.
        PassageExtension.ProfileFolder = _profile;
        TestHost.Load(typeof(PassageExtension).Assembly);
        TestHost.NewDrawing();
    }

    public void Dispose()
    {
        // Puts back a handler that really shows forms, replacing whatever the test installed.
        Host.ModalDialogHandler = form => form.ShowDialog();
        if (Directory.Exists(_profile)) Directory.Delete(_profile, true);
    }

    /// <summary>
    /// Private instance fields only; a wrong name yields a null FieldInfo and a
    /// NullReferenceException.
    /// </summary>
    private static T Field<T>(object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    /// <summary>
    /// Invokes a private parameterless method, such as a button handler.
    /// </summary>
    private static void Call(object owner, string name)
        => owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, null);

    /// <summary>
    /// Group 2 is the hex handle after the type name in "&lt;type&gt; &lt;handle&gt; создан".
    /// </summary>
    private static string Created(string output) => Regex.Match(output, @"(\w+) ([0-9A-F]+) создан").Groups[2].Value;

    /// <summary>Answers PassageDialog (category, first vehicle, path picked by the dialog's button) and keeps the report.</summary>
    private void AnswerBuild(string category)
    {
        // The handler stays for the rest of the test; if the report is shown again, _report keeps
        // the latest text.
        Host.ModalDialogHandler = form =>
        {
            if (form is PassageDialog dialog)
            {
                Field<ComboBox>(dialog, "_category").SelectedItem = category;
                // Runs the dialog's path-pick handler as its button would.
                Call(dialog, "OnPickPath");
                return DialogResult.OK;
            }
            // Any other form is taken as the report: the text of the single RichTextBox inside its
            // first control.
            _report = form.Controls[0].Controls.OfType<RichTextBox>().Single().Text;
            return DialogResult.OK;
        };
    }

    private static List<Entity> Drawn()
    {
        Database db = Host.Document.Database;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            // Every entity in the current space, opened read-only; the transaction is never
            // committed.
            return space.Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        }
    }

    private static int StoredModels()
    {
        Database db = Host.Document.Database;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            var nod = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
            // Counts the entries of the passage dictionary, 0 when it was never created.
            return nod.Contains("ALDETIX_PASSAGE") ? ((DBDictionary)tr.GetObject(nod.GetAt("ALDETIX_PASSAGE"), OpenMode.ForRead)).Count() : 0;
        }
    }

    private string BuildOnCorner()
    {
        // An open L-shaped path, 40 m east then 40 m north; the empty line ends PLINE.
        string path = Created(TestHost.Type("PLINE", "0,0", "40,0", "40,40", ""));
        AnswerBuild("Автопоезда");
        TestHost.Type("PASSAGE", path);
        return path;
    }

    private static BlockReference Stamp() => Drawn().OfType<BlockReference>().Single();

    [Fact]
    public void Passage_DrawsCorridorsFootprintsAxesAndStamp_StoresModel_ShowsReport()
    {
        BuildOnCorner();

        // Only entities tagged with passage xdata are counted; each of the seven layers must
        // appear among theirs, and others may too.
        var layers = Drawn().Where(e => e.GetXDataForApplication("ALDETIX_PASSAGE") != null).Select(e => e.Layer).Distinct().ToList();
        Assert.Subset(new HashSet<string>(layers), new HashSet<string> { "Проезд_Путь", "Проезд_Коридор_кузов", "Проезд_Коридор_колеса",
            "Проезд_Коридор_запас", "Проезд_Отпечатки", "Проезд_Оси", "Проезд_Штамп" });
        Assert.Contains(Drawn(), e => e is Hatch && e.Layer == "Проезд_Коридор_кузов");
        Assert.StartsWith("Проезд_Штамп_", Stamp().Name);
        Assert.Equal(1, StoredModels());
        Assert.Contains("Длина пути: 77,59 м", _report);
        Assert.Contains("Нарушений нет.", _report);
    }

    private static void Edit<T>(string handle, Action<T> edit) where T : Entity
    {
        Database db = Host.Document.Database;
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Handles are hex strings; the lookup result is used without checking.
            db.TryGetObjectId(new Handle(Convert.ToInt64(handle, 16)), out ObjectId id);
            edit((T)tr.GetObject(id, OpenMode.ForWrite));
            tr.Commit();
        }
    }

    [Fact]
    public void PassageUpdate_RereadsTheEditedPath_AndKeepsAMovedStamp()
    {
        string path = BuildOnCorner();
        // Vertex 2 moves from 40,40 to 40,80, lengthening the second leg by 40 m.
        Edit<Polyline>(path, line => line.SetPointAt(2, new Point2d(40, 80)));
        // The stamp is shifted by 100,100, so the update has to keep a stamp the user placed.
        Edit<BlockReference>(Stamp().Handle.ToString(), stamp => stamp.TransformBy(Matrix3d.Displacement(new Vector3d(100, 100, 0))));
        Point3d moved = Stamp().Position;

        // The update is picked through a body corridor entity, not the path.
        TestHost.Type("PASSAGEUPDATE", Drawn().First(e => e.Layer == "Проезд_Коридор_кузов").Handle.ToString());

        // Exactly 40 m more than 77.59: only the straight leg grew.
        Assert.Contains("Длина пути: 117,59 м", _report);
        Assert.Equal(moved, Stamp().Position);
        Assert.Equal(1, StoredModels());
    }

    [Fact]
    public void PassageUpdate_RebuildsFromTheStoredPoints_WhenThePathIsGone()
    {
        string path = BuildOnCorner();
        // The path is erased, and _report is cleared so only a fresh report can pass the checks.
        TestHost.Type("ERASE", path, "");
        _report = null;

        // Picked through the stamp; with the path gone, the length must match the first build's.
        TestHost.Type("PASSAGEUPDATE", Stamp().Handle.ToString());

        Assert.Contains("Длина пути: 77,59 м", _report);
        Assert.Contains("Нарушений нет.", _report);
        Assert.Equal(1, StoredModels());
    }

    [Fact]
    public void PassageErase_RemovesTheDrawingAndTheModel_KeepsThePath()
    {
        string path = BuildOnCorner();

        string output = TestHost.Type("PASSAGEERASE", Stamp().Handle.ToString());

        Assert.Contains("Проезд «Седельный автопоезд» удалён.", output);
        // Only the source path is left.
        Assert.Equal(path, Drawn().Single().Handle.ToString());
        Assert.Equal(0, StoredModels());
    }

    [Fact]
    public void PassageSettings_AreKeptForTheNextBuild()
    {
        Host.ModalDialogHandler = form =>
        {
            // Chooses the rear lead point and a new layer prefix.
            Field<RadioButton>(form, "_leadRear").Checked = true;
            Field<TextBox>(form, "_layerPrefix").Text = "Трал_";
            var ok = form.Controls.OfType<Button>().Single(b => b.DialogResult == DialogResult.OK);
            // OK is clicked through OnClick so the dialog's own click handling runs before the
            // handler returns.
            typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ok, new object[] { EventArgs.Empty });
            return DialogResult.OK;
        };
        TestHost.Type("PASSAGESETTINGS");

        PassageSettings next = null;
        Host.ModalDialogHandler = form =>
        {
            // The next build dialog is read for the settings it starts with, then cancelled.
            next = ((PassageDialog)form).BuildSettings();
            return DialogResult.Cancel;
        };
        string output = TestHost.Type("PASSAGE");

        Assert.Contains("Построение отменено.", output);
        // The rear lead shows up as LeadPoint 1.
        Assert.Equal(1, next.LeadPoint);
        Assert.Equal("Трал_", next.LayerPrefix);
    }

    [Fact]
    public void PassageLibrary_SavesACopyOfABuiltInVehicle_ForTheNextBuild()
    {
        Host.ModalDialogHandler = form =>
        {
            TreeView tree = Field<TreeView>(form, "_tree");
            // Vehicles sit one level below the top nodes; the built-in drawbar truck is picked by
            // its Id.
            tree.SelectedNode = tree.Nodes.Cast<TreeNode>().SelectMany(n => n.Nodes.Cast<TreeNode>())
                .First(n => ((Vehicle)n.Tag).Id == "builtin-drawbar");
            // Handlers run in the order a user would trigger them: select, duplicate, rename,
            // save.
            Call(form, "OnTreeSelect");
            Call(form, "OnDuplicate");
            Field<TextBox>(form, "_name").Text = "Лесовоз";
            Call(form, "OnSave");
            return DialogResult.OK;
        };
        TestHost.Type("PASSAGELIBRARY");

        List<string> offered = null;
        Host.ModalDialogHandler = form =>
        {
            // The names of the vehicles the next build dialog offers.
            offered = Field<IList<Vehicle>>(form, "_vehicles").Select(v => v.Name).ToList();
            return DialogResult.Cancel;
        };
        TestHost.Type("PASSAGE");

        Assert.Contains("Лесовоз", offered);
        Assert.Contains("Грузовик с прицепом", offered);
        // The user library file is written in this test's profile folder.
        Assert.True(File.Exists(Path.Combine(_profile, "vehicles.json")));
    }
}
