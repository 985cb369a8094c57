// Stand-in for Baksteen.Extensions.DeepCopy (not served by any registry): DeepCopy() returns an
// independent copy of an object graph, here through a JSON round trip of its public state.
using Newtonsoft.Json;

namespace Baksteen.Extensions.DeepCopy
{
    public static class ObjectExtensions
    {
        public static T? DeepCopy<T>(this T? original)
        {
            if (original is null) return default;
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(original));
        }
    }
}
