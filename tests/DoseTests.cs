/*
 * Tests for DoseTracker, which keeps a short-term level counter and a rolling weekly dose. Each
 * test either builds a tracker in memory or writes dose.ini lines and loads them. The tests then
 * drive Add, Tick, StartPause and Reset and read back Level, Dose, the days list and the warning
 * flags. Several tests save and reload through Save and Load to check which fields survive a
 * restart.
 */
using System;
using System.IO;
using Xunit;

namespace LanleNia.Tests
{
    // The rules of DoseTracker: level time (NIOSH), 7-day dose (WHO-ITU H.870), pauses, dose.ini.
    public class DoseTests
    {
        /// <summary>
        /// Sits in the folder that TestEnv.Fresh resets, so each test starts without any earlier
        /// dose.
        /// </summary>
        private static string DoseFile { get { return Path.Combine(Settings.Dir, "dose.ini"); } }

        /// <summary>
        /// Starts a fresh settings folder, writes the given lines as dose.ini and loads them, so a
        /// test controls exactly what the tracker finds on disk.
        /// </summary>
        private static DoseTracker LoadWith(params string[] lines)
        {
            TestEnv.Fresh();
            Directory.CreateDirectory(Settings.Dir);
            File.WriteAllLines(DoseFile, lines);
            return DoseTracker.Load();
        }

        [Fact]
        public void Limits_halve_every_3_dB_and_sensitive_mode_lowers_them_by_5_dB()
        {
            DoseTracker d = new DoseTracker();
            // 8 h is allowed at 85 dB, halving every 3 dB, so 88 dB gives 4 h.
            Assert.Equal(4.0, d.LimitHours(88), 9);
            // The weekly budget is 40 h at 80 dB, so 83 dB gives 20 h; RemainingHours(80) is 40
            // only because nothing has been heard yet.
            Assert.Equal(20.0, d.AllowedHoursPerWeek(83), 1);
            Assert.Equal(40.0, d.RemainingHours(80), 9);
            // One hour at 88 dB is a quarter of the 4 h limit, which leaves 3 h on the level
            // counter.
            d.Add(88, 3600);
            Assert.Equal(0.25, d.Level, 9);
            Assert.Equal(3.0, d.LevelRemainingHours(88), 9);
            // At 88 dB the weekly budget is 40 / 10^0.8 h (about 6.3 h), so one hour uses 10^0.8 /
            // 40 of the week, about 0.158.
            Assert.Equal(Math.Pow(10, 0.8) / 40, d.Dose, 3);
            Assert.Equal(3600, d.ListenSeconds, 6);
            // MeanDb turns the stored energy and time back into a level, so one hour at one level
            // gives that level back.
            Assert.Equal(88.0, DoseTracker.MeanDb(d.Energy, d.ListenSeconds), 9);
            // A quarter of the limit asks for 4 h of rest.
            Assert.Equal(14400, d.RestNeededSec);
            // Sensitive mode counts every level 5 dB higher: 83 dB gets the 88 dB limit, and the
            // hour already heard now costs 10^1.3 / 40, about half the week.
            d.Sensitive = true;
            Assert.Equal(4.0, d.LimitHours(83), 9);
            Assert.Equal(Math.Pow(10, 1.3) / 40, d.Dose, 3);
        }

        [Fact]
        public void Saved_dose_and_history_load_back()
        {
            TestEnv.Fresh();
            DoseTracker d = new DoseTracker();
            // Half an hour at 90 dB goes into today's entry, so today and the two added days make
            // three entries before saving.
            d.Add(90, 1800);
            d.Level = 0.5;
            d.LevelWarned80 = d.Sensitive = true;
            d.Days[DoseTracker.DayKey(DateTime.Today.AddDays(-30))] = new double[] { 0.1, 600 };
            d.Days[DoseTracker.DayKey(DateTime.Today.AddDays(-200))] = new double[] { 0.1, 600 };
            // Save writes level, flags and days together; Load must rebuild all of them.
            d.Save();
            DoseTracker e = DoseTracker.Load();
            Assert.Equal(d.Dose, e.Dose, 9);
            Assert.Equal(0.5, e.Level);
            Assert.True(e.LevelWarned80);
            Assert.True(e.Sensitive);
            // Days past HistoryDays are not kept.
            Assert.Equal(2, e.Days.Count);
            double energy, seconds;
            // Over the last 40 days the sum is the 1800 s of today plus the 600 s of the day 30
            // days back.
            e.Sum(DateTime.Today.AddDays(-40), DateTime.Today, out energy, out seconds);
            Assert.Equal(2400, seconds, 6);
        }

