using System;

namespace EasyScreenRecorder.Licensing
{
    /// <summary>The licence state at one moment, as LicenseService.GetStatus reads it.</summary>
    public sealed class LicenseStatus
    {
        internal LicenseStatus(bool Registered, string Email, string Code16, DateTime? ExpiryDate, bool TrialExpired, int TrialDaysLeft)
        {
            this.Registered = Registered;
            this.Email = Email;
            this.Code16 = Code16;
            this.ExpiryDate = ExpiryDate;
            this.TrialExpired = TrialExpired;
            this.TrialDaysLeft = TrialDaysLeft;
        }

        public bool Registered { get; }
        public string Email { get; }
        public string Code16 { get; }
        public DateTime? ExpiryDate { get; }
        public bool TrialExpired { get; }
        public int TrialDaysLeft { get; }
    }

    /// <summary>The frame rate and quality the licence allows; int.MaxValue when uncapped.</summary>
    public sealed class LicenseCaps
    {
        internal LicenseCaps(int FpsCap, int QualityCap)
        {
            this.FpsCap = FpsCap;
            this.QualityCap = QualityCap;
        }

        public int FpsCap { get; }
        public int QualityCap { get; }
    }
}
