// Stand-in for the game (RoR2): languages and their string tokens. Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;

namespace RoR2
{
    /// <summary>
    /// One language's token table. Making a language current (re)loads its table from the game's own strings,
    /// so strings set on it earlier are gone, then raises onCurrentLanguageChanged.
    /// </summary>
    public class Language
    {
        private static readonly Dictionary<string, Language> languagesByName = new Dictionary<string, Language>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> gameStrings = new Dictionary<string, string>(StringComparer.Ordinal);

        public static Language currentLanguage { get; private set; }

        public static event Action onCurrentLanguageChanged;

        public readonly string name;
        private readonly Dictionary<string, string> stringsByToken = new Dictionary<string, string>(StringComparer.Ordinal);

        private Language(string name)
        {
            this.name = name;
        }

        public void SetStringByToken(string token, string localizedString)
        {
            if (token == null) return;
            stringsByToken[token] = localizedString;
        }

        public string GetLocalizedStringByToken(string token)
        {
            return global::On.RoR2.Language.CallGetLocalizedStringByToken((self, t) => self.LookUpToken(t), this, token);
        }

        /// <summary>The string of a token in the current language; an unknown token comes back as itself.</summary>
        public static string GetString(string token)
        {
            if (currentLanguage != null) return currentLanguage.GetLocalizedStringByToken(token);
            if (token != null && gameStrings.TryGetValue(token, out string text)) return text;
            return token;
        }

        private string LookUpToken(string token)
        {
            if (token == null) return "";
            if (stringsByToken.TryGetValue(token, out string text)) return text;
            return token;
        }

        /// <summary>
        /// Host: makes the named language current (created on first use), reloading its table from the game's own
        /// strings, and raises onCurrentLanguageChanged. Asking for the language already current does nothing.
        /// </summary>
        public static void HostSetCurrentLanguage(string languageName)
        {
            if (string.IsNullOrEmpty(languageName)) languageName = "en";
            if (currentLanguage != null && string.Equals(currentLanguage.name, languageName, StringComparison.OrdinalIgnoreCase)) return;

            if (!languagesByName.TryGetValue(languageName, out Language language))
            {
                language = new Language(languageName);
                languagesByName[languageName] = language;
            }

            if (currentLanguage != null) currentLanguage.stringsByToken.Clear();
            language.stringsByToken.Clear();
            foreach (KeyValuePair<string, string> pair in gameStrings) language.stringsByToken[pair.Key] = pair.Value;

            currentLanguage = language;
            HostEvents.Raise(onCurrentLanguageChanged);
        }

        /// <summary>A string of the game's own content; every language starts from these.</summary>
        internal static void AddGameString(string token, string text)
        {
            gameStrings[token] = text;
            if (currentLanguage != null && !currentLanguage.stringsByToken.ContainsKey(token)) currentLanguage.stringsByToken[token] = text;
        }
    }
}
