/*
 * Serializes any object to JSON with the default Newtonsoft.Json settings.
 */
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.Helpers
{
	public static class JsonExtensions
	{
		public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
	}
}
