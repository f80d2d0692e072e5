using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace EasyScreenRecorder
{
    /// <summary>Base of the settings sections: ResetToDefault sets the named properties back to the values of a new instance.</summary>
    public abstract class SettingsSection : NotifyPropertyChanged
    {
        public void ResetToDefault(params string[] PropertyNames)
        {
            var defaults = Activator.CreateInstance(GetType());
            foreach (var name in PropertyNames)
            {
                var property = GetType().GetProperty(name) ?? throw new ArgumentException("No setting named " + name, nameof(PropertyNames));
                property.SetValue(this, property.GetValue(defaults));
            }
        }
    }

    /// <summary>
    /// The program's settings, kept as one JSON value in the data store's key/value part.
    /// </summary>
    public class Settings : SettingsSection
    {
        private const string StoreKey = "Settings";

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
            Converters = { new StringEnumConverter(), new ColorJsonConverter() }
        };

        public UISettings UI { get; } = new UISettings();
        public VideoSettings Video { get; } = new VideoSettings();
        public AudioSettings Audio { get; } = new AudioSettings();
        public AroundMouseSettings AroundMouse { get; } = new AroundMouseSettings();
        public ClicksSettings Clicks { get; } = new ClicksSettings();
        public ElapsedSettings Elapsed { get; } = new ElapsedSettings();
        public KeystrokesSettings Keystrokes { get; } = new KeystrokesSettings();
        public MousePointerOverlaySettings MousePointerOverlay { get; } = new MousePointerOverlaySettings();
        public ScreenPenSettings ScreenPen { get; } = new ScreenPenSettings();
        public ScreenShotsSettings ScreenShots { get; } = new ScreenShotsSettings();
        public SoundSettings Sounds { get; } = new SoundSettings();
        public TraySettings Tray { get; } = new TraySettings();
        public WatermarkSettings Watermark { get; } = new WatermarkSettings();
        public WebcamOverlaySettings WebcamOverlay { get; } = new WebcamOverlaySettings();
        public WindowsSettings WindowsSettings { get; } = new WindowsSettings();
        public ScheduleSettings Schedule { get; } = new ScheduleSettings();

        /// <summary>The hotkeys as the user set them (HotKeyManager); empty until one is edited, so the defaults apply.</summary>
        public List<HotkeySetting> Hotkeys { get; } = new List<HotkeySetting>();

        private bool _includeCursor = true;
        public bool IncludeCursor { get => _includeCursor; set => Set(ref _includeCursor, value); }

        private string _saveDirectory = "";
        /// <summary>The output folder; blank means the default under the user's Videos (see GetOutputPath).</summary>
        public string SaveDirectory { get => _saveDirectory; set => Set(ref _saveDirectory, value); }

        private int _preStartCountdown = 3;
        /// <summary>Seconds counted down before a recording starts, when CountdownEnabled.</summary>
        public int PreStartCountdown { get => _preStartCountdown; set => Set(ref _preStartCountdown, value); }

        private bool _countdownEnabled = true;
        public bool CountdownEnabled { get => _countdownEnabled; set => Set(ref _countdownEnabled, value); }

        private int _duration;
        /// <summary>Seconds after which a recording stops by itself; 0 records until stopped.</summary>
        public int Duration { get => _duration; set => Set(ref _duration, value); }

        /// <summary>When false (--no-persist), Save writes nothing.</summary>
        [JsonIgnore]
        public bool Persist { get; set; } = true;

        /// <summary>The save folder, created if missing.</summary>
        public string GetOutputPath()
        {
            var path = string.IsNullOrWhiteSpace(SaveDirectory)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "EasyScreenRecorder")
                : SaveDirectory;
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Reads the stored values into this instance; settings that were never stored keep their values.</summary>
        public void Load()
        {
            var json = LocalDatabase.Default.GetJson(StoreKey);
            if (json == null)
                return;
            try
            {
                JsonConvert.PopulateObject(json, this, JsonSettings);
            }
            catch (JsonException Ex)
            {
                Trace.TraceError("Settings: the stored settings can't be read: " + Ex.Message);
            }
        }

        public void Save()
        {
            if (Persist)
                LocalDatabase.Default.SetJson(StoreKey, JsonConvert.SerializeObject(this, JsonSettings));
        }

        /// <summary>Keeps a System.Drawing.Color as its ARGB number.</summary>
        private class ColorJsonConverter : JsonConverter<System.Drawing.Color>
        {
            public override void WriteJson(JsonWriter Writer, System.Drawing.Color Value, JsonSerializer Serializer) => Writer.WriteValue(Value.ToArgb());

            public override System.Drawing.Color ReadJson(JsonReader Reader, Type ObjectType, System.Drawing.Color ExistingValue, bool HasExistingValue, JsonSerializer Serializer)
                => System.Drawing.Color.FromArgb(Convert.ToInt32(Reader.Value));
        }
    }
}
