/*
 * Declares shared types for the paving program: enumerations for view, fill, side, paving and
 * alignment choices, two bit-flag sets, the layout pattern schemes, ribbon label constants and the
 * contract for computing a layout.
 */
using System;
using System.Collections.Generic;

namespace Enumerations
{
	public enum ViewMode
	{
		None,
		First,
		Second,
		Third,
		Fourth
	}

	public enum FillMode
	{
		None,
		First,
		Second,
		Third
	}

	/// <summary>
	/// Each value is a distinct power of two, so values combine with bitwise OR; for example, Read
	/// | Write gives 3, and None (0) means no bit is set.
	/// </summary>
	[Flags]
	internal enum AccessFlags
	{
		None = 0,
		Read = 1,
		Write = 2,
		Execute = 4,
		Delete = 8
	}

	internal enum SortOrder
	{
		None,
		First,
		Second
	}

	public enum SideKind
	{
		None,
		First,
		Second,
		Third
	}

	internal enum JointType
	{
		None,
		First,
		Second
	}

	internal enum Direction
	{
		None,
		First,
		Second
	}

	public enum Visibility
	{
		None,
		First
	}

	/// <summary>
	/// Uses the same bit scheme as AccessFlags but with two bits, so combinations range from 0 to
	/// 3.
	/// </summary>
	[Flags]
	public enum OptionFlags
	{
		None = 0,
		Read = 1,
		Write = 2
	}

	internal enum Priority
	{
		None,
		First,
		Second
	}

	public enum PaveType
	{
		None,
		First,
		Second,
		Third,
		Fourth
	}

	public enum Alignment
	{
		None,
		First,
		Second,
		Third
	}

	internal enum Orientation
	{
		None,
		First,
		Second
	}
}

namespace ZenroZo.Paving.Core.Layout
{
	/// <summary>
	/// Member order fixes the underlying integers, from Grid = 0 to Custom = 5, so reordering
	/// changes any stored or cast value.
	/// </summary>
	public enum LayoutScheme
	{
		Grid,
		RunningHalf,
		RunningThird,
		Herringbone90,
		Herringbone45,
		Custom
	}
}

namespace App.PaverLayout
{
	internal static class ModuleConstants
	{
		public const string SiteUrl = "https://paverlayout.example";

		public const string RibbonTabName = "ZENROZO_TAB";

		public const string ModulesLabel = "Модули";
	}

	internal enum ModuleKind
	{
		None,
		First,
		Second
	}

	public enum PanelMode
	{
		None,
		First,
		Second
	}

	public interface ILayoutCalculator
	{
		List<List<Vector2>> CalculateLayout(IList<Vector2> points, List<Vector2[]> contours);
	}

	public enum ViewLayer
	{
		None,
		First,
		Second
	}
}
