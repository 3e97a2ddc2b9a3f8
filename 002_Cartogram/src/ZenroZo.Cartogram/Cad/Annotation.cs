/*
 * Converts paper millimetres into drawing units from the database's insertion units, makes
 * entities annotative with the current scale from the annotation scale collection, and derives
 * scale factors for labels. ModelPerPaperMm builds on PaperHeight's one-millimetre result, while
 * CurrentScale reads Cannoscale on its own.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Cartogram.Cad
{
    /// <summary>Аннотативность объектов и масштабы аннотаций.</summary>
    internal static class Annotation
    {
        private const string ScaleCollection = "ACDB_ANNOTATIONSCALES";

        /// <summary>Перевод миллиметров в единицы чертежа; прочие единицы считаются метрами.</summary>
        public static double PaperHeight(Database db, double millimetres)
        {
            // Any unit not listed falls into the default branch and is treated like metres, so 2.5
            // mm becomes 0.0025.
            switch (db.Insunits)
            {
                case UnitsValue.Millimeters: return millimetres;
                case UnitsValue.Centimeters: return millimetres / 10.0;
                case UnitsValue.Meters: return millimetres / 1000.0;
                default: return millimetres / 1000.0;
            }
        }

        public static void Apply(Database db, Entity entity)
        {
            entity.Annotative = AnnotativeStates.True;
            ObjectContextCollection collection = db.ObjectContextManager.GetContextCollection(ScaleCollection);
            // If the collection or its current context is missing, the entity stays annotative but
            // gets no scale context.
            if (collection == null) return;
            ObjectContext context = collection.CurrentContext;
            if (context == null) return;
            // The HasContext check keeps the same scale from being added twice.
            if (!entity.HasContext(context)) entity.AddContext(context);
        }

        /// <summary>Масштаб чертежа для надписей: 1 - без масштаба аннотаций, иначе - текущий масштаб аннотаций.</summary>
        public static double CurrentScale(Database db)
        {
            AnnotationScale scale = db.Cannoscale;
            // A missing scale or a non-positive PaperUnits returns 1 instead of dividing; for
            // example, PaperUnits 1 and DrawingUnits 500 give 500.
            if (scale == null || scale.PaperUnits <= 0) return 1;
            return scale.DrawingUnits / scale.PaperUnits;
        }

        /// <summary>Соответствие миллиметра бумаги единицам чертежа по заданному масштабу печати.</summary>
        public static double ModelPerPaperMm(Database db, double plotScale)
        {
            // A non-positive plot scale falls back to 500, so a metre drawing gets 0.001 × 500 =
            // 0.5 units per paper millimetre.
            if (plotScale <= 0) plotScale = 500;
            return PaperHeight(db, 1) * plotScale;
        }
    }
}
