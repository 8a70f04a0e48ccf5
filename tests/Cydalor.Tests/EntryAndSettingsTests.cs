/*
 * These tests check Entry and Settings on their own, with no server. For Entry they check the
 * labels derived from parsed JSON and what ApplyCopy takes over. For Settings they save and reload
 * the values under a temporary XDG_CONFIG_HOME.
 */
using System;
using System.IO;
using Xunit;

namespace Cydalor.Tests
{
    public class EntryTests
    {
        [Fact]
        public void TimeLabelJoinsStartAndEndAndCallsAnUntimedEntryAllDay()
        {
            var timed = Client.Json.Deserialize<Entry>("{\"id\":7,\"date\":\"2026-12-16\",\"title\":\"组会\",\"start\":\"09:00\",\"end\":\"10:30\"}");
            // The start and end times are joined with an en dash.
            Assert.Equal("09:00–10:30", timed.TimeLabel);
            Assert.False(timed.IsAllDay);
            var untimed = Client.Json.Deserialize<Entry>("{\"id\":8,\"date\":\"2026-12-16\",\"title\":\"交报告\"}");
            Assert.True(untimed.IsAllDay);
            Assert.Equal("全天", untimed.TimeLabel);
            // A note missing from the JSON comes back as an empty string, not null.
            Assert.Equal("", untimed.note);
        }

        [Fact]
        public void ApplyCopyTakesEveryFieldOfTheCandidate()
        {
            var candidate = new Entry { date = "2026-12-17", start = "14:00", end = "15:00", timeZone = "Asia/Shanghai", remind = 10, valid = true };
            var copy = new Entry { title = "旧" };
            // ApplyCopy also takes the candidate's unset title, so the copy's old title becomes
            // "".
            copy.ApplyCopy(candidate);
            Assert.Equal("2026-12-17", copy.date);
            Assert.Equal("14:00–15:00", copy.TimeLabel);
            Assert.Equal(10, copy.remind);
            Assert.Equal("", copy.title);
        }
    }

    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBackAndAMissingFileGivesTheDefaults()
        {
            // A unique temporary directory set as XDG_CONFIG_HOME makes Load and Save use it, and
            // Storage is placed under it.
            var home = Path.Combine(Path.GetTempPath(), "cydalor-settings-" + Guid.NewGuid().ToString("N"));
            var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try
            {
                var fresh = Settings.Load();
                Assert.Equal("", fresh.Token());
                // A missing file yields the defaults: an empty token and -1 for x.
                Assert.Equal(-1, fresh.x);
                Assert.StartsWith(home, fresh.Storage);
                fresh.SetToken("t-1"); fresh.name = "小林"; fresh.masked = true; fresh.quickKey = "Ctrl+Alt+K";
                fresh.Save();
                var loaded = Settings.Load();
                Assert.Equal("t-1", loaded.Token());
                Assert.Equal("小林", loaded.name);
                Assert.True(loaded.masked);
                Assert.Equal("Ctrl+Alt+K", loaded.quickKey);
            }
            finally
            {
                // The old variable is restored and the directory removed even when an assertion
                // fails, so later tests see the real configuration.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
                if (Directory.Exists(home)) Directory.Delete(home, true);
            }
        }
    }
}
