/*
 * Tests AnalysisLyric only through its two events. The constructor feeds the raised command codes
 * and lines into blocking collections, so a test can wait, with a timeout, for what the lyric
 * timer raises on its own thread. Load writes LRC text to a temporary file and asserts that
 * loading it succeeds. Dispose stops playback before deleting the file.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using GadgetLyric;
using Xunit;

// The lyric timer ticks every 100 ms on the thread pool: the update tests, run beside it, would
// starve it and let ticks pile up.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GadgetTests
{
    public class LyricTests : IDisposable
    {
        readonly AnalysisLyric lyric = new AnalysisLyric();
        readonly BlockingCollection<int> commands = new BlockingCollection<int>();
        readonly BlockingCollection<(int start, string text, int length, int index)> lines = new BlockingCollection<(int, string, int, int)>();
        readonly string file = Path.GetTempFileName();
        /// <summary>
        /// Parsed start times are in hundredths of a second: 20, 50, 180 and 200. A raised line's
        /// length is the gap to the next start, so "two" gets 180 - 50 = 130.
        /// </summary>
        const string Song = "[00:00.20]one\n[00:00.50]two\n[00:01.80]three\n[00:02.00]four\n";

        public LyricTests()
        {
            lyric.LyricEvent += c => commands.Add(c);
            lyric.ConsoleLyricEvent += (start, text, length, index, flag) => lines.Add((start, text, length, index));
        }

        public void Dispose()
        {
            lyric.Stop();
            File.Delete(file);
        }

        void Load(string lrc)
        {
            File.WriteAllText(file, lrc);
            Assert.True(lyric.LoadLyric(file));
        }

        (int start, string text, int length, int index) NextLine()
        {
            // Waits up to 3 s for the timer to raise a line, and fails the test if none comes.
            Assert.True(lines.TryTake(out var line, 3000), "no line raised");
            return line;
        }

        [Fact]
        public void LoadLyricParsesSortsAndAddsEndEntries()
        {
            // Times keep their dot under a culture whose decimal separator is a comma.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // The title tag and the blank line give no entries. The line with two stamps gives
                // one entry for each stamp, and 01:02.50 is 62.5 s, which is 6250.
                Load("[ti:Title]\n[01:02.50]last\n[00:01.00][00:00.30]twice\n\n[00:00.60]mid\n");
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            // Entries come out sorted by time, followed by two added entries at 49999 and 50000.
            Assert.Equal(new[] { (30, "twice"), (60, "mid"), (100, "twice"), (6250, "last"), (49999, ""), (50000, "end") },
                lyric.GetLyrics.Select(l => (l.StartTime, l.LyricText)));
            Assert.Equal(new[] { 200 }, commands.ToArray());
        }

        [Fact]
        public void MissingFileGivesPlaceholderAndPlayRefuses()
        {
            // LoadLyric reports success even for a missing file, and it leaves a single entry.
            Assert.True(lyric.LoadLyric(file + ".none"));
            Assert.Single(lyric.GetLyrics);
            lyric.Play();
            // The load and the refused Play each raise 203, and no line follows.
            Assert.Equal(new[] { 203, 203 }, commands.ToArray());
            Assert.False(lines.TryTake(out _, 500));
        }

        [Fact]
        public void PlayRaisesLinesInTimePauseHaltsStopClears()
        {
            Load(Song);
            lyric.Play();
            // "one" starts at 20, lasts until "two" at 50 (a length of 30), and has index 0.
            Assert.Equal((20, "one", 30, 0), NextLine());
            Assert.Equal((50, "two", 130, 1), NextLine());
            lyric.Pause();
            // "three" at 1.8 s would normally be raised within this 1.5 s wait, so silence shows
            // that Pause stopped the timer.
            Assert.False(lines.TryTake(out _, 1500));
            lyric.Stop();
            Assert.Equal(new[] { 200, 201, 202 }, commands.ToArray());
            Assert.Empty(lyric.GetLyrics);
        }

        [Fact]
        public void SetTimeRaisesFirstLineAfterIt()
        {
            Load(Song);
            // 60 falls between "two" (50) and "three" (180), so the next line raised is "three",
            // whose length is 200 - 180 = 20.
            lyric.SetTime(60);
            Assert.Equal((180, "three", 20, 2), NextLine());
        }
    }
}
