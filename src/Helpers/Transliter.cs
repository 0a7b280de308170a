/*
 * Maps Cyrillic letters to Latin strings one character at a time and keeps every unmapped
 * character unchanged. Translate looks each character up in lowercase and capitalises only the
 * first Latin letter of an uppercase source.
 */
using System.Collections.Generic;
using System.Text;

namespace MXIKService.Helpers
{
    /// <summary>
    /// Переводит кириллицу (русскую и узбекскую) в латиницу для экранов кассы.
    /// Латиница, цифры и знаки препинания остаются как есть.
    /// </summary>
    public static class Transliter
    {
        /// <summary>
        /// Keys are lowercase only; a value may be empty, as for the soft sign, or several letters
        /// long.
        /// </summary>
        private static readonly Dictionary<char, string> Letters = new Dictionary<char, string>
        {
            ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "e", ['ё'] = "yo",
            ['ж'] = "j", ['з'] = "z", ['и'] = "i", ['й'] = "y", ['к'] = "k", ['л'] = "l", ['м'] = "m",
            ['н'] = "n", ['о'] = "o", ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u",
            ['ф'] = "f", ['х'] = "x", ['ц'] = "ts", ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "sh", ['ъ'] = "'",
            ['ы'] = "i", ['ь'] = "", ['э'] = "e", ['ю'] = "yu", ['я'] = "ya",
            ['ў'] = "o'", ['қ'] = "q", ['ғ'] = "g'", ['ҳ'] = "h"
        };

        public static string Translate(this string text)
        {
            // Null and empty input come back as given.
            if (string.IsNullOrEmpty(text)) return text;

            var result = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                var lower = char.ToLowerInvariant(c);
                if (!Letters.TryGetValue(lower, out var latin))
                {
                    result.Append(c);
                }
                else if (c != lower && latin.Length > 0)
                {
                    // An uppercase source gets only its first Latin letter capitalised, so 'Щ'
                    // gives "Sh" and 'Ё' gives "Yo". The length check keeps 'Ь' from indexing an
                    // empty string.
                    result.Append(char.ToUpperInvariant(latin[0])).Append(latin.Substring(1));
                }
                else
                {
                    result.Append(latin);
                }
            }
            return result.ToString();
        }
    }
}
