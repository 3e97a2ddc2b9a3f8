namespace ZenroZo.VehiclePassage.Core.Model
{
    /// <summary>Ось звена: положение от переднего торца, колея, колесо, тип и предельный угол поворота.</summary>
    internal sealed class Axle
    {
        /// <summary>Расстояние от переднего торца звена назад, м.</summary>
        public double Dist { get; set; }
        /// <summary>Колея: между серединами колёс, м.</summary>
        public double Track { get; set; }
        public double WheelWidth { get; set; }
        public double WheelRadius { get; set; }
        /// <summary>Наибольший угол поворота колёс, градусы (для управляемой оси).</summary>
        public double MaxSteerAngle { get; set; }
        public AxleType Type { get; set; }

        public Axle Clone() => (Axle)MemberwiseClone();
    }

    /// <summary>Сцепка звена с предыдущим.</summary>
    internal sealed class Hitch
    {
        public HitchKind Kind { get; set; }
        /// <summary>Точка сцепки на предыдущем звене: назад от его переднего торца, м.</summary>
        public double OffsetOnTractor { get; set; }
        /// <summary>Точка сцепки на этом звене: назад от его переднего торца, м.</summary>
        public double OffsetOnTrailer { get; set; }
        public double DrawbarLength { get; set; }
        /// <summary>Предельный угол складывания, градусы.</summary>
        public double MaxFoldAngle { get; set; }

        public Hitch Clone() => (Hitch)MemberwiseClone();
    }

    /// <summary>Звено состава: кузов, оси и сцепка с предыдущим звеном (у ведущего её нет).</summary>
    internal sealed class VehicleUnit
    {
        public string Name { get; set; }
        public double Length { get; set; }
        public double Width { get; set; }
        public double FrontOverhang { get; set; }
        public double RearOverhang { get; set; }
        public List<Axle> Axles { get; set; } = new List<Axle>();
        public Hitch Hitch { get; set; }

        public VehicleUnit Clone()
        {
            var copy = (VehicleUnit)MemberwiseClone();
            copy.Axles = Axles.Select(a => a.Clone()).ToList();
            copy.Hitch = Hitch?.Clone();
            return copy;
        }
    }

    /// <summary>Машина или автопоезд из библиотеки.</summary>
    internal sealed class Vehicle
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        /// <summary>Откуда взяты габариты.</summary>
        public string Source { get; set; }
        /// <summary>Встроенная машина: только для чтения, в файл пользователя не пишется.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsBuiltIn { get; set; }
        public List<VehicleUnit> Units { get; set; } = new List<VehicleUnit>();

        /// <summary>Глубокая копия: черновик правится, не задевая оригинал.</summary>
        public Vehicle Clone()
        {
            var copy = (Vehicle)MemberwiseClone();
            copy.Units = Units.Select(u => u.Clone()).ToList();
            return copy;
        }
    }
}
