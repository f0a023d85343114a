using System.Globalization;

namespace FarmHand
{
    internal static partial class Lang
    {
        // The text of a key in the current language, with the args put into its {n} places. An unknown
        // key comes back as itself.
        public static string T(string key, params object[] args)
        {
            if (!Table.TryGetValue(key, out string[] texts))
                return key;
            string text = texts[IsKorean ? 1 : 0];
            return args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
        }
    }
}
