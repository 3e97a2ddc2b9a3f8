namespace Cartogram2
{
    /// <summary>Графа таблицы объёмов: либо заголовок, либо пара подписей.</summary>
    internal sealed class CostLine
    {
        /// <summary>
        /// For placed lines, CumulativeVolume is the start position and Volume is the width, both
        /// set by Place.
        /// </summary>
        public double CumulativeVolume;
        public double Volume;
        public string Description;
        public string Note;
        public string Caption;

        /// <summary>
        /// Caption lines have only Caption; text lines have Description and Note.
        /// </summary>
        public bool HasCaption()
        {
            return Caption != null;
        }
    }
}
