/*
 * A Newtonsoft StringEnumConverter that returns the value given to its constructor whenever
 * reading the JSON value as the enum throws, for example on an unknown name. Deserialization then
 * continues with that default instead of failing.
 */
using Newtonsoft.Json.Converters;
using System;

namespace KeyboardHook
{
    class MyStringEnumConverter: StringEnumConverter
    {
        public object DefaultValue { get; }
        public MyStringEnumConverter(object defaultValue)
        {
            DefaultValue = defaultValue;
        }

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            try
            {
                return base.ReadJson(reader, objectType, existingValue, serializer);
            }
            catch
            {
                return DefaultValue;
            }
        }
    }
}
