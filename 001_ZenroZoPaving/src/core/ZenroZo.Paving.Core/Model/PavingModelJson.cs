/*
 * Saves a paving region model as JSON and loads it back, through private DTO classes whose short
 * property names form the file format. Save maps the model to a ModelDto stamped with the current
 * version and serialises it. Load rejects empty text, a null result and unknown versions before
 * FromDto rebuilds the model. Enum parsing and border validation throw InvalidOperationException
 * with string-table messages. ToLinear runs the load-side check on what it writes, so Save fails
 * on a border that Load would refuse.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenroZo.Paving.Core.Layout;
using App.PaverLayout;

namespace ZenroZo.Paving.Core.Model {

	/// <summary>نگاشت مدل به JSON.</summary>
	public static class PavingModelJson {
		/// <summary>
		/// Save always writes this; Load also accepts 1.
		/// </summary>
		public const int CurrentSchemaVersion = 2;

		public static string Save(PavingRegionModel model) {
			return JsonSerializer.Serialize(ToDto(model));
		}

		public static PavingRegionModel Load(string json) {
			if (string.IsNullOrEmpty(json)) {
				throw new InvalidOperationException(Strings.StringTable.Text264());
			}
			// Malformed JSON makes the serializer throw JsonException; the literal null yields
			// null, which is rejected below.
			ModelDto dto = JsonSerializer.Deserialize<ModelDto>(json);
			if (dto == null) {
				throw new InvalidOperationException(Strings.StringTable.Text265());
			}
			// Only versions 1 and 2 get through; 0 (the value when "v" is missing) is rejected.
			if (dto.Version != 1 && dto.Version != CurrentSchemaVersion) {
				throw new InvalidOperationException(Strings.StringTable.Text266() + dto.Version + Strings.StringTable.Text267() + CurrentSchemaVersion + Strings.StringTable.Text268());
			}
			return FromDto(dto);
		}

		private static ModelDto ToDto(PavingRegionModel m) {
			// A null model or input saves as a default LayoutInput with a null Id.
			LayoutInput i = m != null ? m.Input : null;
			if (i == null) {
				i = new LayoutInput();
			}
			// TileWidth/TileHeight are written to the TileLength/TileWidth properties and Name to
			// Spacing; FromDto maps them back the same way, so a round trip keeps each value.
			// Empty overrides and matrices are written as null. Mode None writes no linear block;
			// otherwise ToLinear throws if the settings or border are missing.
			return new ModelDto {
				Version = CurrentSchemaVersion,
				Id = m != null ? m.Id : null,
				Spacing = i.Name,
				TileLength = i.TileWidth,
				TileWidth = i.TileHeight,
				TileThickness = i.TileThickness,
				JointWidth = i.JointWidth,
				Scheme = i.Scheme.ToString(),
				Angle = i.Rotation,
				OriginX = i.Origin.X,
				OriginY = i.Origin.Y,
				force = i.IsDetailed,
				loops = ToLoops(i.Areas),
				colors = ToColors(i.Materials),
				Rows = i.FallbackMaterials != null ? new List<string>(i.FallbackMaterials) : null,
				matrix = ToMatrix(i.MaterialSequences),
				overrides = i.MaterialOverrides != null && i.MaterialOverrides.Count > 0 ? new Dictionary<string, string>(i.MaterialOverrides) : null,
				custom = ToCustom(i.Pattern),
				Mode = (int) i.Mode,
				linear = i.Mode == PanelMode.None
					? null
					: ToLinear(i.Settings)
			};
		}

		private static PavingRegionModel FromDto(ModelDto dto) {
			// Object initializers assign in order, so ParseMode throws on an undefined mode before
			// FromLinear runs. Settings test the raw dto.Mode, so a v2 file with mode 0 gets
			// default settings whatever "linear" holds.
			LayoutInput i = new LayoutInput {
				Name = dto.Spacing,
				TileWidth = dto.TileLength,
				TileHeight = dto.TileWidth,
				TileThickness = dto.TileThickness,
				JointWidth = dto.JointWidth,
				Scheme = ParseScheme(dto.Scheme),
				Rotation = dto.Angle,
				Origin = new Vector2(dto.OriginX, dto.OriginY),
				IsDetailed = dto.force,
				Pattern = FromCustom(dto.custom),
				// قالب v1 حامل mode نیست و در رفتار موتور خطی نداشته است؛
				// قالب v2 بدون مسیر چیدمان در mode: 0 مانند همان رفتار قبل می‌شود.
				Mode = dto.Version == 1 ? PanelMode.None : ParseMode(dto.Mode),
				Settings = dto.Version == 1 || dto.Mode == (int) PanelMode.None
					? new TileSettings()
					: FromLinear(dto.linear)
			};
			// Null lists in the DTO become empty, and null rows are skipped, so a sparse file
			// still loads.
			i.Areas.AddRange(FromLoops(dto.loops));
			i.Materials.AddRange(FromColors(dto.colors));
			if (dto.Rows != null) {
				i.FallbackMaterials.AddRange(dto.Rows);
			}
			i.MaterialSequences.AddRange(FromMatrix(dto.matrix));
			if (dto.overrides != null) {
				foreach (KeyValuePair<string, string> kv in dto.overrides) {
					i.MaterialOverrides[kv.Key] = kv.Value;
				}
			}
			return new PavingRegionModel {
				Id = dto.Id,
				Input = i
			};
		}

		private static PanelMode ParseMode(int mode) {
			// Rejects integers with no PanelMode member, since a cast alone would accept them.
			if (!Enum.IsDefined(typeof(PanelMode), mode)) {
				throw new InvalidOperationException(Strings.StringTable.Text269() + mode + Strings.StringTable.Text270());
			}
			return (PanelMode) mode;
		}

		private static LinearDto ToLinear(TileSettings linear) {
			if (linear == null || linear.Border == null) {
				throw new InvalidOperationException(Strings.StringTable.Text271());
			}
			LinearDto dto = new LinearDto {
				XValues = new List<double>(),
				YValues = new List<double>(),
				bulges = new List<double>(linear.Border.Bulges),
				closed = linear.Border.IsClosed,
				handle = linear.Border.Handle,
				Side = (int) linear.Side,
				width = linear.BandWidth,
				count = linear.RowCount,
				start = linear.StartOffset,
				reverse = linear.IsReversed
			};
			foreach (Vector2 v in linear.Border.Points) {
				dto.XValues.Add(v.X);
				dto.YValues.Add(v.Y);
			}
			// مسیر ذخیره‌شده با همان محدودهٔ بارگذاری اعتبارسنجی می‌شود تا ذخیره تا بستن/بازسازی پایدار بماند.
			FromLinear(dto);
			return dto;
		}

		/// <summary>
		/// Throws rather than repairing the data, and the rejected cases match those ToLinear
		/// checks on save.
		/// </summary>
		private static TileSettings FromLinear(LinearDto dto) {
			// The border needs at least 2 points with equal x/y counts, a defined Side, a finite
			// positive width, count ≥ 1 and a finite start ≥ 0. Bulges may be null, empty, one per
			// point, or, for an open path only, one fewer: 3 open points take 2 bulges, but 3
			// closed points with 2 are rejected.
			if (dto == null || dto.XValues == null || dto.YValues == null || dto.XValues.Count < 2 || dto.XValues.Count != dto.YValues.Count
			 || !Enum.IsDefined(typeof(ViewLayer), dto.Side)
			 || !AngleMath.IsFinite(dto.width) || dto.width <= 0 || dto.count < 1
			 || !AngleMath.IsFinite(dto.start) || dto.start < 0
			 || (dto.bulges != null && dto.bulges.Count != 0 && dto.bulges.Count != dto.XValues.Count
				 && (dto.closed || dto.bulges.Count != dto.XValues.Count - 1))) {
				throw new InvalidOperationException(Strings.StringTable.Text272());
			}
			TileSettings v = new TileSettings {
				Side = (ViewLayer) dto.Side,
				BandWidth = dto.width,
				RowCount = dto.count,
				StartOffset = dto.start,
				IsReversed = dto.reverse
			};
			v.Border.IsClosed = dto.closed;
			// A missing handle becomes a string-table default.
			v.Border.Handle = dto.handle ?? Strings.StringTable.Text007();
			for (int i = 0; i < dto.XValues.Count; i++) {
				// Missing bulges are padded with 0, so every loaded border has exactly one bulge
				// per point.
				double b = dto.bulges != null && i < dto.bulges.Count ? dto.bulges[i] : 0;
				// An open path's last vertex has no following edge, so a non-zero bulge there is
				// refused.
				if (!dto.closed && i == dto.XValues.Count - 1 && b != 0) {
					throw new InvalidOperationException(Strings.StringTable.Text273());
				}
				if (!AngleMath.IsFinite(dto.XValues[i]) || !AngleMath.IsFinite(dto.YValues[i]) || !AngleMath.IsFinite(b)) {
					throw new InvalidOperationException(Strings.StringTable.Text274());
				}
				v.Border.Points.Add(new Vector2(dto.XValues[i], dto.YValues[i]));
				v.Border.Bulges.Add(b);
			}
			return v;
		}

		private static LayoutScheme ParseScheme(string name) {

			LayoutScheme v;
			// Enum.TryParse also accepts numeric text such as "99", so IsDefined turns away
			// numbers that name no member.
			if (string.IsNullOrEmpty(name)
			 || !Enum.TryParse(name, out v)
			 || !Enum.IsDefined(typeof(LayoutScheme), v)) {
				throw new InvalidOperationException(Strings.StringTable.Text275() + name + Strings.StringTable.Text276());
			}
			return v;
		}

		private static List<LoopDto> ToLoops(List<Vector2[]> loops) {
			List<LoopDto> result = new List<LoopDto>(loops.Count);
			foreach (Vector2[] loop in loops) {
				LoopDto d = new LoopDto { XValues = new List<double>(loop.Length), YValues = new List<double>(loop.Length) };
				foreach (Vector2 v in loop) {
					d.XValues.Add(v.X);
					d.YValues.Add(v.Y);
				}
				result.Add(d);
			}
			return result;
		}

		private static List<Vector2[]> FromLoops(List<LoopDto> dtos) {
			List<Vector2[]> result = new List<Vector2[]>();
			if (dtos == null) {
				return result;
			}
			foreach (LoopDto d in dtos) {
				if (d == null || d.XValues == null || d.YValues == null) {
					continue;
				}
				// Mismatched x/y lists are cut to the shorter length instead of being rejected.
				int n = System.Math.Min(d.XValues.Count, d.YValues.Count);
				Vector2[] pts = new Vector2[n];
				for (int i = 0; i < n; i++) {
					pts[i] = new Vector2(d.XValues[i], d.YValues[i]);
				}
				result.Add(pts);
			}
			return result;
		}

		private static List<ColorDto> ToColors(List<Material> colors) {
			List<ColorDto> result = new List<ColorDto>(colors.Count);
			foreach (Material c in colors) {
				result.Add(new ColorDto { Name = c.Name, Argb = c.Color });
			}
			return result;
		}

		private static List<Material> FromColors(List<ColorDto> dtos) {
			List<Material> result = new List<Material>();
			if (dtos == null) {
				return result;
			}
			foreach (ColorDto d in dtos) {
				result.Add(new Material { Name = d.Name, Color = d.Argb });
			}
			return result;
		}

		private static List<List<string>> ToMatrix(List<string[]> matrix) {
			if (matrix == null || matrix.Count == 0) {
				return null;
			}
			List<List<string>> result = new List<List<string>>(matrix.Count);
			foreach (string[] row in matrix) {
				result.Add(new List<string>(row));
			}
			return result;
		}

		private static List<string[]> FromMatrix(List<List<string>> dtos) {
			List<string[]> result = new List<string[]>();
			if (dtos == null) {
				return result;
			}
			foreach (List<string> row in dtos) {
				// A null row loads as an empty array, keeping row positions.
				result.Add(row != null ? row.ToArray() : new string[0]);
			}
			return result;
		}

		private static CustomDto ToCustom(TilePattern custom) {
			if (custom == null) {
				return null;
			}
			CustomDto d = new CustomDto { Columns = custom.Width, Rows = custom.Height, tiles = new List<CustomTileDto>(custom.Cells.Count) };
			foreach (PatternCell t in custom.Cells) {
				d.tiles.Add(new CustomTileDto { X = t.OffsetX, Y = t.OffsetY, Vertical = t.Rotated });
			}
			return d;
		}

		private static TilePattern FromCustom(CustomDto dto) {
			if (dto == null) {
				return null;
			}
			TilePattern c = new TilePattern { Width = dto.Columns, Height = dto.Rows };
			if (dto.tiles != null) {
				foreach (CustomTileDto t in dto.tiles) {
					c.Cells.Add(new PatternCell { OffsetX = t.X, OffsetY = t.Y, Rotated = t.Vertical });
				}
			}
			return c;
		}

		/// <summary>Serialised form of a <see cref="PavingRegionModel"/>.</summary>
		private sealed class ModelDto {
			/// <summary>
			/// Property names are the JSON keys. Properties without an attribute, such as force,
			/// loops or linear, are written under their C# names, so renaming them changes the file
			/// format.
			/// </summary>
			[JsonPropertyName("v")]
			public int Version { get; set; }
			[JsonPropertyName("id")]
			public string Id { get; set; }
			[JsonPropertyName("sn")]
			public string Spacing { get; set; }
			[JsonPropertyName("tl")]
			public double TileLength { get; set; }
			[JsonPropertyName("tw")]
			public double TileWidth { get; set; }
			[JsonPropertyName("tt")]
			public double TileThickness { get; set; }
			[JsonPropertyName("jm")]
			public double JointWidth { get; set; }
			[JsonPropertyName("sch")]
			public string Scheme { get; set; }
			[JsonPropertyName("ang")]
			public double Angle { get; set; }
			[JsonPropertyName("bx")]
			public double OriginX { get; set; }
			[JsonPropertyName("by")]
			public double OriginY { get; set; }
			public bool force { get; set; }
			public List<LoopDto> loops { get; set; }
			public List<ColorDto> colors { get; set; }
			[JsonPropertyName("rows")]
			public List<string> Rows { get; set; }
			public List<List<string>> matrix { get; set; }
			public Dictionary<string, string> overrides { get; set; }
			public CustomDto custom { get; set; }
			[JsonPropertyName("mode")]
			public int Mode { get; set; }
			public LinearDto linear { get; set; }
		}

		/// <summary>
		/// Stores the border as parallel x and y lists plus a bulge list, checked together by
		/// FromLinear.
		/// </summary>
		private sealed class LinearDto {
			[JsonPropertyName("xs")]
			public List<double> XValues { get; set; }
			[JsonPropertyName("ys")]
			public List<double> YValues { get; set; }
			public List<double> bulges { get; set; }
			public bool closed { get; set; }
			public string handle { get; set; }
			[JsonPropertyName("side")]
			public int Side { get; set; }
			public double width { get; set; }
			public int count { get; set; }
			public double start { get; set; }
			public bool reverse { get; set; }
		}

		private sealed class LoopDto {
			[JsonPropertyName("xs")]
			public List<double> XValues { get; set; }
			[JsonPropertyName("ys")]
			public List<double> YValues { get; set; }
		}

		private sealed class ColorDto {
			[JsonPropertyName("name")]
			public string Name { get; set; }
			[JsonPropertyName("argb")]
			public int Argb { get; set; }
		}

		private sealed class CustomDto {
			[JsonPropertyName("cw")]
			public int Columns { get; set; }
			[JsonPropertyName("ch")]
			public int Rows { get; set; }
			public List<CustomTileDto> tiles { get; set; }
		}

		private sealed class CustomTileDto {
			[JsonPropertyName("x")]
			public int X { get; set; }
			[JsonPropertyName("y")]
			public int Y { get; set; }
			[JsonPropertyName("vert")]
			public bool Vertical { get; set; }
		}

	}

}
