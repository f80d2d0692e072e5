using System;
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
        private static readonly DateTime T0 = new DateTime(2025, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;
        private readonly Func<DateTime> _clock = LicenseService.Now;

        public LicenseTests()
        {
            ServiceProvider.SettingsDir = _dir;
        }

        public void Dispose()
        {
            LicenseService.Now = _clock;
            LocalDatabase.DisposeDefault();
            ServiceProvider.SettingsDir = null;
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private static LicenseStatus At(DateTime Time)
        {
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
            Assert.True(LicenseService.DisplayParams.FpsCap >= 60 && LicenseService.DisplayParams.QualityCap >= 100);

            // Setting the clock back gives no days back.
            Assert.Equal(20, At(T0.AddDays(10)).TrialDaysLeft);
            Assert.Equal(20, At(T0).TrialDaysLeft);

            int changed = 0;
            Action onChanged = () => changed++;
            LicenseService.Changed += onChanged;
            try
            {
                var after = At(T0.AddDays(30));
                Assert.True(after.TrialExpired);
                Assert.Equal(0, after.TrialDaysLeft);
                Assert.Equal(1, changed);
            }
            finally
            {
                LicenseService.Changed -= onChanged;
            }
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
            At(T0.AddDays(5));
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
            LocalDatabase.Default.SetJson("License.TrialStart", "\"not a date\"");
            var status = At(T0);
            Assert.True(status.TrialExpired);
            Assert.NotNull(LicenseService.LoadError);
            Assert.Equal(20, LicenseService.CapFrameRate(30));
        }
    }
}
