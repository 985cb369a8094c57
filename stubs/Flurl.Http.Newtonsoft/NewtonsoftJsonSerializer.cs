// Stand-in for Flurl.Http.Newtonsoft (not served by any registry): UseNewtonsoft() on Flurl 4's
// client cache, which makes every client serialize JSON with Newtonsoft.Json.
using Flurl.Http.Configuration;
using Newtonsoft.Json;

namespace Flurl.Http.Newtonsoft
{
    public static class NewtonsoftClientCacheExtensions
    {
        /// <summary>Every client the cache builds uses <see cref="NewtonsoftJsonSerializer"/>.</summary>
        public static IFlurlClientCache UseNewtonsoft(this IFlurlClientCache cache, JsonSerializerSettings settings = null)
            => cache.WithDefaults(builder => builder.Settings.JsonSerializer = new NewtonsoftJsonSerializer(settings));
    }

    /// <summary>Flurl's ISerializer over Newtonsoft.Json.</summary>
    public class NewtonsoftJsonSerializer : ISerializer
    {
        private readonly JsonSerializerSettings _settings;

        public NewtonsoftJsonSerializer(JsonSerializerSettings settings = null) => _settings = settings ?? new JsonSerializerSettings();

        public string Serialize(object obj) => JsonConvert.SerializeObject(obj, _settings);

        public T Deserialize<T>(string s) => s == null ? default : JsonConvert.DeserializeObject<T>(s, _settings);

        public T Deserialize<T>(Stream stream)
        {
            using var reader = new StreamReader(stream);
            using var json = new JsonTextReader(reader);
            return JsonSerializer.CreateDefault(_settings).Deserialize<T>(json);
        }
    }
}
