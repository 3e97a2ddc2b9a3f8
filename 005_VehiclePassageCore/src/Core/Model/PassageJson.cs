/*
 * Converts a passage model to JSON and back with one shared set of options: enums as names, Vec2
 * points as two-number arrays, and non-ASCII text written without escaping, so Cyrillic names stay
 * readable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ZenroZo.VehiclePassage.Core.Geom;

namespace ZenroZo.VehiclePassage.Core.Model
{
    /// <summary>JSON модели проезда, настроек и библиотеки машин.</summary>
    internal static class PassageJson
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new JsonStringEnumConverter(), new Vec2Converter() },
        };

        public static string Save(PassageModel model) => JsonSerializer.Serialize(model, Options);

        /// <summary>
        /// Returns null when the JSON is the literal null.
        /// </summary>
        public static PassageModel Load(string json) => JsonSerializer.Deserialize<PassageModel>(json, Options);

        /// <summary>Точка пишется парой [x, y].</summary>
        private sealed class Vec2Converter : JsonConverter<Vec2>
        {
            public override Vec2 Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Reads the whole array and uses only the first two numbers, e.g. [3.5, -2]
                // becomes Vec2(3.5, -2); fewer than two elements throws IndexOutOfRangeException.
                double[] xy = JsonSerializer.Deserialize<double[]>(ref reader, options);
                return new Vec2(xy[0], xy[1]);
            }

            public override void Write(Utf8JsonWriter writer, Vec2 value, JsonSerializerOptions options)
            {
                // Writes X then Y, the order Read expects.
                writer.WriteStartArray();
                writer.WriteNumberValue(value.X);
                writer.WriteNumberValue(value.Y);
                writer.WriteEndArray();
            }
        }
    }
}
