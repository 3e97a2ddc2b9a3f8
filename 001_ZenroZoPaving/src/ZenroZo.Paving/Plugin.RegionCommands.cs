/*
 * Resolves which paving region a command works on and refreshes it. PickRegion tries the
 * pre-selection first, then the only stored region, then an entity the user picks. It takes the
 * region id from that entity's first XData tag and loads the region through RegionStore.
 * DescribeRegion rebuilds, redraws and saves a region and returns a summary message.
 * ConfirmReplace asks before material overrides are discarded.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ZenroZo.Paving.Core.Layout;
using ZenroZo.Paving.Core.Model;
using Dialogs;
using Strings;
using AcadDb = Autodesk.AutoCAD.DatabaseServices.Database;
using CoreLayoutInput = ZenroZo.Paving.Core.Layout.LayoutInput;

namespace App.PaverLayout;

internal static class RegionPicker
{
	public static bool ConfirmReplace(CoreLayoutInput existing, CoreLayoutInput replacement)
	{
		// No prompt is needed when there are no overrides to lose or the two inputs compare equal.
		if (existing.MaterialOverrides.Count == 0 || LayoutComparer.LayoutsEqual(existing, replacement))
		{
			return true;
		}

		// Button2 makes No the default, so pressing Enter returns false.
		var result = System.Windows.Forms.MessageBox.Show(
			StringTable.Text381() + existing.MaterialOverrides.Count + StringTable.Text382(),
			StringTable.Text048(),
			System.Windows.Forms.MessageBoxButtons.YesNo,
			System.Windows.Forms.MessageBoxIcon.Warning,
			System.Windows.Forms.MessageBoxDefaultButton.Button2);
		if (result != System.Windows.Forms.DialogResult.Yes)
		{
			return false;
		}

		// Accepting clears the overrides on the caller's replacement object in place.
		replacement.MaterialOverrides.Clear();
		return true;
	}

	public static string DescribeRegion(AcadDb database, Transaction transaction, PavingRegionModel region)
	{
		// Order matters within the caller's transaction: build the layout, call EraseTagged for
		// the region Id, draw, then save the model.
		LayoutResult layout = LayoutGenerator.BuildLayout(region.Input, new PavingRegionBuilder());
		PavingDrawer.EraseTagged(database, transaction, region.Id);
		PavingDrawer.DrawPaving(database, transaction, region, layout);
		RegionStore.SaveRegion(database, transaction, region);
		string text = StringTable.Text383() + layout.Pieces.Count + StringTable.Text018();
		foreach (string warning in layout.Warnings)
		{
			text = text + warning + StringTable.Text008();
		}

		return text;
	}

	public static PavingRegionModel? PickRegion(AcadDb database, Transaction transaction, Editor editor)
	{
		// The first qualifying pre-selected entity decides the result. Its LoadRegion result is
		// returned even when it is null, with no fall-back to the prompts below.
		PromptSelectionResult selection = editor.SelectImplied();
		if (selection.Status == PromptStatus.OK)
		{
			foreach (SelectedObject selected in selection.Value)
			{
				Entity? entity = transaction.GetObject(selected.ObjectId, OpenMode.ForRead) as Entity;
				if (entity != null && IsRenderedPavingEntity(entity))
				{
					string? id = XDataHelper.ReadFirstTag(entity);
					if (id != null)
					{
						return RegionStore.LoadRegion(database, transaction, id);
					}
				}
			}
		}

		var regions = RegionStore.LoadAllRegions(database, transaction);
		// With exactly one stored region the user is not asked to pick anything.
		if (regions.Count == 1)
		{
			return regions[0];
		}

		if (regions.Count == 0)
		{
			editor.WriteMessage(StringTable.Text384());
			return null;
		}

		PromptEntityResult entityPrompt = editor.GetEntity(StringTable.Text385());
		if (entityPrompt.Status != PromptStatus.OK)
		{
			return null;
		}

		Entity? selectedEntity = transaction.GetObject(entityPrompt.ObjectId, OpenMode.ForRead) as Entity;
		string? regionId = selectedEntity != null && IsRenderedPavingEntity(selectedEntity)
			? XDataHelper.ReadFirstTag(selectedEntity)
			: null;
		if (regionId == null)
		{
			editor.WriteMessage(StringTable.Text386());
			return null;
		}

		return RegionStore.LoadRegion(database, transaction, regionId);
	}

	private static bool IsRenderedPavingEntity(Entity entity)
	{
		// TableBuilder passes this same StringTable value to SetTaggedData for the summary table.
		return XDataHelper.ReadSecondTag(entity) != StringTable.Text387();
	}
}
