/*
 * Helpers for placing single-line text and for moving, measuring and cloning block references
 * together with their attribute references. SetTextAlignment and GetTextAnchor share one rule:
 * left/baseline text is anchored by Position, and every other alignment by AlignmentPoint.
 * MoveBlockWithAttributes moves a block and then snaps each attribute to a target it worked out
 * beforehand; MoveBlockToPoint is built on it. The cloning methods return world-space copies of
 * the definition geometry and the attribute references, such as the preview entities of
 * BlockMoveJig. Every object is read through the transaction that the caller passes in.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Resources;
namespace Cartogram
{
    internal static class BlockTextHelpers
    {
        /// <summary>
        /// Position is always written. AlignmentPoint is written only for modes other than
        /// left/baseline, matching the point GetTextAnchor reads back.
        /// </summary>
        public static void SetTextAlignment(DBText text, Point3d point, TextHorizontalMode horizontalMode, TextVerticalMode verticalMode)
        {
            text.HorizontalMode = horizontalMode;
            text.VerticalMode = verticalMode;
            text.Position = point;
            if (horizontalMode == TextHorizontalMode.TextLeft && verticalMode == TextVerticalMode.TextBase)
            {
                return;
            }
            text.AlignmentPoint = point;
        }
        public static Point3d GetTextAnchor(DBText text)
        {
            if (text.HorizontalMode == TextHorizontalMode.TextLeft && text.VerticalMode == TextVerticalMode.TextBase)
            {
                return text.Position;
            }
            return text.AlignmentPoint;
        }
        /// <summary>
        /// True only for block references whose second xdata string equals one of two string-table
        /// kinds. These are the same kinds that CartogramLabelWriter tags onto node labels and cell
        /// labels.
        /// </summary>
        public static bool IsCartogramBlock(Entity entity)
        {
            if ((entity as BlockReference) == null)
            {
                return false;
            }
            string kind = XDataHelper.GetSecondXDataString(entity);
            return kind == StringTable.GetString149() || kind == StringTable.GetString432();
        }
        public static Point3d GetBlockPosition(BlockReference reference)
        {
            return reference.Position;
        }
        /// <summary>
        /// Each attribute's target is its position before the move plus the offset. For example, an
        /// attribute at (5,5) with offset (1,0) gets the target (6,5). After the block moves, an
        /// attribute already within tolerance of its target is left alone; one still at (5,5) is
        /// displaced by (1,0). The reference is upgraded to write here, so it must come from the
        /// given transaction.
        /// </summary>
        public static void MoveBlockWithAttributes(Transaction transaction, BlockReference reference, Vector3d offset)
        {
            List<KeyValuePair<ObjectId, Point3d>> targets = new List<KeyValuePair<ObjectId, Point3d>>(4);
            foreach (ObjectId attributeId in reference.AttributeCollection)
            {
                AttributeReference attribute = transaction.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                if (attribute == null)
                {
                    continue;
                }
                // Targets are recorded before the block is transformed, because the block
                // transform may itself move the attributes.
                targets.Add(new KeyValuePair<ObjectId, Point3d>(attributeId, attribute.Position + offset));
            }
            reference.UpgradeOpen();
            reference.TransformBy(Matrix3d.Displacement(offset));
            foreach (KeyValuePair<ObjectId, Point3d> target in targets)
            {
                AttributeReference movedAttribute = transaction.GetObject(target.Key, OpenMode.ForWrite) as AttributeReference;
                if (movedAttribute == null)
                {
                    continue;
                }
                Vector3d correction = target.Value - movedAttribute.Position;
                if (correction.Length <= Tolerance.Global.EqualPoint)
                {
                    continue;
                }
                movedAttribute.TransformBy(Matrix3d.Displacement(correction));
            }
        }
        public static void MoveBlockToPoint(Transaction transaction, BlockReference reference, Point3d point)
        {
            MoveBlockWithAttributes(transaction, reference, point - reference.Position);
        }
        /// <summary>
        /// Returns the union of the geometric extents of the block's attributes. Attributes whose
        /// extents throw are skipped. The method returns false, with default extents, when no
        /// attribute contributed.
        /// </summary>
        public static bool TryGetAttributeExtents(Transaction transaction, BlockReference reference, out Extents3d extents)
        {
            extents = new Extents3d();
            bool found = false;
            foreach (ObjectId attributeId in reference.AttributeCollection)
            {
                AttributeReference attribute = transaction.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                if (attribute == null)
                {
                    continue;
                }
                Extents3d attributeExtents;
                try
                {
                    attributeExtents = attribute.GeometricExtents;
                }
                catch (Exception)
                {
                    continue;
                }
                // The first extents found seeds the result, so the default Extents3d value is
                // never merged in.
                if (!found)
                {
                    extents = attributeExtents;
                    found = true;
                    continue;
                }
                extents.AddExtents(attributeExtents);
            }
            return found;
        }
        /// <summary>
        /// Clones every entity of the block definition except attribute definitions, and moves each
        /// clone into world space with the reference's BlockTransform. The result is an empty list
        /// when the record cannot be read as a BlockTableRecord. The caller owns the clones and
        /// must dispose them.
        /// </summary>
        public static List<Entity> CloneBlockDefinitionEntities(Transaction transaction, BlockReference reference)
        {
            List<Entity> entities = new List<Entity>(2);
            BlockTableRecord definition = transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead) as BlockTableRecord;
            if (definition == null)
            {
                return entities;
            }
            Matrix3d blockTransform = reference.BlockTransform;
            foreach (ObjectId entityId in definition)
            {
                Entity entity = transaction.GetObject(entityId, OpenMode.ForRead) as Entity;
                // Attribute definitions are excluded here. The attribute references, which hold
                // the actual values, are cloned separately by CloneBlockEntitiesWithAttributes.
                if (entity == null || entity as AttributeDefinition != null)
                {
                    continue;
                }
                Entity copy = (Entity)entity.Clone();
                copy.TransformBy(blockTransform);
                entities.Add(copy);
            }
            return entities;
        }
        public static List<Entity> CloneBlockEntitiesWithAttributes(Transaction transaction, BlockReference reference)
        {
            List<Entity> entities = CloneBlockDefinitionEntities(transaction, reference);
            foreach (ObjectId attributeId in reference.AttributeCollection)
            {
                AttributeReference attribute = transaction.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;
                if (attribute == null)
                {
                    continue;
                }
                // Attribute references already carry world positions, so their clones are added
                // without any transform.
                entities.Add((Entity)attribute.Clone());
            }
            return entities;
        }
    }
}
