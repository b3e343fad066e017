/*
 * Holds the shared System.Text.Json settings for pipe messages: property names are kept as
 * declared and null values are left out.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyviRo.Loader.Win.Utils;

namespace SyviRo.Loader.Win.NamedPipes;

internal static class WinJson
{
    [TaltatiaStaticConstantOK]
    private static readonly JsonSerializerOptions SerializerOptions=new()
    {
        PropertyNamingPolicy=null,
        DefaultIgnoreCondition=JsonIgnoreCondition.WhenWritingNull
    };

    public static String Serialize(Object value)
    {
        return JsonSerializer.Serialize(value,SerializerOptions);
    }

    public static T Deserialize<T>(String json)
    {
        // Empty or whitespace text gives default(T) instead of a parse error.
        if(String.IsNullOrWhiteSpace(json)) return default(T);
        return JsonSerializer.Deserialize<T>(json,SerializerOptions);
    }

    public static String SerializeRaw(Object value)
    {
        // Null gives null, not the text "null".
        if(value==null) return null;
        return Serialize(value);
    }
}
