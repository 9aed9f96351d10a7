// Stand-in for the JsonPrettyPrinterPlus package, which NuGet does not serve here: only the
// PrettyPrintJson string extension that the program calls, handing the work to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonPrettyPrinterPlus
{
    public static class PrettyPrinterExtensions
    {
        /// <summary>
        /// Returns the JSON text indented; text that isn't JSON (an HTML error page, an empty body)
        /// comes back as it was.
        /// </summary>
        public static string PrettyPrintJson(this string json)
        {
            try
            {
                return JToken.Parse(json).ToString(Formatting.Indented);
            }
            catch (JsonReaderException)
            {
                return json;
            }
        }
    }
}
