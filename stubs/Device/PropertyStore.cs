// The device stand-in's storage of Application.Properties: kept in a file of the data folder, as Android keeps it
// between runs. Like the platform's own store, it keeps the values that serialise (text, numbers, flags, dates).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms.Internals;

namespace Device
{
    sealed class PropertyStore : IDeserializer
    {
        readonly string file;

        public PropertyStore(string file)
        {
            this.file = file;
        }

        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            IDictionary<string, object> properties = new Dictionary<string, object>();
            if (File.Exists(file))
            {
                foreach (KeyValuePair<string, JsonElement> pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
                {
                    properties[pair.Key] = Read(pair.Value);
                }
            }
            return Task.FromResult(properties);
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            Dictionary<string, object> kept = properties
                .Where(p => p.Value == null || p.Value is string || p.Value is bool || p.Value is int || p.Value is long || p.Value is double || p.Value is DateTime)
                .ToDictionary(p => p.Key, p => p.Value is DateTime ? (object)new[] { ((DateTime)p.Value).ToString("o") } : p.Value);
            File.WriteAllText(file, JsonSerializer.Serialize(kept));
            return Task.CompletedTask;
        }

        static object Read(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Number:
                    int number;
                    return value.TryGetInt32(out number) ? (object)number : value.GetDouble();
                case JsonValueKind.Array:
                    return DateTime.Parse(value[0].GetString(), null, System.Globalization.DateTimeStyles.RoundtripKind);
                default:
                    return null;
            }
        }
    }
}
