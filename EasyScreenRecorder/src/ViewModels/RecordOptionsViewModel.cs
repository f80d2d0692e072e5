/*
 * Backs the recording options panel. It maps video frame rate and quality to named presets,
 * resizes the capture region to fixed sizes around its current centre, reports free space on the
 * drive holding the output path, and reacts when a recording finishes saving. The constructor
 * wires listeners on the settings, the region selector and the recent list, so derived properties
 * are re-raised when their sources change. Free-space queries run off the UI thread, and a timer
 * polls them only after SetDiskPolling(true). When a watched recent item stops saving, the
 * configured after-recording action opens Explorer on the file or plays it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Windows.Input;
using EasyScreenRecorder.Models;
using System.Drawing;
using System.Diagnostics;
using System.Windows.Forms;
using EasyScreenRecorder.Licensing;

namespace EasyScreenRecorder.ViewModels
{
    public class RecordOptionsViewModel: NotifyPropertyChanged
    {
        public RecordingScheduler Scheduler { get; }
        public Settings Settings => this._settings;

        private readonly Settings _settings;
        private readonly RegionSelectorViewModel _region;

        public RecordOptionsViewModel(Settings Settings, RegionSelectorViewModel Region, EasyScreenRecorder.RecordingScheduler Scheduler, IRecentList RecentList)
        {
            RegionPresets = new[]
            {
                new RegionPreset(1920, 1080, nameof(Tr.PresetHdp)),
                new RegionPreset(1280, 720,  nameof(Tr.PresetHd)),
                new RegionPreset(854,  480,  nameof(Tr.PresetSd)),
                new RegionPreset(1080, 1920, nameof(Tr.PresetVertical)),
                new RegionPreset(1080, 1080, nameof(Tr.PresetSquare)),
                new RegionPreset(1024, 768),
                new RegionPreset(800,  600),
            };

            this._settings = Settings;
            this._region = Region;
            this.Scheduler = Scheduler;
            // QualityPreset is computed from FrameRate and Quality, so a change to either
            // re-raises it and the bound control shows the matching preset name or "Custom".
            this._settings.Video.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Settings.Video.FrameRate) || e.PropertyName == nameof(Settings.Video.Quality))
                    this.RaisePropertyChanged(nameof(QualityPreset));
            };
            Region.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(RegionSelectorViewModel.Width)
                    || e.PropertyName == nameof(RegionSelectorViewModel.Height))
                    this.RaisePropertyChanged(nameof(RegionSizeText));
            };

            // A new save directory may sit on another drive, so free space is queried again.
            this._settings.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Settings.SaveDirectory))
                    this.RefreshDisk();
            };

            this.ApplyRegionPresetCommand = new DelegateCommand(o => this.ApplyRegionPreset(o as RegionPreset));
            this.OpenScheduleCommand      = new DelegateCommand(() => Views.ScheduleWindow.ShowDialogFor());
            this.CancelScheduleCommand    = new DelegateCommand(() => this.Scheduler.Cancel());
            // Choosing a file also turns the image watermark on; cancelling the dialog leaves both
            // settings untouched.
            this.BrowseWatermarkImageCommand = new DelegateCommand(() =>
            {
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = Tr.Get(nameof(Tr.ImageFiles)) + " (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp",
                    Title  = Tr.Get(nameof(Tr.SelectWatermarkImage)),
                };
                if (dlg.ShowDialog() == true)
                {
                    this._settings.Watermark.ImagePath = dlg.FileName;
                    this._settings.Watermark.ImageEnabled = true;
                }
            });
            this.ClearWatermarkImageCommand = new DelegateCommand(() => this._settings.Watermark.ImagePath = "");
            this.WatchRecentList(RecentList);

            // The timer is created stopped. The single RefreshDisk below gives an initial value,
            // and periodic polling only begins through SetDiskPolling.
            this._diskTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            this._diskTimer.Tick += (s, e) => this.RefreshDisk();
            this.RefreshDisk();
        }

        /// <summary>
        /// Each name maps to an exact frame rate and quality pair. QualityPreset requires both
        /// values to match, so 30 fps at quality 80 reads as "Custom".
        /// </summary>
        private static readonly Dictionary<string, (int FrameRate, int Quality)> Presets = new Dictionary<string, (int FrameRate, int Quality)>
        {
            ["High"]   = (30, 90),
            ["Medium"] = (20, 70),
            ["Low"]    = (15, 50),
        };

        private readonly DispatcherTimer _diskTimer;
        private string _diskFreeText = "";
        private long? _diskFreeBytes;
        private bool _isDiskLow;

        /// <summary>
        /// Turning polling on refreshes at once, because the first Tick would otherwise arrive only
        /// after the 30-second interval. A call that asks for the current state is ignored.
        /// </summary>
        public void SetDiskPolling(bool Enabled)
        {
            if (Enabled == this._diskTimer.IsEnabled) return;
            if (Enabled) { this.RefreshDisk(); this._diskTimer.Start(); }
            else this._diskTimer.Stop();
        }

        public string QualityPreset
        {
            get
            {
                // Returns the first preset whose pair equals both current settings.
                foreach (var kv in Presets)
                    if (this._settings.Video.FrameRate == kv.Value.FrameRate && this._settings.Video.Quality == kv.Value.Quality)
                        return kv.Key;
                return "Custom";
            }
            set
            {
                // A null or unknown name changes nothing but still raises the notification, so the
                // bound control is re-synced with the computed value.
                if (value != null && Presets.TryGetValue(value, out var v))
                {
                    this._settings.Video.FrameRate = v.FrameRate;
                    this._settings.Video.Quality   = v.Quality;
                    // The settings keep the preset values. If the licence caps would lower either
                    // value, the Pro prompt is queued with BeginInvoke so it appears after this
                    // setter returns rather than during the binding update. Answering yes opens
                    // the registration window.
                    if (v.Quality > LicenseService.CapQuality(v.Quality) || v.FrameRate > LicenseService.CapFrameRate(v.FrameRate))
                    {
                        System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            if (ServiceProvider.MessageProvider.ShowYesNo(Tr.Get(nameof(Tr.ProEditionRequired)), Tr.Get(nameof(Tr.HighQualityPresets))))
                                EasyScreenRecorder.Views.RegisterWindow.ShowDialogFor();
                        }));
                    }
                }
                this.RaisePropertyChanged(nameof(QualityPreset));
            }
        }

        public IReadOnlyList<RegionPreset> RegionPresets { get; }
        public string RegionSizeText => string.Format("{0} × {1}", _region.Width, _region.Height);
        public ICommand ApplyRegionPresetCommand { get; }

        /// <summary>
        /// Keeps the centre of the current region, clamps the size to the screen containing that
        /// centre, then shifts the rectangle so it stays inside that screen. Example: region
        /// (100,100,400,300) has centre (300,250). On a 1920×1080 screen at the origin, a 1280×720
        /// preset gives x = max(0, min(300−640, 640)) = 0 and y = max(0, min(250−360, 360)) = 0, so
        /// the result is (0,0,1280,720).
        /// </summary>
        private void ApplyRegionPreset(RegionPreset preset)
        {
            if (preset == null) return;
            var old = _region.SelectedRegion;
            var c = new Point(old.Left + old.Width / 2, old.Top + old.Height / 2);
            var screen = System.Windows.Forms.Screen.FromPoint(c).Bounds;
            int w = Math.Min(preset.Width, screen.Width), h = Math.Min(preset.Height, screen.Height);
            int x = Math.Max(screen.Left, Math.Min(c.X - w / 2, screen.Right - w));
            int y = Math.Max(screen.Top,  Math.Min(c.Y - h / 2, screen.Bottom - h));
            _region.SelectedRegion = new Rectangle(x, y, w, h);
            // Raised here directly as well as through the region's Width/Height notifications.
            this.RaisePropertyChanged(nameof(RegionSizeText));
        }

        public string DiskFreeText
        {
            get => this._diskFreeText;
            private set => this.Set(ref this._diskFreeText, value);
        }
        public long? DiskFreeBytes
        {
            get => this._diskFreeBytes;
            private set => this.Set(ref this._diskFreeBytes, value);
        }
        public bool IsDiskLow
        {
            get => this._isDiskLow;
            private set => this.Set(ref this._isDiskLow, value);
        }

        private bool _diskQueryRunning;

        /// <summary>
        /// Callers cannot await this async void method. A call made while a query is running
        /// returns at once and is not queued, so it does not pick up a path change made after that
        /// query read the path.
        /// </summary>
        public async void RefreshDisk()
        {
            if (this._diskQueryRunning) return;
            this._diskQueryRunning = true;
            try
            {
                // The drive lookup runs on a thread-pool thread. Any exception there yields null,
                // meaning free space is unknown.
                long? bytes = await System.Threading.Tasks.Task.Run(() =>
                {
                    try { return GetSaveDriveFree(this._settings.GetOutputPath()); }
                    catch { return null; }
                });
                // After the await, these setters run on the captured context, which is the UI
                // dispatcher when RefreshDisk is called from the UI thread.
                this.DiskFreeBytes = bytes;
                if (bytes is long free)
                {
                    this.DiskFreeText = Tr.Format(nameof(Tr.DiskFreeFormat), FileInfoConverter.FormatSize(free));
                    // 2L << 30 equals 2,147,483,648 bytes, so exactly that amount free is not
                    // flagged.
                    this.IsDiskLow = free < 2L << 30;   // <2GB
                }
                else
                {
                    // Unknown free space clears the text and never flags the drive as low.
                    this.DiskFreeText = "";
                    this.IsDiskLow = false;
                }
            }
            catch
            {
                this.DiskFreeText = "";
                this.DiskFreeBytes = null;
                this.IsDiskLow = false;
            }
            finally { this._diskQueryRunning = false; }
        }

        /// <summary>
        /// Only the root of the path matters. A path with no root gives null. A drive that is not
        /// ready, such as an empty removable drive, also gives null rather than zero.
        /// </summary>
        private static long? GetSaveDriveFree(string path)
        {
            try
            {
                string root = Path.GetPathRoot(path);
                if (string.IsNullOrEmpty(root)) return null;
                var di = new DriveInfo(root);
                return di.IsReady ? di.AvailableFreeSpace : (long?)null;
            }
            catch { return null; }
        }

        public ICommand OpenScheduleCommand { get; }
        public ICommand CancelScheduleCommand { get; }
        /// <summary>
        /// Reads and writes the AutoStart setting directly with no cached field, so the setter
        /// raises the change itself.
        /// </summary>
        public bool AutoStartEnabled
        {
            get => AutoStart.IsEnabled;
            set { AutoStart.IsEnabled = value; this.RaisePropertyChanged(); }
        }

        public ICommand BrowseWatermarkImageCommand { get; }
        public ICommand ClearWatermarkImageCommand { get; }

        /// <summary>
        /// Only additions to the recent list are watched. The cast requires the Items collection to
        /// raise collection-change events.
        /// </summary>
        private void WatchRecentList(IRecentList Items)
        {
            ((INotifyCollectionChanged)Items.Items).CollectionChanged += this.OnRecentItemsChanged;
        }

        private void OnRecentItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add) return;
            if (e.NewItems == null) return;
            foreach (var item in e.NewItems.OfType<FileRecentItem>())
            {
                // Only items still saving and with a known file type are tracked; an item added
                // after it has finished saving is never acted on.
                if (!item.IsSaving || item.FileType == RecentFileType.None) continue;
                item.PropertyChanged += this.OnRecentItemPropertyChanged;
            }
        }

        private void OnRecentItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(FileRecentItem.IsSaving)) return;
            var item = (FileRecentItem)sender;
            if (item.IsSaving) return;
            // Detaching here makes the action fire once per item, on the first change of IsSaving
            // to false.
            item.PropertyChanged -= this.OnRecentItemPropertyChanged;
            this.PlayAfterRecording(item.FileName);
        }

        /// <summary>
        /// Free space is refreshed first because the new file has used disk space, even when no
        /// action follows.
        /// </summary>
        private void PlayAfterRecording(string FileName)
        {
            this.RefreshDisk();
            if (!System.IO.File.Exists(FileName)) return;
            try
            {
                // Any value other than "Folder" or "Play" does nothing. Failures starting Explorer
                // or playback are swallowed, so this handler never throws.
                switch (this._settings.UI.AfterRecording)
                {
                    case "Folder":
                        // The /select switch opens the containing folder with the file
                        // highlighted; the path is quoted so spaces survive.
                        Process.Start("explorer.exe", "/select,\"" + FileName + "\"");
                        break;
                    case "Play":
                        ServiceProvider.Get<IMainWindow>().PlayMedia(FileName);
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// A fixed capture size offered in the preset list. LabelKey is a translation key, and
        /// presets without one show only their dimensions.
        /// </summary>
        public class RegionPreset
        {
            public RegionPreset(int Width, int Height, string LabelKey = null)
            {
                this.Width = Width;
                this.Height = Height;
                this.LabelKey = LabelKey;
            }

            public int Width { get; }
            public int Height { get; }
            public string LabelKey { get; }

            public string Display
            {
                get
                {
                    // For the 1280×720 preset this yields "1280 × 720" followed by the translated
                    // PresetHd text in parentheses.
                    if (LabelKey != null)
                        return string.Format("{0} × {1} ({2})", Width, Height, Tr.Get(LabelKey));
                    return string.Format("{0} × {1}", Width, Height);
                }
            }
        }
    }
}
