/*
 * Newtonsoft.Json converter for List<T> that accepts a JSON array or a lone value. Reading wraps a
 * single value in a one-item list and turns null into an empty list. Writing emits a one-item list
 * as its bare element.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class SingleOrArrayConverter<T> : JsonConverter
{
    public override bool CanConvert(Type objectType)
        => objectType == typeof(List<T>);

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
    {
        var token = JToken.Load(reader);

        if (token.Type == JTokenType.Array)
            return token.ToObject<List<T>>(serializer);

        if (token.Type == JTokenType.Null)
            return new List<T>();

        // Caso: viene objeto único → lo convierto en lista de 1
        return new List<T> { token.ToObject<T>(serializer) };
    }

    public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
    {
        var list = value as IList<T>;

        // Serializar como objeto único si es uno
        if (list != null && list.Count == 1)
        {
            serializer.Serialize(writer, list[0]);
            return;
        }

        // Lists of zero or several items are written as arrays. A value that is not an IList<T>
        // reaches here as null and is written as JSON null.
        serializer.Serialize(writer, list);
    }
}
