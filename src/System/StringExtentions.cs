/*
 * String helpers that filter characters: one keeps code points up to 127, one keeps whitespace,
 * letters, digits and underscores, and two overloads drop double quotes and then cut to a length.
 */
using System.Linq;
namespace System
{
    public static class StringExtentions
    {
        /// <summary>
        /// A char passes when its code is at most 127, so "café" becomes "caf"; a null string
        /// throws inside Where.
        /// </summary>
        public static string StripUnicodeCharactersFromString(this string inputValue)
        {
            return new string(inputValue.Where(c => c <= sbyte.MaxValue).ToArray());
        }

        /// <summary>
        /// Null or whitespace input comes back unchanged; otherwise quotes are removed first, so
        /// "ab"cd with a limit of 3 becomes abc.
        /// </summary>
        public static string DeleteCharacters(this string value, int? maxCharCount = null)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                var builder = new System.Text.StringBuilder(value);
                builder = builder.Replace("\"", string.Empty);
                if (maxCharCount.HasValue && builder.Length > maxCharCount.Value)
                {
                    builder = builder.Remove(maxCharCount.Value, builder.Length - maxCharCount.Value);
                }
                return builder.ToString();
            }
            else
            {
                return value;
            }
        }

        /// <summary>
        /// Replace and Remove edit the passed builder in place, so the caller's builder also loses
        /// its quotes and its tail.
        /// </summary>
        public static string DeleteCharacters(this System.Text.StringBuilder value, int? maxCharCount = null)
        {
            if (value.Length > 0)
            {
                value = value.Replace("\"", string.Empty);
                if (maxCharCount.HasValue && value.Length > maxCharCount.Value)
                {
                    value = value.Remove(maxCharCount.Value, value.Length - maxCharCount.Value);
                }
            }
            return value.ToString();
        }

        public static string DeleteChars(this string value)
        {
            // Example: "a-b c!" gives "ab c".
            return new string(value.Where(c => char.IsWhiteSpace(c) || char.IsLetterOrDigit(c) || c == '_').ToArray());
        }
    }
}
