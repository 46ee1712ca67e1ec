/*
 * Builds JSON text from a small tree of values: strings, integers, arrays and objects each turn
 * themselves into text, and containers serialise their children in the order they were added.
 * String values and object keys share one escaping routine, and a chaining helper adds classes to
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CyreTro.Os.App
{
    public static class JsonExtensions
    {
        /// <summary>
        /// The string as a quoted JSON literal that is also safe inside a script element: quotes,
        /// backslashes, control characters, '&lt;', '&gt;', '&amp;', '\'' and the line separators are
        /// escaped. Null gives null.
        /// </summary>
        public static string EncodeJsonString(this string aValue)
        {
            if (aValue == null) {
                return "null";
            }

            StringBuilder builder = new StringBuilder("\"");

            foreach (char c in aValue) {
                if (c == '"' || c == '\\' || c == '\'' || c < ' ' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029') {
                    builder.AppendFormat("\\u{0:x4}", (int)c);
                }
                else {
                    builder.Append(c);
                }
            }

            return builder.Append('"').ToString();
        }

        /// <summary>
        /// Adds the classes to the control and returns it, so calls chain.
        /// </summary>
        public static T WithClass<T>(this T aControl, params string[] aClasses) where T : IBasicControl
        {
            aControl.AddClass(aClasses);
            return aControl;
        }
    }

    /// <summary>
    /// A JSON value that writes itself out.
    /// </summary>
    public abstract class JsonValue
    {
        public abstract string Serialise();

        /// <summary>
        /// Lets plain strings and integers be passed wherever a JsonValue is expected, e.g.
        /// obj.Add("count", 3).
        /// </summary>
        public static implicit operator JsonValue(string aValue)
        {
            return new JsonString(aValue);
        }

        public static implicit operator JsonValue(long aValue)
        {
            return new JsonNumber(aValue);
        }
    }

    public class JsonString : JsonValue
    {
        private readonly string iValue;

        public JsonString(string aValue)
        {
            iValue = aValue;
        }

        public override string Serialise()
        {
            // A null string value serialises as the literal null through EncodeJsonString.
            return iValue.EncodeJsonString();
        }
    }

    public class JsonNumber : JsonValue
    {
        private readonly long iValue;

        public JsonNumber(long aValue)
        {
            iValue = aValue;
        }

        public override string Serialise()
        {
            // Invariant culture keeps the digits and minus sign valid JSON whatever the thread's
            // culture.
            return iValue.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class JsonArray : JsonValue
    {
        private readonly List<JsonValue> iValues;

        public JsonArray()
        {
            iValues = new List<JsonValue>();
        }

        public JsonArray(IEnumerable<JsonValue> aValues)
        {
            // Copies the sequence, so later changes to the source do not reach this array.
            iValues = new List<JsonValue>(aValues);
        }

        public void Add(JsonValue aValue)
        {
            iValues.Add(aValue);
        }

        public override string Serialise()
        {
            // Elements are joined with commas and no white space; an empty array gives [].
            return "[" + string.Join(",", iValues.Select(v => v.Serialise())) + "]";
        }
    }

    public class JsonObject : JsonValue
    {
        /// <summary>
        /// A list rather than a dictionary keeps members in insertion order and lets the same name
        /// be added twice, with both written out.
        /// </summary>
        private readonly List<KeyValuePair<string, JsonValue>> iValues;

        public JsonObject()
        {
            iValues = new List<KeyValuePair<string, JsonValue>>();
        }

        public void Add(string aName, JsonValue aValue)
        {
            iValues.Add(new KeyValuePair<string, JsonValue>(aName, aValue));
        }

        public override string Serialise()
        {
            return "{" + string.Join(",", iValues.Select(v => v.Key.EncodeJsonString() + ":" + v.Value.Serialise())) + "}";
        }
    }
}
