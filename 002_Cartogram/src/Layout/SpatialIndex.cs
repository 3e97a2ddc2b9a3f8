using System;
using System.Collections.Generic;
using Resources;

namespace Cartogram2;


/// <summary>
/// Builds reusable candidate sets by binning rectangles into a coarse grid.
/// </summary>
internal sealed class SpatialIndex
{

	/// <summary>
	/// The spatial grid cell size.
	/// </summary>
	private readonly double cellSize;

	/// <summary>
	/// Rectangle indexes by spatial grid cell.
	/// </summary>
	private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();

	/// <summary>
	/// Indexes of rectangles that cover too many cells to bin.
	/// </summary>
	private readonly List<int> oversized = new List<int>();

	/// <summary>
	/// All inserted rectangle indexes.
	/// </summary>
	private readonly HashSet<int> all = new HashSet<int>();

	/// <summary>
	/// Initializes a new instance of the <see cref="SpatialIndex"/> class.
	/// </summary>
	/// <param name="cellSize">The spatial grid cell size; it must be positive and finite.</param>
	public SpatialIndex(double cellSize)
	{
		this.cellSize = cellSize;
	}

	/// <summary>
	/// Converts a coordinate to its signed grid index.
	/// </summary>
	/// <param name="coordinate">The coordinate.</param>
	private int ToCell(double coordinate)
	{
		// Floor, not truncation: with cellSize 10, -5 maps to cell -1, not 0.
		double cell = Math.Floor(coordinate / cellSize);
		// The range is checked before the cast, because int cannot hold a larger value.
		if (cell < -2147483648.0 || cell > 2147483647.0)
		{
			throw new ArgumentOutOfRangeException(StringTable.GetString34(), StringTable.GetString390());
		}
		return (int)cell;
	}

	/// <summary>
	/// Calculates the inclusive grid region for a rectangle and whether it is small enough to bin.
	/// </summary>
	/// <param name="bounds">The rectangle to locate.</param>
	/// <param name="minX">The minimum x grid index.</param>
	/// <param name="minY">The minimum y grid index.</param>
	/// <param name="maxX">The maximum x grid index.</param>
	/// <param name="maxY">The maximum y grid index.</param>
	private bool TryGetCellRange(Bounds bounds, out int minX, out int minY, out int maxX, out int maxY)
	{
		minX = ToCell(bounds.Left);
		minY = ToCell(bounds.Top);
		maxX = ToCell(bounds.Right);
		maxY = ToCell(bounds.Bottom);
		// Computed in double so the spans cannot overflow int. Edges are inclusive, so 0..25 at
		// cellSize 10 spans 3×3 = 9 cells.
		return ((double)maxX - (double)minX + 1.0) * ((double)maxY - (double)minY + 1.0) <= 4096.0;
	}

	/// <summary>
	/// Adds a rectangle index to all grid cells it intersects.
	/// </summary>
	/// <param name="index">The rectangle index.</param>
	/// <param name="bounds">The rectangle.</param>
	public void Insert(int index, Bounds bounds)
	{
		// Recorded before the size check so oversized rectangles still appear in the fallback
		// query.
		all.Add(index);
		int minX;
		int minY;
		int maxX;
		int maxY;
		if (!TryGetCellRange(bounds, out minX, out minY, out maxX, out maxY))
		{
			oversized.Add(index);
			return;
		}
		// long counters keep y++ from overflowing when maxY is int.MaxValue.
		for (long y = minY; y <= maxY; y++)
		{
			for (long x = minX; x <= maxX; x++)
			{
				// x fills the high 32 bits, and the uint cast stops a negative y from
				// sign-extending over them.
				long key = (x << 32) ^ (long)(uint)y;
				if (!cells.TryGetValue(key, out var list))
				{
					list = new List<int>();
					cells.Add(key, list);
				}
				list.Add(index);
			}
		}
	}

	/// <summary>
	/// Gets a hash set of rectangle indexes near the supplied rectangle.
	/// </summary>
	/// <param name="bounds">The query rectangle.</param>
	public HashSet<int> Query(Bounds bounds)
	{
		int minX;
		int minY;
		int maxX;
		int maxY;
		if (!TryGetCellRange(bounds, out minX, out minY, out maxX, out maxY))
		{
			return new HashSet<int>(all);
		}
		// Oversized rectangles sit in no cell, so they seed every result. The set also merges
		// indexes found in several cells.
		HashSet<int> result = new HashSet<int>(oversized);
		for (long y = minY; y <= maxY; y++)
		{
			for (long x = minX; x <= maxX; x++)
			{
				long key = (x << 32) ^ (long)(uint)y;
				if (cells.TryGetValue(key, out var list))
				{
					foreach (int item in list)
					{
						result.Add(item);
					}
				}
			}
		}
		return result;
	}
}
