using System.Linq;
namespace System
{
    public static class StringExtentions
    {
        public static string StripUnicodeCharactersFromString(this string inputValue)
        {
            return new string(inputValue.Where(c => c <= sbyte.MaxValue).ToArray());
        }

        public static string DeleteСharacters(this string value, int? maxCharCount = null)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                var value1 = new System.Text.StringBuilder(value);
                value1 = value1.Replace("\"", string.Empty);
                if (maxCharCount.HasValue && value1.Length > maxCharCount.Value)
                {
                    value1 = value1.Remove(maxCharCount.Value, value1.Length - maxCharCount.Value);
                }
                return value1.ToString();
            }
            else
            {
                return value;
            }
        }

        public static string DeleteСharacters(this System.Text.StringBuilder value, int? maxCharCount = null)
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

        public static string DeleteСhars(this string value)
        {
            return new string(value.Where(c => char.IsWhiteSpace(c) || char.IsLetterOrDigit(c) || c == '_').ToArray());
        }
    }
}