        [Fact]
        public void Old_one_day_file_is_migrated_into_the_7_day_window()
        {
            // An old file with Day, Dose and ListenSeconds is turned into a single entry for that
            // day.
            DoseTracker d = LoadWith("Day=" + DateTime.Today.ToString("yyyy-MM-dd"), "Dose=0.5", "ListenSeconds=3600");
            // Half a day's dose is 4 h at 85 dB(A).
            Assert.Equal(0.5 * 8 * DoseTracker.PressureSq(85) / d.Allowance, d.Dose, 9);
            Assert.Equal(3600, d.ListenSeconds);
            Assert.Single(d.Days);
            // A one-day file dated 8 days back falls outside the 7-day window, so nothing of it is
            // kept.
            Assert.Equal(0, LoadWith("Day=" + DateTime.Today.AddDays(-8).ToString("yyyy-MM-dd"), "Dose=0.5").Dose);
        }

        [Fact]
        public void Silence_completes_the_rest_and_the_pause_and_sound_restarts_them()
        {
            // LastSeen 1000 s ago means the program has been stopped that long, and Tick counts
            // that gap as silence.
            long before = DateTime.UtcNow.AddSeconds(-1000).Ticks;
            // Level 0.01 needs 600 s of rest; 599 were done before the program stopped.
            DoseTracker d = LoadWith("Level=0.01", "LevelOver=True", "SilentRun=599", "LastSeen=" + before);
            // The 599 saved seconds plus the gap exceed the 600 s needed, so the level counter is
            // cleared and the rest marked done; Tick still returns false because no pause ended.
            Assert.False(d.Tick(false));
            Assert.Equal(0, d.Level);
            Assert.True(d.LevelRestDone);
            Assert.False(d.LevelOver);

            d = LoadWith("Holding=True", "PauseNeeded=900", "PauseDone=0", "LastSeen=" + before);
            // Tick returns true when a pause ends: 1000 s of silence covers the 900 s needed.
            Assert.True(d.Tick(false));
            Assert.False(d.Holding);

            d = LoadWith("Holding=True", "PauseNeeded=900", "PauseDone=0", "LastSeen=" + before);
            // Sound during the pause starts it again, so the 1000 s gap no longer counts and the
            // next silent tick does not end it.
            Assert.False(d.Tick(true));
            Assert.False(d.Tick(false));
            Assert.True(d.Holding);
            // A pause with no duration is dropped.
            Assert.False(LoadWith("Holding=True", "PauseNeeded=0").Holding);
        }

        [Fact]
        public void Pause_lasts_until_the_dose_falls_back_to_80_percent_and_reset_clears_the_last_7_days()
        {
            TestEnv.Fresh();
            DoseTracker d = new DoseTracker();
            // The duration is chosen to be 120 % of the weekly allowance at 95 dB: the allowance
            // divided by the energy rate gives hours, times 3600 gives seconds.
            d.Add(95, d.Allowance * 1.2 / DoseTracker.PressureSq(95) * 3600);
            // This entry lies outside the 7-day window, so it adds nothing to the dose and Reset
            // must leave it alone.
            d.Days[DoseTracker.DayKey(DateTime.Today.AddDays(-10))] = new double[] { 0.1, 600 };
            Assert.NotNull(d.WhenBelow(0.8));
            d.StartPause();
            Assert.True(d.Holding);
            // Everything was heard just now: it leaves the window in 7 days.
            Assert.InRange(d.PauseLeftHours, 7 * 24 - 1, 7 * 24 + 1);
            d.Warned80 = true;
            // The dose is still over 80 %, so the warning flag stays set.
            d.UpdateWarnings();
            Assert.True(d.Warned80);

            // Reset clears the dose, the pause and the level counter and saves at once, as the
            // reload below shows.
            d.Reset();
            Assert.Equal(0, d.Dose);
            Assert.False(d.Holding);
            Assert.Equal(0, d.Level);
            d.UpdateWarnings();
            // With the dose at zero, UpdateWarnings clears the 80 % flag.
            Assert.False(d.Warned80);
            DoseTracker e = DoseTracker.Load();
            Assert.Equal(0, e.Dose);
            // Only the entry outside the week survives Reset.
            Assert.Equal(new[] { DoseTracker.DayKey(DateTime.Today.AddDays(-10)) }, e.Days.Keys);
        }
    }
}
