using System;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Licensing;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    [Collection("Global")]
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// A fixed UTC start makes the day counts below exact.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;
        /// <summary>
        /// Now is static, so the real clock is kept here and restored in Dispose.
        /// </summary>
        private readonly Func<DateTime> _clock = LicenseService.Now;

        public LicenseTests()
        {
            ServiceProvider.SettingsDir = _dir;
            // The licence state has its own folder, apart from the settings folder. Later steps
            // change it without changing the settings folder.
            LicenseService.StateDir = _dir;
        }

        public void Dispose()
        {
            LicenseService.Now = _clock;
            LicenseService.StateDir = null;
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private static LicenseStatus At(DateTime Time)
        {
            // The first status read in an empty state folder records this time as the trial start.
            LicenseService.Now = () => Time;
            return LicenseService.GetStatus();
        }

        [Fact]
        public void TrialRunsThirtyDaysUncappedThenCapsApply()
        {
            var first = At(T0);
            Assert.False(first.Registered);
            Assert.False(first.TrialExpired);
            Assert.Equal(30, first.TrialDaysLeft);
            Assert.Equal(90, LicenseService.CapQuality(90));
            Assert.Equal(30, LicenseService.CapFrameRate(30));
            Assert.Equal(20, LicenseService.CapCrf(20));
            // During the trial the shown caps are at least 60 fps and quality 100, so they limit
            // nothing in practice.
            Assert.True(LicenseService.DisplayParams.FpsCap >= 60 && LicenseService.DisplayParams.QualityCap >= 100);

            int changed = 0;
            Action onChanged = () => changed++;
            LicenseService.Changed += onChanged;
            try
            {
                // Exactly 30 days after the start the trial has run out, and Changed fires once
                // for that switch.
                var after = At(T0.AddDays(30));
                Assert.True(after.TrialExpired);
                Assert.Equal(0, after.TrialDaysLeft);
                Assert.Equal(1, changed);
            }
            finally
            {
                LicenseService.Changed -= onChanged;
            }
            // After the trial, quality is capped at 70 and frame rate at 20. CRF is held at 28 or
            // more, so 20 becomes 28 and 32 stays.
            Assert.Equal(70, LicenseService.CapQuality(90));
            Assert.Equal(20, LicenseService.CapFrameRate(30));
            Assert.Equal(28, LicenseService.CapCrf(20));
            Assert.Equal(32, LicenseService.CapCrf(32));
            Assert.Equal((20, 70), (LicenseService.DisplayParams.FpsCap, LicenseService.DisplayParams.QualityCap));
        }

        [Fact]
        public async Task ActivationIsRefusedAndResetKeepsTheTrialStart()
        {
            At(T0);
            // The trial starts at T0 and is last seen on day 5, so 30 - 5 = 25 days are left after
            // the reset.
            At(T0.AddDays(5));
            // The licence server refuses every activation here, so an error text is always
            // returned.
            string error = await LicenseService.ActivateAsync("Kim", "kim@example.com", "ABCD-EFGH-IJKL-MNOP");
            Assert.False(string.IsNullOrWhiteSpace(error));
            Assert.False(LicenseService.GetStatus().Registered);

            LicenseService.Reset();
            var status = LicenseService.GetStatus();
            Assert.False(status.Registered);
            Assert.Equal(25, status.TrialDaysLeft);
        }

        [Fact]
        public void UnreadableTrialStartIsReportedAndGivesNoTrial()
        {
            // A value that isn't a date is written straight under the trial start key, so the
            // trial can't be restarted by breaking the stored value.
            LocalDatabase.Open(Path.Combine(_dir, LocalDatabase.DefaultFileName)).SetJson("License.TrialStart", "\"not a date\"");
            var status = At(T0);
            Assert.True(status.TrialExpired);
            Assert.NotNull(LicenseService.LoadError);
            Assert.Equal(20, LicenseService.CapFrameRate(30));
        }

        [Fact]
        public void NoFolderSwitchClockSetBackOrUnwritableStoreGivesATrialBack()
        {
            // The trial that ran out in one folder stays run out when --settings names another.
            At(T0);
            Assert.True(At(T0.AddDays(31)).TrialExpired);
            string other = Path.Combine(_dir, "other");
            // Only the settings folder moves; the state folder stays _dir, so the run-out trial is
            // seen again.
            AppStartup.ParseOptions(new[] { "--settings", other });
            Assert.Equal(other, ServiceProvider.SettingsDir);
            Assert.True(LicenseService.GetStatus().TrialExpired);

            // A clock set back less than a day counts as the last time seen; two days back, the trial has run out.
            LicenseService.StateDir = Path.Combine(_dir, "clock");
            At(T0);
            Assert.Equal(20, At(T0.AddDays(10)).TrialDaysLeft);
            // Day 9.5 is half a day before the last time seen (day 10), so it counts as day 10 and
            // 20 days are left.
            Assert.Equal(20, At(T0.AddDays(9.5)).TrialDaysLeft);
            // Day 8 is two days back, so the trial is treated as run out.
            var setBack = At(T0.AddDays(8));
            Assert.True(setBack.TrialExpired);
            Assert.Equal(0, setBack.TrialDaysLeft);

            // A trial start that can't be stored (the store refuses every write) gives no trial.
            string refusing = Path.Combine(_dir, "refusing");
            // The store file is created first, then a trigger is added that aborts every insert
            // into kv, so no trial start can be stored.
            LocalDatabase.Open(Path.Combine(refusing, LocalDatabase.DefaultFileName)).Dispose();
            using (var connection = new SQLiteConnection("Data Source=" + Path.Combine(refusing, LocalDatabase.DefaultFileName)))
            using (var trigger = new SQLiteCommand("CREATE TRIGGER refuse BEFORE INSERT ON kv BEGIN SELECT RAISE(ABORT, 'read-only'); END;", connection))
            {
                connection.Open();
                trigger.ExecuteNonQuery();
            }
            LicenseService.StateDir = refusing;
            // Without a stored start there is no trial, and the failed write is reported through
            // LoadError.
            Assert.True(At(T0).TrialExpired);
            Assert.NotNull(LicenseService.LoadError);
        }
    }
}
