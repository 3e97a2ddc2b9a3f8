using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Model
{
    /// <summary>Проезд, сохранённый в чертеже: машина, параметры, линия пути и положение штампа.</summary>
    internal sealed class PassageModel
    {
        /// <summary>Ключ записи в словаре и метка в расширенных данных вывода.</summary>
        public string Id { get; set; }
        public Vehicle Vehicle { get; set; }
        public PassageSettings Settings { get; set; }
        /// <summary>Дескриптор линии пути (hex).</summary>
        public string PathHandle { get; set; }
        /// <summary>Участок трассы; конец не дальше начала — трасса берётся целиком.</summary>
        public double StationFrom { get; set; }
        public double StationTo { get; set; }
        /// <summary>Точки пути последнего расчёта — на случай, если линия удалена.</summary>
        public IList<Vec2> PathPoints { get; set; }
        public double StampOffsetX { get; set; }
        public double StampOffsetY { get; set; }
    }
}
