/*
 * Reaches the coordinate-system assemblies of the AutoCAD Map component only through reflection,
 * with no compile-time reference to them. CoordSystemInterop resolves and caches the two
 * assemblies and looks up types and members by name. It converts the results into plain strings,
 * doubles and CsDefinition records. CoordSystemService sits on top: it picks the drawing's active
 * system code, lists the library and converts points to longitude/latitude with a cached
 * transformation object. Missing assemblies, types or members surface as exceptions, which the
 * service catches only while reading the active code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;

namespace ZenroZo.Geo
{
    // Одно определение системы координат из библиотеки чертежа AutoCAD Civil.
    internal sealed class CsDefinition
    {
        public string Code;
        public string Description;
        /// <summary>
        /// Geographic bounds of the definition; they stay 0.0 when the library object has no such
        /// property.
        /// </summary>
        public double LonMin;
        public double LonMax;
        public double LatMin;
        public double LatMax;

        /// <summary>
        /// Code first, then three spaces and the description.
        /// </summary>
        public override string ToString()
        {
            return Code + "   " + Description;
        }
    }

    // Привязка к Map-компоненту AutoCAD Civil: AcMapCoordsysCoreMgd (определение
    // текущей системы чертежа) и AdSpatialReferenceMgd (загрузка определений и преобразований).
    // Весь доступ идёт через рефлексию с резолвом сборки во время выполнения, без ссылки
    // в проекте. Небезопасно для потоков: вызывать только из основного потока AutoCAD.
    internal static class CoordSystemInterop
    {
        private const string CoreAssembly = "AcMapCoordsysCoreMgd";
        private const string SpatialAssembly = "AdSpatialReferenceMgd";

        private const string CoreTypeName = "Autodesk.Gis.Map.CoordinateSystem.AcMapCoordsysCore";
        private const string SpatialNamespace = "Autodesk.Infrastructure.SpatialReferenceMgd.";

        /// <summary>
        /// Resolved assemblies, filled on the first successful Load and reused afterwards; a failed
        /// load leaves them null, so the next call tries again.
        /// </summary>
        private static Assembly _core;
        private static Assembly _spatial;

        // Порядок: загрузка по имени сборки -> папка Map рядом с Acdbmgd.dll.
        private static Assembly Load(string name, ref Assembly cache)
        {
            if (cache != null)
            {
                return cache;
            }

            // A failed load by name is not an error yet; the file lookup below still gets a turn.
            try
            {
                cache = Assembly.Load(name);
            }
            catch (Exception)
            {
                cache = null;
            }

            if (cache == null)
            {
                // Looks for the Map folder next to the assembly that defines Database, e.g. <acad
                // folder>/Map/AcMapCoordsysCoreMgd.dll.
                string acadDir = Path.GetDirectoryName(typeof(Database).Assembly.Location) ?? string.Empty;
                string candidate = Path.Combine(Path.Combine(acadDir, "Map"), name + ".dll");
                if (File.Exists(candidate))
                {
                    cache = Assembly.LoadFrom(candidate);
                }
            }

            if (cache == null)
            {
                throw new InvalidOperationException("Не найдена сборка " + name + ".dll - модуль требует Map-компонент продукта.");
            }
            return cache;
        }

        private static Type CoreType()
        {
            // With throwOnError, a missing type becomes an exception here instead of a null that
            // would fail later.
            return Load(CoreAssembly, ref _core).GetType(CoreTypeName, throwOnError: true);
        }

        private static Type SpatialType(string shortName)
        {
            return Load(SpatialAssembly, ref _spatial).GetType(SpatialNamespace + shortName, throwOnError: true);
        }

        /// <summary>
        /// Turns a null lookup result into an exception that names the member, so an incompatible
        /// Map version fails with a clear message rather than a NullReferenceException on Invoke.
        /// </summary>
        private static MethodInfo Require(Type type, string methodName, MethodInfo method)
        {
            if (method == null)
            {
                throw new MissingMethodException("Метод " + methodName + " не найден в типе " + type.FullName + " - несовместимая версия Map-сборки.");
            }
            return method;
        }

        // Система координат чертежа (пустое значение - не задана) - основной источник кода СК.
        public static string GetDrawingCs(Database db)
        {
            Type t = CoreType();
            // A new instance is made on every call through the public parameterless constructor;
            // nothing is cached.
            object core = Activator.CreateInstance(t);
            object value = Require(
                t,
                "GetCoordinateSystem",
                t.GetMethod("GetCoordinateSystem", new Type[] { typeof(Database) })).Invoke(core, new object[] { db });
            // A null or non-string result becomes an empty string, which callers read as no system
            // set.
            return value as string ?? string.Empty;
        }

        public static object LoadTransform(string sourceCode, string targetCode)
        {
            Type t = SpatialType("CoordinateReferenceSystemTransformation");
            MethodInfo m = Require(
                t,
                "Load",
                t.GetMethod(
                    "Load",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string), typeof(string) },
                    null));
            // Static factory; the returned object is handed as is to Transform, and its type is
            // only known at run time.
            return m.Invoke(null, new object[] { sourceCode, targetCode });
        }

        // Преобразование на месте: значения после вызова через рефлексию пишутся обратно в x/y.
        public static void Transform(object transformation, ref double x, ref double y)
        {
            Type t = transformation.GetType();
            MethodInfo m = Require(t, "Transform", t.GetMethod("Transform", new Type[] { typeof(double).MakeByRefType(), typeof(double).MakeByRefType() }));
            // Invoke writes by-ref results into this boxed argument array, not into x and y, so
            // they are copied back after the call.
            object[] args = new object[] { x, y };
            m.Invoke(transformation, args);
            x = (double)args[0];
            y = (double)args[1];
        }

        public static IList<CsDefinition> LoadAllDefinitions()
        {
            Type t = SpatialType("CoordinateReferenceSystemDefinition");
            // LoadAll is static and takes no arguments; its result may be an array or a
            // collection-like object, and Enumerate handles both.
            MethodInfo m = Require(t, "LoadAll", t.GetMethod("LoadAll", BindingFlags.Public | BindingFlags.Static));
            object array = m.Invoke(null, null);
            List<CsDefinition> result = new List<CsDefinition>();
            foreach (object definition in Enumerate(array))
            {
                result.Add(ReadDefinition(definition));
            }
            return result;
        }

        private static IEnumerable<object> Enumerate(object array)
        {
            if (array == null)
            {
                yield break;
            }

            // Arrays and ordinary collections take this path.
            System.Collections.IEnumerable direct = array as System.Collections.IEnumerable;
            if (direct != null)
            {
                foreach (object item in direct)
                {
                    yield return item;
                }
                yield break;
            }

            // Иначе - перебор по свойству Count и индексатору.
            Type t = array.GetType();
            // Fallback for objects that only expose Count plus an indexed Item or Items property.
            PropertyInfo count = t.GetProperty("Count");
            PropertyInfo indexer = t.GetProperty("Item") ?? t.GetProperty("Items");
            if (count == null || indexer == null)
            {
                throw new InvalidOperationException("Неожиданный тип массива определений СК: " + t.FullName);
            }
            // Items are read by index from 0 to Count-1, with one reflective GetValue each.
            int n = Convert.ToInt32(count.GetValue(array, null));
            for (int i = 0; i < n; i++)
            {
                yield return indexer.GetValue(array, new object[] { i });
            }
        }

        private static CsDefinition ReadDefinition(object definition)
        {
            Type t = definition.GetType();
            return new CsDefinition
            {
                Code = RequiredString(t, definition, "Id"),
                Description = ReadString(t, definition, "Description"),
                LonMin = ReadDouble(t, definition, "LonMin"),
                LonMax = ReadDouble(t, definition, "LonMax"),
                LatMin = ReadDouble(t, definition, "LatMin"),
                LatMax = ReadDouble(t, definition, "LatMax"),
            };
        }

        private static string RequiredString(Type type, object instance, string name)
        {
            PropertyInfo p = type.GetProperty(name);
            if (p == null)
            {
                throw new MissingMemberException("Свойство " + name + " не найдено в типе " + type.FullName + " - несовместимая версия AdSpatialReferenceMgd.");
            }
            // A null Id value still gives an empty code rather than an exception.
            return p.GetValue(instance, null) as string ?? string.Empty;
        }

        private static string ReadString(Type type, object instance, string name)
        {
            PropertyInfo p = type.GetProperty(name);
            return p == null ? string.Empty : p.GetValue(instance, null) as string ?? string.Empty;
        }

        private static double ReadDouble(Type type, object instance, string name)
        {
            PropertyInfo p = type.GetProperty(name);
            return p == null ? 0.0 : Convert.ToDouble(p.GetValue(instance, null));
        }
    }

    // Фасад над привязкой: в вызывающем коде нет констант географической WGS84
    // и ни одного имени сборки Map, только коды систем координат и значения double.
    internal sealed class CoordSystemService
    {
        // Географическая WGS84 (EPSG:4326).
        public const string LonLatCode = "LL84";

        // Кэш преобразования: пересоздаётся только при смене кода исходной СК.
        private object _toLonLat;
        /// <summary>
        /// Code the cached transformation was built for; it is compared with the requested code on
        /// every ToLonLat call.
        /// </summary>
        private string _sourceCode;

        // Активная система чертежа: сначала GetCoordinateSystem Map-компонента,
        // затем данные геопривязки (GeoLocationCs). Пустая строка означает
        // "данных о системе координат нет".
        public string ActiveCode(Database db)
        {
            try
            {
                string code = CoordSystemInterop.GetDrawingCs(db);
                // An empty code from the Map component also falls through to the geolocation data,
                // just as an exception does.
                if (!string.IsNullOrEmpty(code))
                {
                    return code;
                }
            }
            catch (Exception)
            {
                // Map-компонент недоступен - переходим к данным геопривязки.
            }
            return GeoLocationCs.ReadCode(db);
        }

        /// <summary>
        /// Runs the full ActiveCode lookup, including the reflection calls, on every call.
        /// </summary>
        public bool HasActive(Database db)
        {
            return !string.IsNullOrEmpty(ActiveCode(db));
        }

        /// <summary>
        /// Unlike ActiveCode, this catches no errors from the Map component and has no geolocation
        /// fallback.
        /// </summary>
        public string LegacyCode(Database db)
        {
            return CoordSystemInterop.GetDrawingCs(db);
        }

        public IList<CsDefinition> Library()
        {
            // Each call reloads the whole library through reflection; results are not cached.
            return CoordSystemInterop.LoadAllDefinitions();
        }

        public void ToLonLat(string csCode, double x, double y, out double lon, out double lat)
        {
            // Rebuilds the transformation only when the source code changes. Many points in one
            // system load it once, while alternating between two systems reloads it on each
            // switch.
            if (_toLonLat == null || _sourceCode != csCode)
            {
                _toLonLat = CoordSystemInterop.LoadTransform(csCode, LonLatCode);
                _sourceCode = csCode;
            }
            // The output parameters start as the input point and are converted in place.
            lon = x;
            lat = y;
            CoordSystemInterop.Transform(_toLonLat, ref lon, ref lat);
        }
    }
}
