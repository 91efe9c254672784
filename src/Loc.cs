using UnityEngine;

namespace HowToFishDirect
{
    /// <summary>
    /// Bilingual (中文/English) text for the direct-IP UI. The panel follows the game's
    /// own language setting once LocalizationManager.SetLanguage has run: index 2 is
    /// Simplified Chinese, 3 is Traditional Chinese (SetLanguage_Postfix keeps us
    /// informed). Any other language uses English. Before that, the Steam UI
    /// language or the OS language is used as a guess.
    /// </summary>
    internal static class Loc
    {
        /// <summary>
        /// Indices in the game's language list, as passed to LocalizationManager.SetLanguage.
        /// </summary>
        private const int ChineseSimplified = 2;
        private const int ChineseTraditional = 3;

        /// <summary>
        /// Once the game has set a language, it always wins. The Steam/OS guess is computed at most
        /// once and then cached.
        /// </summary>
        private static bool _gameSet;
        private static int _gameLang;
        private static bool? _guess;

        /// <summary>Called from the LocalizationManager.SetLanguage postfix.</summary>
        internal static void SetGameLanguage(int index)
        {
            _gameSet = true;
            _gameLang = index;
        }

        /// <summary>True when the panel should be shown in Chinese.</summary>
        public static bool Chinese
        {
            get
            {
                if (_gameSet)
                {
                    return _gameLang == ChineseSimplified || _gameLang == ChineseTraditional;
                }

                if (!_guess.HasValue)
                {
                    _guess = GuessFromSteamOrOs();
                }

                return _guess.Value;
            }
        }

        private static bool GuessFromSteamOrOs()
        {
            // Prefer the Steam client UI language; the OS language is a fallback.
            try
            {
                string steam = Steamworks.SteamUtils.GetSteamUILanguage();
                if (!string.IsNullOrEmpty(steam))
                {
                    // A non-empty Steam language decides the result by itself; the OS language is
                    // only checked if Steam gives nothing or throws.
                    return steam == "schinese" || steam == "tchinese";
                }
            }
            catch
            {
            }

            try
            {
                SystemLanguage os = Application.systemLanguage;
                return os == SystemLanguage.ChineseSimplified
                    || os == SystemLanguage.ChineseTraditional
                    || os == SystemLanguage.Chinese;
            }
            catch
            {
            }

            // If neither source can be read, the panel defaults to Chinese.
            return true;
        }

        public static string T(string zh, string en)
        {
            return Chinese ? zh : en;
        }
    }
}
