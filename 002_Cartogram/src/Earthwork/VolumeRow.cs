namespace Cartogram2
{
    /// <summary>Строка ведомости объёмов по ячейке картограммы.</summary>
    internal sealed class VolumeRow
    {
        /// <summary>
        /// The meaning of each field is set by VolumeRowMapper.
        /// </summary>
        public int Number;
        public int Group;
        public int Kind;
        public double X;
        public double Y;
        public double Z;
        public double Weight;
    }
}
