/*
 * Helpers for JSON and for JavaScript text. ToJson and FromJson wrap Json.NET: null input gives
 * null, and null or blank text gives default. ForSocketIO passes strings through and turns
 * anything else into a JObject. ToJS escapes a string so it can sit in a JavaScript literal.
 * CleanJSCommentsAndLines removes comments and line breaks from a script but leaves quoted string
 * contents alone.
 */
using SelmeNex.Domain.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Text;
using System.Web;

namespace SelmeNex.Domain.Services.Application.Remote
{
    public static class SerilisationExtensions
    {
        public static string ToJson<T>(this T obj)
        {
            return obj == null ? null : JsonConvert.SerializeObject(obj);
        }

        public static T FromJson<T>(this string jsonObj)
        {
            return jsonObj.IsNullOrWhiteSpace() ? default(T) : JsonConvert.DeserializeObject<T>(jsonObj);
        }

        public static object ForSocketIO<T>(this T obj)
        {
            return obj is string 
                ? (object)obj
                : JObject.FromObject(obj);
        }


        public static byte[] Key
        {
            get
            {
                // Each comma-separated entry is trimmed, its first two characters are dropped and
                // the rest is parsed as one hex byte. A new array is built on every read.
                return _key.Split(',').Select((hex) => byte.Parse(hex.Trim().Substring(2), System.Globalization.NumberStyles.HexNumber)).ToArray();
            }
        }

        static readonly string _key = "0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00";

        private static string CalculateSign<T>(T obj) where T : ISignedConfig
        {
            //sig should not be a part of calc
            obj.Sign = null;
            var json = obj.ToJson<T>();


            System.Security.Cryptography.HMACSHA256 hmac = new System.Security.Cryptography.HMACSHA256(Key);

            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(json)));
        }

        public static string ToJS(this string value, bool addDoubleQuotes = false)
        {
            // Null and empty give an empty string, or a pair of double quotes when addDoubleQuotes
            // is set.
            if (string.IsNullOrEmpty(value))
                return addDoubleQuotes ? (@"""""") : (string.Empty);

            int len = value.Length;
            bool needsEscape = false;

            // A first scan looks for any control character, backslash, quote, apostrophe or angle
            // bracket. If none is found, the value is returned unchanged.
            for (int i = 0; i < len; i++)
            {

                char c = value[i];

                if (c < ' ' || c == '\\' || c == '"' || c == '\'' || c == '<' || c == '>')
                {
                    needsEscape = true;
                    break;
                }
            }

            if (!needsEscape)
            {
                return addDoubleQuotes ? ("\"" + value + "\"") : value;
            }


            StringBuilder b = new StringBuilder();

            if (addDoubleQuotes)
                b.Append('"');

            for (int i = 0; i < len; i++)
            {
                char c = value[i];

                // from http://stackoverflow.com/a/207387
                if (c < '\u0008' || c == '\u000B' || (c >= '\u000E' && c <= '\u001F') || c == '\'' || c == '<' || c == '>')
                {

                    b.AppendFormat("\\u{0}", ((int)c).ToString("x4"));
                    continue;
                }

                switch (c)
                {
                    case '\b': b.Append("\\b");
                        continue;
                    case '\t': b.Append("\\t");
                        continue;
                    case '\n': b.Append("\\n");
                        continue;
                    case '\f': b.Append("\\f");
                        continue;
                    case '\r': b.Append("\\r");
                        continue;
                    // A double quote gets a backslash in front of it, and a backslash is doubled.
                    case '"': b.Append("\\\"");
                        continue;
                    case '\\': b.Append("\\\\");
                        continue;
                    default: b.Append(c);
                        break;
                }

            }

            if (addDoubleQuotes)
                b.Append('"');

            return b.ToString();
        }

        public static string CleanJSCommentsAndLines(this string jsScriptToFix)
        {
            var sb = new StringBuilder();
            // isInsideComment covers both kinds of comment. isInsideMultilineComment tells them
            // apart, so a line break ends only a single-line comment and the closing star-slash
            // ends only a block comment.
            bool isInsideComment = false;
            bool isInsideMultilineComment = false;
            bool isInsideString = false;
            char currentStringDelimiter = '\0';

            for (int i = 0; i < jsScriptToFix.Length; i++)
            {
                char currentChar = jsScriptToFix[i];

                // Handle string literals
                if (!isInsideComment)
                {
                    // A quote outside a string opens one and records which quote it was. A quote
                    // of the other kind inside that string is plain text.
                    if (currentChar == '\"' || currentChar == '\'')
                    {
                        // Check if it's the start or end of a string
                        if (!isInsideString)
                        {
                            isInsideString = true;
                            currentStringDelimiter = currentChar;
                        }
                        else if (isInsideString && currentChar == currentStringDelimiter)
                        {
                            // Escape sequence check
                            int backslashCount = 0;
                            // Counts the backslashes just before the quote. An even count means
                            // the quote closes the string: two backslashes close it, one does not.
                            for (int j = i - 1; j >= 0 && jsScriptToFix[j] == '\\'; j--)
                            {
                                backslashCount++;
                            }
                            if (backslashCount % 2 == 0)
                            {
                                isInsideString = false;
                            }
                        }
                        sb.Append(currentChar);
                        continue;
                    }
                }

                // If inside a string, skip comment checks
                if (isInsideString)
                {
                    sb.Append(currentChar);
                    continue;
                }

                // Check for start of multiline comment
                if (!isInsideComment && i + 1 < jsScriptToFix.Length && currentChar == '/' && jsScriptToFix[i + 1] == '*')
                {
                    isInsideComment = true;
                    isInsideMultilineComment = true;
                    // The opening slash was not appended, and i++ skips the second character, so
                    // neither reaches the output.
                    i++; // skip next char
                }
                // Check for end of multiline comment
                else if (isInsideMultilineComment && i + 1 < jsScriptToFix.Length && currentChar == '*' && jsScriptToFix[i + 1] == '/')
                {
                    isInsideComment = false;
                    isInsideMultilineComment = false;
                    i++; // skip next char
                    continue;
                }
                // Single-line comment
                else if (!isInsideComment && i + 1 < jsScriptToFix.Length && currentChar == '/' && jsScriptToFix[i + 1] == '/')
                {
                    isInsideComment = true;
                    i++; // skip next char
                }
                else if (isInsideComment && !isInsideMultilineComment && (currentChar == '\r' || currentChar == '\n'))
                {
                    // End of single-line comment
                    isInsideComment = false;
                    // The line break that ends a single-line comment is dropped here. All other
                    // line breaks are removed at the end.
                    continue; // To exclude the newline char
                }
                // Append char to StringBuilder if not in a comment
                if (!isInsideComment)
                {
                    sb.Append(currentChar);
                }
            }
            // All remaining CR and LF characters go, so lines join with no separator: "x;\ny"
            // becomes "x;y" and "a // x\nb" becomes "a b". Double quotes are trimmed before
            // whitespace, so quotes sitting behind leading or trailing spaces stay.
            return sb.ToString()
                .Replace("\r", "")
                .Replace("\n", "")
                .Trim('"')
                .Trim();
        }
    }
}
