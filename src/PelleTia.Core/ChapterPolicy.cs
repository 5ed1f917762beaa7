/*
 * Validates roster policy records and turns a keyed set of them into a Lua assignment. ToLua
 * rejects the whole set if any key fails the key pattern or any policy fails IsValid. It then
 * serializes the set with web JSON defaults, which camel-case property names. Finally it walks the
 * resulting JSON tree into a Lua table literal in which every string is written as decimal byte
 * escapes.
 */
using System.Text;using System.Text.Json;using System.Text.RegularExpressions;

namespace PelleTia.Core;

/// <summary>One rank entry in a chapter roster policy.</summary>
public sealed record ChapterRankRule(int Days,string Prefix="");
/// <summary>Verified centrally coordinated chapter roster policy.</summary>
public sealed record ChapterPolicy{
 public int SchemaVersion{get;init;}=3;public long Revision{get;init;}public string Author{get;init;}="";public int Minimum{get;init;}=980;public int DonationsTab{get;init;}=1;
 public string OfficerPrefix{get;init;}="Disc:";public Dictionary<string,ChapterRankRule> Ranks{get;init;}=new();
 public string MainFormat{get;init;}="suffix-dash";public string AltFormat{get;init;}="suffix-dash";public string? Announcement{get;init;}
 public string[] OpenRealms{get;init;}=Array.Empty<string>();public string[] QuietZones{get;init;}=Array.Empty<string>();public string[] RemovedQuietZones{get;init;}=Array.Empty<string>();
 /// <summary>
 /// Checks short-circuit left to right. A null Ranks makes the lifted comparison false, so the
 /// null-forgiving access that follows never sees null.
 /// </summary>
 public bool IsValid()=>SchemaVersion==3&&Revision>0&&Revision<=9007199254740991&&Safe(Author,100)&&Minimum is>=980 and<=1000&&DonationsTab is>=1 and<=8&&Safe(OfficerPrefix,40,true)&&Format(MainFormat)&&Format(AltFormat)
  &&(Announcement==null||Safe(Announcement,240,true))&&Ranks?.Count<=20&&Ranks!.All(x=>int.TryParse(x.Key,out var d)&&d is>=0&&d<=19&&x.Value is{Days:>=1 and<=3650}&&Safe(x.Value.Prefix,40,true))&&Names(OpenRealms)&&Names(QuietZones)&&Names(RemovedQuietZones);
 /// <summary>
 /// A null array fails. Duplicates are compared case-insensitively, so a list holding "Stormwind"
 /// and "stormwind" is rejected.
 /// </summary>
 static bool Format(string value)=>value is "suffix-dash" or "suffix-colon" or "prefix-colon";static bool Names(string[]? values)=>values!=null&&values.Length<=50&&values.All(x=>Safe(x,100))&&values.Distinct(StringComparer.OrdinalIgnoreCase).Count()==values.Length;
 /// <summary>
 /// The limit counts UTF-8 bytes, not chars, so "é" uses 2 of the budget. Whitespace-only text
 /// passes only when empty is allowed, and control chars and '|' always fail.
 /// </summary>
 static bool Safe(string? value,int bytes,bool empty=false)=>value!=null&&(empty||!string.IsNullOrWhiteSpace(value))&&Encoding.UTF8.GetByteCount(value)<=bytes&&!value.Any(c=>char.IsControl(c)||c=='|');
}
/// <summary>A chapter policy together with the key of the guild it applies to.</summary>
public sealed record ChapterPolicyEnvelope(string Key,ChapterPolicy Policy);
/// <summary>Codec for verified chapter policy.</summary>
public static class ChapterPolicyCodec{
 public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 /// <summary>
 /// A key is one digit 1–5, a colon, then 1–20 digits, for example "2:12345".
 /// </summary>
 public static bool ValidKey(string key)=>key!=null&&Regex.IsMatch(key,"^[1-5]:[0-9]{1,20}$");
 /// <summary>Returns the SavedVariables assignment for verified policies.</summary>
 public static string ToLua(IReadOnlyDictionary<string,ChapterPolicy> policies){
  // Throws before building any output, so one bad entry blocks the whole export.
  if(policies.Any(p=>!ValidKey(p.Key)||!p.Value.IsValid()))throw new InvalidDataException("Invalid chapter policy.");
  return "-- Downloaded chapter rules; applied to matching guilds after /reload.\nAltaBexChapterImports = "+Literal(JsonSerializer.SerializeToElement(policies,Json))+"\n";
 }
 /// <summary>
 /// Each UTF-8 byte becomes a three-digit escape, so "A" becomes "\065". Quotes, backslashes and
 /// newlines therefore cannot end the Lua string early.
 /// </summary>
 static string Quote(string value)=>"\""+string.Concat(Encoding.UTF8.GetBytes(value).Select(b=>"\\"+b.ToString("D3")))+"\"";
 /// <summary>
 /// Objects become keyed tables ["name"]=value and arrays become positional tables. Number text is
 /// copied unchanged, and null or undefined becomes nil.
 /// </summary>
 static string Literal(JsonElement value)=>value.ValueKind switch{JsonValueKind.Object=>"{"+string.Join(",",value.EnumerateObject().Select(p=>"["+Quote(p.Name)+"]="+Literal(p.Value)))+"}",JsonValueKind.Array=>"{"+string.Join(",",value.EnumerateArray().Select(Literal))+"}",JsonValueKind.String=>Quote(value.GetString()!),JsonValueKind.Number=>value.GetRawText(),JsonValueKind.True=>"true",JsonValueKind.False=>"false",_=>"nil"};
}
