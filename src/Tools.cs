/*
 * Converts JSON text to and from plain .NET values: objects become Dictionary<string,object>,
 * arrays List<object>, numbers always double, plus string, bool and null. The private readers
 * share one cursor passed by ref. Each reader starts at the first character of its value and
 * leaves the cursor just past it, and ReadValue chooses the reader from that character. Missing
 * commas or colons are tolerated, and text that ends early stops parsing quietly. J then pulls
 * typed values out of these trees and returns fallbacks when keys are missing or types differ.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace SeltaVik
{
    public static class Json
    {
        /// <summary>
        /// Only the first value is parsed and anything after it is ignored; empty or all-whitespace
        /// text yields null.
        /// </summary>
        public static object Parse(string text){int i=0;return ReadValue(text,ref i);}
        public static Dictionary<string,object> Load(string resourcePath)
        {
            var asset=Resources.Load<TextAsset>(resourcePath);
            if(asset==null){Debug.LogError("Missing data: "+resourcePath);return new Dictionary<string,object>();}
            // A missing asset logs an error and yields an empty dictionary. Text whose top level
            // is not an object yields null from the as cast.
            return Parse(asset.text) as Dictionary<string,object>;
        }
        /// <summary>
        /// Unlike Load, this accepts any top-level value and returns null without logging when the
        /// asset is missing.
        /// </summary>
        public static object LoadAny(string resourcePath)
        {var asset=Resources.Load<TextAsset>(resourcePath);return asset==null?null:Parse(asset.text);}
        static void SkipWhite(string s,ref int i){while(i<s.Length&&char.IsWhiteSpace(s[i]))i++;}
        static object ReadValue(string s,ref int i)
        {
            SkipWhite(s,ref i);if(i>=s.Length)return null;char c=s[i];
            if(c=='{')return ReadObject(s,ref i);
            if(c=='[')return ReadArray(s,ref i);
            if(c=='"')return ReadString(s,ref i);
            // Literals are recognised by their first letter alone. The cursor jumps by the
            // literal's length, 4 for true and null and 5 for false, without checking the other
            // letters.
            if(c=='t'){i+=4;return true;}
            if(c=='f'){i+=5;return false;}
            if(c=='n'){i+=4;return null;}
            return ReadNumber(s,ref i);
        }
        static Dictionary<string,object> ReadObject(string s,ref int i)
        {
            var d=new Dictionary<string,object>();i++;
            while(true)
            {
                SkipWhite(s,ref i);if(i>=s.Length)break;if(s[i]=='}'){i++;break;}
                if(s[i]==','){i++;continue;}
                // ReadString treats the current character as the opening quote and skips it. A
                // missing colon is tolerated, and a repeated key keeps its last value because the
                // indexer overwrites.
                string key=ReadString(s,ref i);SkipWhite(s,ref i);if(i<s.Length&&s[i]==':')i++;
                d[key]=ReadValue(s,ref i);
            }
            return d;
        }
        static List<object> ReadArray(string s,ref int i)
        {
            var a=new List<object>();i++;
            while(true)
            {
                SkipWhite(s,ref i);if(i>=s.Length)break;if(s[i]==']'){i++;break;}
                if(s[i]==','){i++;continue;}
                // If ReadValue consumes nothing, as with a stray letter that ReadNumber cannot
                // read, that character is skipped and its 0 result dropped, so the loop always
                // advances.
                int p=i;var v=ReadValue(s,ref i);if(i==p){i++;continue;}
                a.Add(v);
            }
            return a;
        }
        static string ReadString(string s,ref int i)
        {
            var sb=new StringBuilder();i++;
            while(i<s.Length)
            {
                char c=s[i++];if(c=='"')break;
                if(c=='\\'&&i<s.Length)
                {
                    char e=s[i++];
                    switch(e){case 'n':sb.Append('\n');break;case 't':sb.Append('\t');break;case 'r':sb.Append('\r');break;case 'b':sb.Append('\b');break;case 'f':sb.Append('\f');break;case 'u':sb.Append((char)Convert.ToInt32(s.Substring(i,4),16));i+=4;break;default:sb.Append(e);break;}
                    continue;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
        static object ReadNumber(string s,ref int i)
        {
            // This takes the longest run of sign, digit, dot and exponent characters and parses it
            // with the invariant culture, so "-1.5e2" gives -150. A run that fails to parse, such
            // as "1-2", leaves v at 0.
            int start=i;while(i<s.Length&&"+-0123456789.eE".IndexOf(s[i])>=0)i++;
            double.TryParse(s.Substring(start,i-start),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out double v);
            return v;
        }
        public static object Clone(object value)
        {
            // Only Dictionary<string,object> and List<object>, the shapes the parser builds, are
            // deep-copied. Any other value, including other dictionary types, is returned as the
            // same reference.
            if(value is Dictionary<string,object> dict){var d=new Dictionary<string,object>(dict.Count);foreach(var kv in dict)d[kv.Key]=Clone(kv.Value);return d;}
            if(value is List<object> list){var l=new List<object>(list.Count);foreach(var item in list)l.Add(Clone(item));return l;}
            return value;
        }
        public static string Write(object value)
        {
            var sb=new StringBuilder();WriteValue(sb,value);return sb.ToString();
        }
        static void WriteValue(StringBuilder sb,object value)
        {
            if(value==null){sb.Append("null");return;}
            if(value is string s){WriteString(sb,s);return;}
            if(value is bool b){sb.Append(b?"true":"false");return;}
            // Any IDictionary or IList is written, not only the parser's shapes, and keys are
            // written through ToString.
            if(value is System.Collections.IDictionary dict)
            {
                sb.Append('{');bool first=true;
                foreach(System.Collections.DictionaryEntry kv in dict)
                {
                    if(!first)sb.Append(',');first=false;
                    WriteString(sb,kv.Key.ToString());sb.Append(':');WriteValue(sb,kv.Value);
                }
                sb.Append('}');return;
            }
            if(value is System.Collections.IList list)
            {
                sb.Append('[');
                for(int i=0;i<list.Count;i++)
                {if(i>0)sb.Append(',');WriteValue(sb,list[i]);}
                sb.Append(']');return;
            }
            // Floats and doubles use the round-trip format with the invariant culture, so the text
            // parses back to the same value, though Parse returns it as a double.
            if(value is float f){sb.Append(f.ToString("R",System.Globalization.CultureInfo.InvariantCulture));return;}
            if(value is double d){sb.Append(d.ToString("R",System.Globalization.CultureInfo.InvariantCulture));return;}
            if(value is int iv){sb.Append(iv.ToString(System.Globalization.CultureInfo.InvariantCulture));return;}
            if(value is long lv){sb.Append(lv.ToString(System.Globalization.CultureInfo.InvariantCulture));return;}
            WriteString(sb,value.ToString());
        }
        static void WriteString(StringBuilder sb,string s)
        {
            sb.Append('"');
            foreach(char c in s)
            {
                switch(c)
                {
                    case '"':sb.Append("\\\"");break;
                    case '\\':sb.Append("\\\\");break;
                    case '\n':sb.Append("\\n");break;
                    case '\r':sb.Append("\\r");break;
                    case '\t':sb.Append("\\t");break;
                    default:
                        if(c<32)sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    public static class J
    {
        /// <summary>
        /// Non-object input gets a new empty dictionary that nothing else holds, so writes into it
        /// are lost.
        /// </summary>
        public static Dictionary<string,object> Obj(object o)=>o as Dictionary<string,object>??new Dictionary<string,object>();
        public static List<object> Arr(object o)=>o as List<object>??new List<object>();
        public static object Get(Dictionary<string,object> d,string key){return d!=null&&d.TryGetValue(key,out var v)?v:null;}
        public static bool Has(Dictionary<string,object> d,string key)=>d!=null&&d.ContainsKey(key);
        public static float F(object o,float fallback=0){switch(o){case double d:return (float)d;case float f:return f;case int i:return i;case long l:return l;case bool b:return b?1:0;case string s:return float.TryParse(s,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var v)?v:fallback;default:return fallback;}}
        /// <summary>
        /// The value is rounded by Mathf.RoundToInt, so 2.5 gives 2 and 3.5 gives 4. A non-null
        /// value that F cannot convert returns the fallback.
        /// </summary>
        public static int I(object o,int fallback=0)=>o==null?fallback:Mathf.RoundToInt(F(o,fallback));
        public static string S(object o,string fallback="")=>o==null?fallback:o.ToString();
        /// <summary>
        /// A string converts through F, so "true" gives false and only numeric text other
        /// than 0 gives true.
        /// </summary>
        public static bool B(object o,bool fallback=false)=>o is bool v?v:(o==null?fallback:F(o)!=0);
        public static float F(Dictionary<string,object> d,string key,float fallback=0)=>Has(d,key)?F(d[key],fallback):fallback;
        public static int I(Dictionary<string,object> d,string key,int fallback=0)=>Has(d,key)?I(d[key],fallback):fallback;
        public static string S(Dictionary<string,object> d,string key,string fallback="")=>Has(d,key)&&d[key]!=null?d[key].ToString():fallback;
        public static bool B(Dictionary<string,object> d,string key,bool fallback=false)=>Has(d,key)?B(d[key],fallback):fallback;
        public static Dictionary<string,object> Obj(Dictionary<string,object> d,string key)=>Obj(Get(d,key));
        public static List<object> Arr(Dictionary<string,object> d,string key)=>Arr(Get(d,key));
        /// <summary>
        /// The first two entries become x and y. Fewer than two entries gives Vector2.zero, extra
        /// entries are ignored, and non-numeric entries become 0.
        /// </summary>
        public static Vector2 V2(object o){var a=Arr(o);return a.Count>=2?new Vector2(F(a[0]),F(a[1])):Vector2.zero;}
        /// <summary>
        /// Four entries map to x, y, width and height; fewer than four gives a default Rect with
        /// every field zero.
        /// </summary>
        public static Rect R(object o){var a=Arr(o);return a.Count>=4?new Rect(F(a[0]),F(a[1]),F(a[2]),F(a[3])):default;}
        /// <summary>
        /// Each element goes through S, so null elements become empty strings, and input that is
        /// not a list gives an empty list.
        /// </summary>
        public static List<string> Strings(object o){var r=new List<string>();foreach(var x in Arr(o))r.Add(S(x));return r;}
    }
}
