/*
 * Decides text direction by matching a locale's language part, case-insensitively, against a fixed
 * list of right-to-left languages.
 */
namespace ZaltaTro.Core.Localization
{
    public static class LocaleDirection
    {
        private static readonly string[] RightToLeftLanguages = ["ar", "he", "fa", "ur", "yi"];

        public static bool IsRightToLeft(string? locale)
        {
            if (string.IsNullOrWhiteSpace(locale))
            {
                return false;
            }

            var trimmed = locale.Trim();
            var separatorIndex = trimmed.IndexOfAny(['-', '_']);
            // The language is the text before the first '-' or '_', so "ar-EG" and "HE_il" match,
            // while "en" or a blank value gives false.
            var language = separatorIndex >= 0 ? trimmed[..separatorIndex] : trimmed;
            return Array.Exists(RightToLeftLanguages, rtl => string.Equals(rtl, language, StringComparison.OrdinalIgnoreCase));
        }
    }
}
