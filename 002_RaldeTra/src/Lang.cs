using System;
using System.IO;

namespace JalsaNex
{
    // Интерфейсный язык. Словарь «русский текст → английский» по всему
    // написанному в коде. Недостающий перевод не ломает интерфейс — остаётся
    // русский.
    internal static partial class Lang
    {
        public static bool En { get; private set; }

        private static string LangFile =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "NORRORIO Privacy", "lang.txt");

        public static void Init()
        {
            // Only a file whose trimmed content is exactly "en" selects English. A missing or
            // unreadable file, or any other content, means Russian.
            try { En = File.Exists(LangFile) && File.ReadAllText(LangFile).Trim() == "en"; }
            catch { En = false; }
        }

        /// <summary>Сохраняет выбор языка; true, если запись удалась.</summary>
        public static bool Set(string code)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LangFile));
                // Any code other than "en" is stored as "ru", so Init only ever reads one of the
                // two values.
                File.WriteAllText(LangFile, code == "en" ? "en" : "ru");
                return true;
            }
            catch { return false; }
        }

        /// <summary>Переводит строку, написанную по-русски в коде. Без перевода
        /// возвращается исходная строка.</summary>
        public static string T(string ru)
        {
            // Null or empty input comes back unchanged and is never looked up.
            if (!En || string.IsNullOrEmpty(ru)) return ru;
            return Translations.TryGetValue(ru, out string translated) ? translated : ru;
        }

        internal static bool HasTranslation(string ru) => !string.IsNullOrEmpty(ru) && Translations.ContainsKey(ru);

        internal static int TranslationCount => Translations.Count;
    }

}
