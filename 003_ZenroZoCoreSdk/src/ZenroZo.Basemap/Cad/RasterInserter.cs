/*
 * Places a job's image file into model space as a raster stretched over the job's frame, and
 * removes it again. Insert creates the image dictionary if the drawing lacks one, adds a loaded
 * definition for the file and then the image. Erase finds images by that file name.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ZenroZo.Basemap.Core.Job;

namespace ZenroZo.Basemap.Cad
{
    // Растр подложки в пространстве модели: определение в словаре изображений и вставка по рамке задания.
    internal static class RasterInserter
    {
        public static ObjectId Insert(Database db, Transaction tr, BasemapJob job)
        {
            ObjectId dictId = RasterImageDef.GetImageDictionary(db);
            if (dictId.IsNull)
            {
                dictId = RasterImageDef.CreateImageDictionary(db);
            }

            DBDictionary images = (DBDictionary)tr.GetObject(dictId, OpenMode.ForWrite);
            RasterImageDef definition = new RasterImageDef { SourceFileName = job.FileName };
            definition.Load();
            // The definition is keyed by the file's name without its extension, so "plan.png" goes
            // under "plan".
            ObjectId definitionId = images.SetAt(Path.GetFileNameWithoutExtension(job.FileName), definition);
            tr.AddNewlyCreatedDBObject(definition, true);

            // The origin is the frame's lower-left corner and the two vectors are its width and
            // height. For example, Min (100, 200) and Max (1100, 700) give origin (100, 200), u
            // (1000, 0, 0) and v (0, 500, 0).
            RasterImage image = new RasterImage
            {
                ImageDefId = definitionId,
                ShowImage = true,
                Orientation = new CoordinateSystem3d(new Point3d(job.MinX, job.MinY, 0.0),
                    new Vector3d(job.MaxX - job.MinX, 0.0, 0.0), new Vector3d(0.0, job.MaxY - job.MinY, 0.0))
            };

            BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            ObjectId id = model.AppendEntity(image);
            tr.AddNewlyCreatedDBObject(image, true);
            // The image is linked to its definition only after both are in the database and
            // reactors are enabled.
            RasterImage.EnableReactors(true);
            image.AssociateRasterDef(definition);
            return id;
        }

        // Удаляет вставки файла задания и их определения; сам файл остаётся на диске.
        public static void Erase(Database db, Transaction tr, BasemapJob job)
        {
            BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            BlockTableRecord model = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            foreach (ObjectId id in model)
            {
                RasterImage image = tr.GetObject(id, OpenMode.ForRead) as RasterImage;
                if (image == null || image.ImageDefId.IsNull)
                {
                    continue;
                }

                // The definition is opened with erased objects allowed, so one erased earlier in
                // this loop can still be read.
                RasterImageDef definition = (RasterImageDef)tr.GetObject(image.ImageDefId, OpenMode.ForRead, true);
                // File names are compared without regard to case.
                if (!string.Equals(definition.SourceFileName, job.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                image.UpgradeOpen();
                image.Erase();
                // When two images share a definition, the first match erases the definition and
                // later matches only erase their own image.
                if (definition.IsErased)
                {
                    continue;
                }

                definition.UpgradeOpen();
                DBDictionary images = (DBDictionary)tr.GetObject(definition.OwnerId, OpenMode.ForWrite);
                images.Remove(definition.ObjectId);
                definition.Erase();
            }
        }
    }
}
