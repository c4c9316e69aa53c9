/*
 * Writes a TimeSeriesData as a JSON array of event/value objects and reads such an array back into
 * an existing series. Written events carry the series' TimeOffset. On reading, the first event's
 * offset becomes the series' TimeOffset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RSMinerve.DB
{
    public class TimeSeriesDataToJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (typeof(TimeSeriesData)).IsAssignableFrom(objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (writer == null)
                throw new ArgumentNullException(nameof(writer));
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            var ts = (TimeSeriesData)value;

            var arr = new JArray();
            for(var i = 0; i < ts.Count; i++) {
                // Each stored clock time is paired with the series offset, so reading back
                // .DateTime returns the same clock time.
                arr.Add(new JObject(new JProperty("event", ts.DatesWithOffset[i]), new JProperty("value", ts.Values[i])));
            }
            arr.WriteTo(writer);
        }

        public override bool CanRead => true;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only an existing series is filled; when there is none, null is returned.
            var result = existingValue as TimeSeriesData;
            if(result != null)
            {
                var arr = JArray.Load(reader);
                if (arr.Count > 0)
                    result.TimeOffset = ((DateTimeOffset)arr.First()["event"]).Offset;
                // ToDictionary throws on repeated events, and AddRange throws on an event already
                // in the series.
                result.AddRange(arr.ToDictionary(x => ((DateTimeOffset)x["event"]).DateTime, x => (float)x["value"]));
            }
            return result;
        }
    }
}
