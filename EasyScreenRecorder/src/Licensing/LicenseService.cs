using System;
using System.Threading.Tasks;
using EasyScreenRecorder.Data;
using Newtonsoft.Json;

namespace EasyScreenRecorder.Licensing
{
    /// <summary>
    /// The licence: a 30-day trial from the first run, then the free edition, whose frame rate, quality and
    /// compression are capped at the "Medium" presets, until the licence server activates a code. The state lives in
    /// the key/value part of the default settings folder's data store, whatever --settings says.
    /// </summary>
    public static class LicenseService
    {
        public const int TrialDays = 30;
        public const int FreeFrameRate = 20;
        public const int FreeQuality = 70;
        /// <summary>The "Medium" compress level; the free edition compresses at it or smaller.</summary>
        public const int FreeCrf = 28;

        private const string TrialStartKey = "License.TrialStart";
        private const string LastSeenKey = "License.LastSeen";
        private const string ActivationKey = "License.Activation";

        private sealed class Activation
        {
            public string Name { get; set; }
            public string Email { get; set; }
            public string Code { get; set; }
            public DateTime? ExpiryDate { get; set; }
        }

        private static readonly object Sync = new object();
        private static (bool, bool)? _lastState;
        private static LocalDatabase _db;

        /// <summary>The clock. Only tests set it.</summary>
        internal static Func<DateTime> Now = () => DateTime.UtcNow;

        /// <summary>The folder of the licence state's data store; null is the default settings folder. Only tests set it.</summary>
        internal static string StateDir;

        private static LocalDatabase Db
        {
            get
            {
                string Path = System.IO.Path.Combine(StateDir ?? ServiceProvider.DefaultSettingsDir, LocalDatabase.DefaultFileName);
                lock (Sync)
                {
                    if (_db == null || _db.RequestedPath != Path)
                    {
                        _db?.Dispose();
                        _db = LocalDatabase.Open(Path);
                    }
                    return _db;
                }
            }
        }

        /// <summary>Raised when the status changes: activation, reset, or the trial running out.</summary>
        public static event Action Changed;

        public static string BuyUrl => "https://www.example.com/easyscreenrecorder/buy";

        /// <summary>Why the stored licence state can't be read, or null.</summary>
        public static string LoadError { get; private set; }

        public static LicenseCaps DisplayParams => IsCapped() ? new LicenseCaps(FreeFrameRate, FreeQuality) : new LicenseCaps(int.MaxValue, int.MaxValue);

        public static int CapQuality(int Quality) => IsCapped() ? Math.Min(Quality, FreeQuality) : Quality;

        public static int CapFrameRate(int FrameRate) => IsCapped() ? Math.Min(FrameRate, FreeFrameRate) : FrameRate;

        /// <summary>A lower CRF is a better quality, so the free edition's CRF is never below FreeCrf.</summary>
        public static int CapCrf(int Crf) => IsCapped() ? Math.Max(Crf, FreeCrf) : Crf;

        private static bool IsCapped()
        {
            LicenseStatus Status = GetStatus();
            return !Status.Registered && Status.TrialExpired;
        }

        public static LicenseStatus GetStatus()
        {
            LicenseStatus Status;
            bool Raise;
            lock (Sync)
            {
                Status = Read();
                (bool, bool) State = (Status.Registered, Status.TrialExpired);
                Raise = _lastState.HasValue && _lastState != State;
                _lastState = State;
            }
            if (Raise)
                Changed?.Invoke();
            return Status;
        }

        private static LicenseStatus Read()
        {
            LocalDatabase Db = LicenseService.Db;
            // Without the file the trial start can't be kept, so no trial is given.
            LoadError = Db.IsInMemory ? "The licence state can't be read: the data store could not be opened." : null;

            // A clock set back by up to a day counts from the last time seen; set back further, the trial has run out.
            DateTime Time = Now();
            DateTime Seen = Load(Db, LastSeenKey, DateTime.MinValue);
            bool SetBack = Seen - Time > TimeSpan.FromDays(1);
            if (Seen > Time)
                Time = Seen;
            else if (Time - Seen > TimeSpan.FromMinutes(1))
                Db.Set(LastSeenKey, Time);

            DateTime? Start = Load<DateTime?>(Db, TrialStartKey, null);
            if (Start == null && LoadError == null)
            {
                if (Db.TrySetJson(TrialStartKey, JsonConvert.SerializeObject(Time, LocalDatabase.JsonSettings)))
                    Start = Time;
                else
                    LoadError = "The licence state can't be written: the trial start could not be stored.";
            }
            // A trial start that can't be read or stored counts as a trial run out.
            double DaysLeft = Start == null || SetBack ? 0 : TrialDays - (Time - Start.Value).TotalDays;

            Activation Record = Load<Activation>(Db, ActivationKey, null);
            bool Registered = Record != null && (Record.ExpiryDate == null || Record.ExpiryDate > Time);
            return new LicenseStatus(Registered, Record?.Email, Record?.Code, Record?.ExpiryDate, DaysLeft <= 0, Math.Max(0, (int)Math.Ceiling(DaysLeft)));
        }

        private static T Load<T>(LocalDatabase Db, string Key, T DefaultValue)
        {
            string Json = Db.GetJson(Key);
            if (Json == null)
                return DefaultValue;
            try
            {
                return JsonConvert.DeserializeObject<T>(Json, LocalDatabase.JsonSettings);
            }
            catch (JsonException Ex)
            {
                LoadError = "The licence state can't be read: " + Ex.Message;
                return DefaultValue;
            }
        }

        /// <summary>Asks the licence server to activate the code. Returns null on success, else the error text.</summary>
        public static async Task<string> ActivateAsync(string Name, string Email, string Code)
        {
            LicenseServerAnswer Answer;
            try
            {
                Answer = await LicenseServer.ActivateAsync(Name, Email, Code);
            }
            catch (Exception Ex)
            {
                return Ex.Message;
            }
            if (Answer.Error != null)
                return Answer.Error;

            Db.Set(ActivationKey, new Activation { Name = Name, Email = Email, Code = Code, ExpiryDate = Answer.ExpiryDate });
            GetStatus();
            return null;
        }

        /// <summary>Clears the activation; the trial start stays.</summary>
        public static void Reset()
        {
            Db.Delete(ActivationKey);
            GetStatus();
        }
    }
}
