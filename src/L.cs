using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Pitlane
{
    /// <summary>
    /// The Pitlane Client screen language: English (the default), Spanish and Italian.
    /// The wording lives in <see cref="Table"/>; <see cref="T"/> looks a wording up (and, like gettext,
    /// uses the English text itself as the key), falling back to the English text for
    /// anything that has no translation.
    /// </summary>
    public static partial class L
    {
        private static Dictionary<string, string> current;

        /// <summary>The language code that is shown now: "en", "es" or "it".</summary>
        public static string Code { get; private set; } = "en";

        /// <summary>The supported languages: code, endonym, culture (for number/date formatting).</summary>
        public static readonly (string Code, string Name, string Culture)[] Languages = new[]
        {
            ("",   "",          ""),
            ("en", "English",   "en-GB"),
            ("es", "Español",   "es-ES"),
            ("it", "Italiano",  "it-IT")
        };

        /// <summary>Picks the language: "" means the system language, anything but Spanish or Italian falls back to English.</summary>
        public static void Set(string code)
        {
            code = (code ?? "").Trim().ToLowerInvariant();
            if (code == "")
            {
                // For example, "es-MX" gives "es".
                code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            }
            if (code != "es" && code != "it")
            {
                code = "en";
            }
            Code = code;

            // English needs no dictionary, so T returns the key itself.
            current = null;
            if (code != "en")
            {
                int column = code == "es" ? 1 : 2;
                current = new Dictionary<string, string>(StringComparer.Ordinal);
                for (int i = 0; i < Table.GetLength(0); i++)
                {
                    // If an English key appears twice, the later row's translation wins.
                    current[Table[i, 0]] = Table[i, column];
                }
            }

            // After the checks above, the code is "en", "es" or "it", so the empty first entry
            // never matches.
            foreach (var language in Languages)
            {
                if (language.Code == code)
                {
                    var culture = CultureInfo.GetCultureInfo(language.Culture);
                    Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;
                    // Setting the defaults makes threads created later format numbers and dates
                    // the same way. Threads already running keep their own culture.
                    CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.DefaultThreadCurrentCulture = culture;
                }
            }
        }

        /// <summary>The wording for the English text, with {0}-style arguments filled in.</summary>
        public static string T(string en, params object[] args)
        {
            string text = en;
            // An empty translation cell counts as missing, so the English text shows.
            if (current != null && current.TryGetValue(en, out string translated) && !string.IsNullOrEmpty(translated))
            {
                text = translated;
            }
            if (args == null || args.Length == 0)
            {
                return text;
            }
            try
            {
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                // A translation whose placeholders don't match the arguments makes string.Format
                // throw, so the English key is formatted instead. If the English key itself fails,
                // the exception still propagates.
                return string.Format(en, args);
            }
        }
    }
}
