/*
 * Drawing-side helpers for the cartogram output in an AutoCAD database. AnnotationScale2 converts
 * millimetre sizes by the drawing's insertion units and reads or applies the current annotation
 * scale. CellLabelWriter builds named block definitions with attribute slots for cell labels,
 * reusing a definition when its name already exists. It also inserts references, fills their
 * attributes, and erases unreferenced cartogram definitions for a key. Every call works inside a
 * caller-supplied Transaction. FillAttributes must run after InsertBlockReference, because
 * attributes take the reference's transform.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Cartogram.Core.Model;
using Cartogram2;
 
namespace Cartogram
{
    /// <summary>
    /// Prevody velikosti podle jednotek vykresu a anotativni meritko.
    /// </summary>
    internal static class AnnotationScale2
    {
        private const string AnnotationScaleVarName = "ACDB_ANNOTATIONSCALES";
 
        /// <summary>
        /// Prevod velikosti zadane v milimetrech do jednotek vykresu.
        /// </summary>
        public static double ToMetres(Database db, double sizeExtant)
        {
            // Divides a millimetre size by 1, 10 or 1000 for drawings in mm, cm or metres. Any
            // other unit is treated as metres, so 2.5 becomes 0.0025.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters: // drawing in mm
                    return sizeExtant;
                case UnitsValue.Centimeters: // drawing in cm
                    return sizeExtant / 10.0;
                case UnitsValue.Meters: // drawing in meters
                    return sizeExtant / 1000.0;
                default: // unknown to fallback onto assume meters
                    return sizeExtant / 1000.0;
            }
        }
 
        /// <summary>
        /// Prirazeni aktualniho anotacniho meritka jako kontextu entity.
        /// </summary>
        public static void MakeAnnotative(Database db, Entity entity)
        {
            // The entity is flagged annotative even when no context collection or current context
            // is found; in that case no scale context is added.
            entity.Annotative = AnnotativeStates.True;
 
            // The context collection is looked up by a name taken from the resource string table.
            ObjectContextCollection c = db.ObjectContextManager.GetContextCollection(Resources.StringTable.GetString409());
            if (c == null)
                return;
 
            ObjectContext currentContext = c.CurrentContext;
            if (currentContext == null)
                return;
            // The HasContext check keeps the same context from being added twice.
            if (!entity.HasContext(currentContext))
                entity.AddContext(currentContext);
        }
 
        /// <summary>
        /// Pomer jednotek vykresu a papiru aktualniho anotacniho meritka.
        /// </summary>
        /// <param name="db">vykreslovaci database</param>
        /// <returns>pomer, 1 pokud meritko neni nastaveno</returns>
        public static double GetDrawingScale(Database db)
        {
            AnnotationScale cannoscale = db.Cannoscale;
            // A missing scale or non-positive paper units gives 1. Otherwise the result is the
            // plain ratio, so 500 drawing units per 1 paper unit returns 500.
            if (cannoscale == null || cannoscale.PaperUnits <= 0.0)
                return 1.0;
            return cannoscale.DrawingUnits / cannoscale.PaperUnits;
        }
 
        /// <summary>
        /// Velikost v jednotkach vykresu pro zadane meritko, pri nekladnem meritku se pouzije 500.
        /// </summary>
        /// <param name="db">vykreslovaci databaze</param>
        /// <param name="drawingPaperUnitsToDrawingUnitsRatio">meritko</param>
        /// <returns>velikost v jednotkach vykresu</returns>
        public static double ToAnnotationSize(Database db, double drawingPaperUnitsToDrawingUnitsRatio)
        {
            // Non-positive ratios fall back to 500. The result is one millimetre in drawing units
            // times the ratio, for example 0.001 × 500 = 0.5 in a metre drawing.
            if (drawingPaperUnitsToDrawingUnitsRatio <= 0)
                drawingPaperUnitsToDrawingUnitsRatio = 500;
            return ToMetres(db, 1.0) * drawingPaperUnitsToDrawingUnitsRatio;
        }
    }
 
    /// <summary>
    /// Bloky popisu bunek kartogramu – definice atributu, vkladani a uklid nepouzitych definic.
    /// </summary>
    internal static class CellLabelWriter
    {
        public const string PrTag = "PR";
        public const string FkTag = "FK";
        public const string RbTag = "RB";
        public const string NumTag = "NUM";
        public const string NasTag = "NAS";
        public const string PolygonOps = "VYM";
        public const string PlTag = "PL";
        /// <summary>
        /// FormulaChars and FormulaChars2 are label offsets from the block origin as multiples of
        /// text height, horizontal and vertical. FormulaChars also pads the label width.
        /// </summary>
        private const double FormulaChars = 0.35;
        private const double FormulaChars2 = 0.18;
        /// <summary>
        /// Character width and the cross's half-height, both as multiples of text height.
        /// </summary>
        private const double SymbolWidth = 0.7;
        private const double CrossHeightFactor = 1.3;
 
        public static ObjectId CreateCellBlock(Database db, Transaction tr, StyleSettings style, ObjectId textStyleId, ObjectId topLayerId, ObjectId bottomLayerId, ObjectId leftLayerId, ObjectId crossLayerId, string increment)
        {
            // The definition name comes from the increment and the style. If a definition with
            // that name exists, it is returned as is, without rebuilding its contents.
            string btrName = StyleKeyBuilder.BuildNodeLayerName(increment, style);
            ObjectId existingId;
            if (ExistsBlockDefinition(db, tr, btrName, out existingId))
                return existingId;
 
            BlockTableRecord btr = CreateBlockDefinition(db, tr, btrName);
            double iconHeightMm = style.ElevationHeightMm;
            // Three attributes sit around the origin. Two are at x = +0.35h: one above the axis on
            // its baseline, one below it hanging from its top. The third is at x = -0.35h above
            // the axis, right-aligned. For h = 2 the offsets are 0.7 and 0.36.
            CreateTextDefinition(btr, tr, Resources.StringTable.GetString410(), Resources.StringTable.GetString280(), iconHeightMm, FormulaChars * iconHeightMm, FormulaChars2 * iconHeightMm, TextHorizontalMode.TextLeft, TextVerticalMode.TextBase, topLayerId, textStyleId);
            CreateTextDefinition(btr, tr, Resources.StringTable.GetString411(), Resources.StringTable.GetString281(), iconHeightMm, FormulaChars * iconHeightMm, -FormulaChars2 * iconHeightMm, TextHorizontalMode.TextLeft, TextVerticalMode.TextTop, bottomLayerId, textStyleId);
            CreateTextDefinition(btr, tr, Resources.StringTable.GetString412(), Resources.StringTable.GetString282(), iconHeightMm, -FormulaChars * iconHeightMm, FormulaChars2 * iconHeightMm, TextHorizontalMode.TextRight, TextVerticalMode.TextBase, leftLayerId, textStyleId);
            CreateInsideStyleCross(btr, tr, style, crossLayerId);
            return btr.ObjectId;
        }
 
        private static void CreateInsideStyleCross(BlockTableRecord btr, Transaction tr, StyleSettings style, ObjectId lateralBlockId)
        {
            // Draws a cross at the origin: the horizontal arm spans ±CalculateLabelWidth and the
            // vertical arm ±1.3 × text height.
            double FormulaHeightMm = (double)style.ElevationHeightMm * CrossHeightFactor;
            CreateLine(btr, tr, new Point3d(-CalculateLabelWidth(style), 0.0, 0.0), new Point3d(CalculateLabelWidth(style), 0.0, 0.0), lateralBlockId);
            CreateLine(btr, tr, new Point3d(0.0, FormulaHeightMm, 0.0), new Point3d(0.0, -FormulaHeightMm, 0.0), lateralBlockId);
        }
 
        /// <summary>
        /// Width is text height × ((4 + digits) × 0.7 + 0.35), with negative digits counted as 0.
        /// Example: height 2 with 2 digits gives 2 × 4.55 = 9.1.
        /// </summary>
        public static double CalculateLabelWidth(StyleSettings style)
        {
            int digits = (style.ElevationDigits < 0) ? 0 : style.ElevationDigits;
            int totalDigits = 4 + digits;
            double textHeightMm = style.ElevationHeightMm;
            double formulaWidthMm = totalDigits * SymbolWidth + FormulaChars;
            return textHeightMm * formulaWidthMm;
        }
 
        public static ObjectId CreateVolumeBlock(Database db, Transaction tr, StyleSettings style, ObjectId noIconBlockId, ObjectId atributIconBlockId, string incrementMultiplier)
        {
            string blockName = StyleKeyBuilder.BuildFaceLayerName(incrementMultiplier, style);
            ObjectId result;
            if (ExistsBlockDefinition(db, tr, blockName, out result))
            {
                return result;
            }
            BlockTableRecord blockTableRecord = CreateBlockDefinition(db, tr, blockName);
            double textHeight = style.VolumeHeightMm;
            double lineSpacing = textHeight * 1.4;
            // Rows stack downward from firstOffset, centred on the origin. For n rows with spacing
            // 1.4h, the first sits at (n - 1) × spacing / 2. With all four rows shown and h = 2,
            // they sit at 4.2, 1.4, -1.4 and -4.2.
            double firstOffset = ((style.ShowCellNumber ? 1 : 0) + (style.ShowVolumes ? 2 : 0) + (style.ShowAreas ? 1 : 0) - 1) * lineSpacing * 0.5;
            int row = 0;
            if (style.ShowCellNumber)
            {
                // By CreateTextDefinition's parameter order, atributIconBlockId becomes the
                // attribute layer and noIconBlockId the text style.
                CreateTextDefinition(blockTableRecord, tr, Resources.StringTable.GetString413(), Resources.StringTable.GetString414(), textHeight, 0.0, firstOffset - lineSpacing * row++, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, atributIconBlockId, noIconBlockId);
            }
            if (style.ShowVolumes)
            {
                CreateTextDefinition(blockTableRecord, tr, Resources.StringTable.GetString415(), Resources.StringTable.GetString317(), textHeight, 0.0, firstOffset - lineSpacing * row++, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, atributIconBlockId, noIconBlockId);
                CreateTextDefinition(blockTableRecord, tr, Resources.StringTable.GetString416(), Resources.StringTable.GetString318(), textHeight, 0.0, firstOffset - lineSpacing * row++, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, atributIconBlockId, noIconBlockId);
            }
            if (style.ShowAreas)
            {
                // The area row is always last, so it uses row without advancing it.
                CreateTextDefinition(blockTableRecord, tr, Resources.StringTable.GetString417(), Resources.StringTable.GetString418(), textHeight, 0.0, firstOffset - lineSpacing * row, TextHorizontalMode.TextMid, TextVerticalMode.TextVerticalMid, atributIconBlockId, noIconBlockId);
            }
            return blockTableRecord.ObjectId;
        }
 
        public static BlockReference InsertBlockReference(BlockTableRecord target, Transaction tr, ObjectId defId, Point3d at, double scale, double rotation, ObjectId layerId)
        {
            // Scale is uniform on all axes. No attributes are added here; FillAttributes supplies
            // them afterwards.
            BlockReference block = new BlockReference(at, defId);
            block.ScaleFactors = new Scale3d(scale, scale, scale);
            block.Rotation = rotation;
            block.LayerId = layerId;
            target.AppendEntity(block);
            tr.AddNewlyCreatedDBObject(block, true);
            return block;
        }
 
        public static void FillAttributes(Database db, Transaction tr, BlockReference blockReference, ObjectId defId, IDictionary<string, string> extraValues, IDictionary<string, short> extraColors)
        {
            BlockTableRecord definition = (BlockTableRecord)tr.GetObject(defId, OpenMode.ForRead);
            // Walks the definition's entities and creates an attribute reference only for
            // attribute definitions whose tag maps to a non-null value. Other tags get no
            // attribute on this reference.
            foreach (ObjectId childId in definition)
            {
                AttributeDefinition childDef = tr.GetObject(childId, OpenMode.ForRead) as AttributeDefinition;
                if (childDef == null || !extraValues.TryGetValue(childDef.Tag, out string value) || value == null)
                    continue;
                AttributeReference styleAttribute = new AttributeReference();
                // Positions the attribute through the reference's current transform, so position,
                // scale and rotation must already be set.
                styleAttribute.SetAttributeFromBlock(childDef, blockReference.BlockTransform);
                styleAttribute.TextString = value;
                styleAttribute.LockPositionInBlock = true;
                // Color is applied only when a positive color index is given for the tag;
                // otherwise no color is set here.
                if (extraColors != null && extraColors.TryGetValue(childDef.Tag, out short color) && color > 0)
                    styleAttribute.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, color);
                blockReference.AttributeCollection.AppendAttribute(styleAttribute);
                tr.AddNewlyCreatedDBObject(styleAttribute, true);
                // Alignment is adjusted only after the attribute has joined the reference and the
                // transaction.
                styleAttribute.AdjustAlignment(db);
            }
        }
 
        /// <summary>
        /// Erases block definitions whose names pass IsCartogramLayer and contain the key's marker,
        /// if they have no block references. The current node and face definitions for the key are
        /// always kept. Records that fail to open or erase are skipped silently.
        /// </summary>
        public static void EraseUnusedBlocks(Database db, Transaction tr, string key, StyleSettings style)
        {
            string nodeBlockName = StyleKeyBuilder.BuildNodeLayerName(key, style);
            string faceBlockName = StyleKeyBuilder.BuildFaceLayerName(key, style);
            string marker = StyleKeyBuilder.WrapWithMarkers(key);
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            foreach (ObjectId btrId in bt)
            {
                BlockTableRecord btr;
                try
                {
                    btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                }
                catch (Exception)
                {
                    continue;
                }
 
                string name = btr.Name;
                if (!StyleKeyBuilder.IsCartogramLayer(name) || name.IndexOf(marker, StringComparison.Ordinal) < 0 || name == nodeBlockName || name == faceBlockName)
                    continue;
 
                try
                {
                    // A definition that still has references is kept.
                    if (btr.GetBlockReferenceIds(true, true).Count > 0)
                        continue;
                    // Upgrades the read-opened record so it can be erased; the transaction must
                    // allow writes.
                    btr.UpgradeOpen();
                    btr.Erase();
                }
                catch (Exception)
                {
                }
            }
        }
 
        private static bool ExistsBlockDefinition(Database db, Transaction tr, string btrName, out ObjectId id)
        {
            // id stays ObjectId.Null when the name is absent.
            id = ObjectId.Null;
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead, false);
            if (!bt.Has(btrName))
                return false;
            id = bt[btrName];
            return true;
        }
 
        private static BlockTableRecord CreateBlockDefinition(Database db, Transaction tr, string btrName)
        {
            // Opens the block table for write and adds a record with its origin at (0,0,0).
            // Callers check the name with ExistsBlockDefinition before calling this.
            BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite, false);
            BlockTableRecord newBtr = new BlockTableRecord();
            newBtr.Name = (btrName);
            newBtr.Origin = Point3d.Origin;
            bt.Add(newBtr);
            tr.AddNewlyCreatedDBObject(newBtr, true);
            return newBtr;
        }
 
        private static void CreateTextDefinition(BlockTableRecord btr, Transaction tr, string tag, string prompt, double heightMm, double xMm, double yMm, TextHorizontalMode hMode, TextVerticalMode vMode, ObjectId iconLayerId, ObjectId textStyleId)
        {
            AttributeDefinition att = new AttributeDefinition();
            att.Tag = tag;
            att.Prompt = prompt;
            // The tag doubles as the attribute's default text.
            att.TextString = tag;
            att.Height = heightMm;
            att.LayerId = iconLayerId;
            att.TextStyleId = textStyleId;
            att.LockPositionInBlock = true;
            BlockTextHelpers.SetTextAlignment(att, new Point3d(xMm, yMm, 0.0), hMode, vMode);
            btr.AppendEntity(att);
            tr.AddNewlyCreatedDBObject(att, true);
        }
 
        private static void CreateLine(BlockTableRecord btr, Transaction tr, Point3d from, Point3d to, ObjectId layerId)
        {
            Line line = new Line(from, to);
            line.LayerId = layerId;
            btr.AppendEntity(line);
            tr.AddNewlyCreatedDBObject(line, true);
        }
    }
}
