using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Lorvator.Languages
{
    /// <summary>
    /// The texts of Languages.csv, beside the exe: a header row "Label" and one column per two-letter
    /// language code, then a row per label. The current UI culture's language picks the column.
    /// </summary>
    public class ReadCsv
    {
        public static readonly ReadCsv SharedLocalizer =
            new ReadCsv(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages.csv"));

        private readonly String[] languages;
        private readonly Dictionary<String, String[]> texts = new Dictionary<string, string[]>();

        private ReadCsv(String path)
        {
            String[] lines = File.ReadAllLines(path);
            languages = lines[0].Split(',');
            for (int i = 1; i < lines.Length; i++)
            {
                String[] cells = lines[i].Split(',');
                texts[cells[0]] = cells;
            }
        }

        public static Boolean IsEnglish
        {
            get
            {
                int column = SharedLocalizer.Column;
                return column < 0 || SharedLocalizer.languages[column] == "en";
            }
        }

        private int Column
        {
            get { return Array.IndexOf(languages, CultureInfo.CurrentUICulture.TwoLetterISOLanguageName); }
        }

        public String this[Strings.Label label]
        {
            get { return texts[label.ToString()][Column]; }
        }
    }
}
