using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SetlistEditor
{
    /// <summary>
    /// The setlist.txt format: one song a line, in set order, as number, tag, song and artist
    /// separated by tabs. The number is the song's place among the songs that are not Unfinished;
    /// an Unfinished song is written as 999.
    /// </summary>
    public static class SetlistFile
    {
        private const int UnfinishedNumber = 999;

        /// <summary>
        /// Throws when the file can't be read, so the form can say why.
        /// </summary>
        public static List<SetlistRow> Load(string path)
        {
            return ParseLines(File.ReadAllLines(path));
        }

        /// <summary>
        /// The one rule for reading setlist lines, shared by files and web pages. Lines that are
        /// not a number and three more fields are skipped, so a page's other text does no harm.
        /// </summary>
        public static List<SetlistRow> ParseLines(IEnumerable<string> lines)
        {
            List<SetlistRow> rows = new List<SetlistRow>();
            foreach (string line in lines)
            {
                string[] fields = line.TrimEnd('\r').Split('\t');
                int number;
                if (fields.Length != 4 || !Int32.TryParse(fields[0].Trim(), out number))
                {
                    continue;
                }

                rows.Add(new SetlistRow
                {
                    Tag = fields[1],
                    Song = fields[2],
                    Artist = fields[3],
                    IsUnfinished = number == UnfinishedNumber
                });
            }

            return rows;
        }

        /// <summary>
        /// Exactly what Save writes, so Show Output shows the file to be.
        /// </summary>
        public static string ToText(IEnumerable<SetlistRow> rows)
        {
            StringBuilder text = new StringBuilder();
            int place = 0;
            foreach (SetlistRow row in rows)
            {
                int number = row.IsUnfinished ? UnfinishedNumber : ++place;
                text.AppendFormat("{0}\t{1}\t{2}\t{3}", number, row.Tag, row.Song, row.Artist).AppendLine();
            }

            return text.ToString();
        }

        /// <summary>
        /// The previous contents are kept as path.bak first, as the form's "Save complete"
        /// message tells the user. The text is written as UTF-8.
        /// </summary>
        public static void Save(string path, IEnumerable<SetlistRow> rows)
        {
            if (File.Exists(path))
            {
                File.Copy(path, path + ".bak", true);
            }

            File.WriteAllText(path, ToText(rows), new UTF8Encoding(false));
        }
    }
}
