/*
 * Converts account JSON between UTF-8 bytes and plain values: dictionaries, object arrays,
 * strings, longs, doubles, bools and null. Decode refuses input over 2 MiB or nested deeper than
 * 24 levels. ConvertValue then walks the parsed tree recursively. Text, Number, Flag and Rows read
 * typed values out of the resulting maps.
 */
using System.Text.Json;
namespace SoldeLin.Client;

/// <summary>Разбор и запись JSON аккаунтов с ограничениями глубины и размера.</summary>
public static class AccountJson {
 public static string Text(Dictionary<string,object> d,string name,string fallback=""){return d.TryGetValue(name,out object value)&&value is string text?text:fallback;}
 /// <summary>
 /// Convert.ToInt64 rounds a double, turns a bool into 1 or 0 and throws on a non-numeric string,
 /// so a present but unusable field fails instead of taking the fallback.
 /// </summary>
 public static long Number(Dictionary<string,object> d,string name,long fallback=0){return d.TryGetValue(name,out object value)?Convert.ToInt64(value):fallback;}
 /// <summary>
 /// Because Decode returns integers as long, a flag is true only for JSON true or the integer 1; 0,
 /// strings, null and other numbers all read as false.
 /// </summary>
 public static bool Flag(Dictionary<string,object> d,string name){if(!d.TryGetValue(name,out object value))return false;if(value is bool flag)return flag;return value is long number&&number==1;}
 /// <summary>
 /// A missing field yields an empty array. A non-array value, more than 2000 items or any item that
 /// is not an object throws.
 /// </summary>
 public static Dictionary<string,object>[] Rows(Dictionary<string,object> d,string name){if(!d.TryGetValue(name,out object value))return Array.Empty<Dictionary<string,object>>();if(value is not object[] rows||rows.Length>2000)throw new InvalidDataException("Account rows");return rows.Select(row=>row as Dictionary<string,object> ?? throw new InvalidDataException("Account row")).ToArray();}
 public static byte[] Encode(object value){return JsonSerializer.SerializeToUtf8Bytes<object>(value,new JsonSerializerOptions(){IncludeFields=true,MaxDepth=24});}
 public static Dictionary<string,object> Decode(byte[] data){
  if(data.Length>2097152)throw new InvalidDataException("Account JSON size");
  using(JsonDocument document=JsonDocument.Parse(data,new JsonDocumentOptions(){MaxDepth=24})){return ConvertValue(document.RootElement) as Dictionary<string,object> ?? throw new InvalidDataException("Account JSON object");}
 }
 static object ConvertValue(JsonElement element){
  switch(element.ValueKind){
   // Dictionary.Add throws on a repeated property name, so an object with duplicate keys is
   // rejected rather than keeping the last value.
   case JsonValueKind.Object:var map=new Dictionary<string,object>();foreach(JsonProperty property in element.EnumerateObject())map.Add(property.Name,ConvertValue(property.Value));return map;
   case JsonValueKind.Array:if(element.GetArrayLength()>2000)throw new InvalidDataException("Account array size");return element.EnumerateArray().Select(ConvertValue).ToArray();
   case JsonValueKind.String:return element.GetString();
   // Numbers that fit in a long come back as long; fractions and values outside the long range
   // come back as double.
   case JsonValueKind.Number:if(element.TryGetInt64(out long number))return number;return element.GetDouble();
   case JsonValueKind.True:return true;
   case JsonValueKind.False:return false;
   case JsonValueKind.Null:return null;
   default:throw new InvalidDataException("Account JSON value");
  }
 }
}
