/*
 * Converts a value to another type by serializing it to JSON with Newtonsoft.Json and
 * deserializing that text as the target type, so only data that survives the JSON round trip
 * carries over. Every overload funnels into the two-type-argument To method.
 */
using System.Collections.Generic;

namespace Obnovel.Libraries.Utility.Conversions
{
    public static class JsonTypedConverter
    {
        /// <summary>
        /// Converts between objects using their JSON serialization/deserialization.
        /// </summary>
        public static TDest To<TValue,TDest>(TValue i_value)
        {
            string intermediateDest = Newtonsoft.Json.JsonConvert.SerializeObject(i_value);           
            return Newtonsoft.Json.JsonConvert.DeserializeObject<TDest>(intermediateDest);
        }

        public static Dictionary<string, object> ToDictionary<TValue>(TValue i_value)
        {
            return To<TValue,Dictionary<string, object>>(i_value);
        }

        public static object ToObject<TValue>(TValue i_value)
        {
            return To<TValue, object>(i_value);
        }

        /// <summary>
        /// For a Dictionary&lt;string, object&gt; argument, overload resolution picks this method
        /// over the object overload because its parameter type is the closer match.
        /// </summary>
        public static TDest To<TDest>(Dictionary<string,object> i_dictionary)
        {
            return To< Dictionary<string, object>,TDest>(i_dictionary);
        }

        public static TDest To<TDest>(object i_object)
        {
            return To< object,TDest>(i_object);
        }
    }
}
