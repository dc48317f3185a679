/*
 * Checks the plain-text setlist format. The tests cover how SetlistFile writes rows as
 * tab-separated lines, that saving keeps a backup and reads back through Load, and which lines
 * Load skips. Each instance works in its own temporary folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SetlistEditor.Tests
{
    public class SetlistFileTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public SetlistFileTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Three rows with the unfinished one in the middle, so the numbering has to skip it.
        /// </summary>
        private static List<SetlistRow> ThreeRows()
        {
            return new List<SetlistRow>
            {
                new SetlistRow { Tag = "OPEN", Song = "Alpha", Artist = "One" },
                new SetlistRow { Tag = "", Song = "Beta", Artist = "Two", IsUnfinished = true },
                new SetlistRow { Tag = "END", Song = "Gamma", Artist = "Three" }
            };
        }

        [Fact]
        public void ToText_NumbersOnlyFinishedSongs_AndWritesUnfinishedAs999()
        {
            string[] lines = SetlistFile.ToText(ThreeRows()).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            // Finished rows are numbered 1 and 2 in order while the unfinished Beta gets 999, and
            // an empty tag leaves two tabs side by side.
            Assert.Equal(new[] { "1\tOPEN\tAlpha\tOne", "999\t\tBeta\tTwo", "2\tEND\tGamma\tThree" }, lines);
        }

        [Fact]
        public void Save_WritesWhatLoadReadsBack_AndKeepsThePreviousContentsAsBak()
        {
            string path = Path.Combine(_folder, "setlist.txt");
            File.WriteAllText(path, "old contents");

            SetlistFile.Save(path, ThreeRows());

            // The file's earlier text moves to the same path with ".bak" added before the new text
            // is written.
            Assert.Equal("old contents", File.ReadAllText(path + ".bak"));
            Assert.Equal(SetlistFile.ToText(ThreeRows()), File.ReadAllText(path));
            List<SetlistRow> loaded = SetlistFile.Load(path);
            Assert.Equal(3, loaded.Count);
            Assert.Equal("", loaded[1].Tag);
            Assert.Equal("Beta", loaded[1].Song);
            Assert.True(loaded[1].IsUnfinished);
            Assert.False(loaded[2].IsUnfinished);
            Assert.Equal("Three", loaded[2].Artist);
        }

        [Fact]
        public void Load_SkipsLinesThatAreNotSetlistRows()
        {
            string path = Path.Combine(_folder, "mixed.txt");
            // Only "3\t\tBeta\t" has four fields with a numeric first one; the heading, the blank
            // line, the three-field line, the "x" number and the five-field line are skipped.
            File.WriteAllLines(path, new[]
            {
                "Setlist for Friday",
                "",
                "1\tOPEN\tAlpha",
                "x\tOPEN\tAlpha\tOne",
                "2\tOPEN\tAlpha\tOne\textra",
                "3\t\tBeta\t"
            });

            List<SetlistRow> rows = SetlistFile.Load(path);

            SetlistRow row = Assert.Single(rows);
            Assert.Equal("Beta", row.Song);
            // The trailing tab gives an empty fourth field, read as an empty artist.
            Assert.Equal("", row.Artist);
        }
    }
}
