using System.Text.Json;

namespace ZenroZo.VehiclePassage.Core.Model
{
    /// <summary>
    /// Библиотека машин: встроенные (файл данных в сборке, только для чтения) и машины пользователя
    /// (файл JSON в профиле). Встроенная и пользовательская машины с одним Id — разные записи.
    /// </summary>
    internal sealed class VehicleLibrary
    {
        private const string BuiltInResource = "ZenroZo.VehiclePassage.vehicles.json";
        private readonly string _userPath;
        private readonly List<Vehicle> _builtIn;
        private readonly List<Vehicle> _user;

        public VehicleLibrary(string userPath)
        {
            _userPath = userPath;
            using (Stream stream = typeof(VehicleLibrary).Assembly.GetManifestResourceStream(BuiltInResource))
            using (var reader = new StreamReader(stream))
                _builtIn = Parse(reader.ReadToEnd());
            foreach (Vehicle v in _builtIn) v.IsBuiltIn = true;
            _user = File.Exists(userPath) ? Parse(File.ReadAllText(userPath)) : new List<Vehicle>();
        }

        /// <summary>Сначала встроенные машины, затем машины пользователя.</summary>
        public IEnumerable<Vehicle> All() => _builtIn.Concat(_user);

        public void AddOrReplaceUser(Vehicle vehicle)
        {
            Vehicle copy = vehicle.Clone();
            copy.IsBuiltIn = false;
            int index = _user.FindIndex(v => v.Id == copy.Id);
            if (index >= 0) _user[index] = copy; else _user.Add(copy);
            SaveUser();
        }

        public void RemoveUser(string id)
        {
            if (_user.RemoveAll(v => v.Id == id) > 0) SaveUser();
        }

        /// <summary>Выгрузить всю библиотеку в файл.</summary>
        public void Export(string path) => File.WriteAllText(path, JsonSerializer.Serialize(All().ToList(), PassageJson.Options));

        /// <summary>
        /// Добавить машины из файла к машинам пользователя; встроенные (по Id) пропускаются.
        /// Возвращает число добавленных или заменённых.
        /// </summary>
        public int Import(string path)
        {
            int count = 0;
            foreach (Vehicle v in Parse(File.ReadAllText(path)))
            {
                if (_builtIn.Any(b => b.Id == v.Id)) continue;
                if (string.IsNullOrEmpty(v.Id)) v.Id = Guid.NewGuid().ToString("N");
                int index = _user.FindIndex(u => u.Id == v.Id);
                if (index >= 0) _user[index] = v; else _user.Add(v);
                count++;
            }
            if (count > 0) SaveUser();
            return count;
        }

        private void SaveUser()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_userPath));
            File.WriteAllText(_userPath, JsonSerializer.Serialize(_user, PassageJson.Options));
        }

        private static List<Vehicle> Parse(string json)
            => JsonSerializer.Deserialize<List<Vehicle>>(json, PassageJson.Options) ?? new List<Vehicle>();
    }
}
