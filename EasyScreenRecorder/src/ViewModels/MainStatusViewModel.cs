/*
 * Builds the text the main control bar binds to: button tool-tips with their hotkeys, a warning
 * for hotkeys that failed to register, and a one-line summary of what will be recorded, with an
 * estimate of how long the free disk space lasts. The constructor subscribes to change events from
 * the sub-view-models, the settings, the licence service, the hotkey collection and the language
 * manager. Summary-related events go through RefreshSummary, which merges bursts of changes into
 * one queued Refresh on the UI dispatcher. Hotkey, shell and language events call RefreshHotkeys
 * directly, which rebuilds the tool-tips and the unregistered-hotkey list.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Licensing;
using EasyScreenRecorder.Loc;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;
using EasyScreenRecorder.Webcam;
using AudioSourceViewModel = EasyScreenRecorder.Models.AudioSourceViewModel;
using Size = System.Drawing.Size;

namespace EasyScreenRecorder.ViewModels
{
    /// <summary>
    /// State shown by the main control bar: tool‑tips for its buttons, and a one‑line summary
    /// of what the current source / framerate / audio selection will record (plus the free
    /// space on wherever you're recording to). It watches the individual sub‑view‑models.
    /// </summary>
    public class MainStatusViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Collaborators passed to the constructor. Each refresh reads their current state rather
        /// than caching values from the change events.
        /// </summary>
        private readonly Settings _settings;
        private readonly VideoSourcesViewModel _videoSources;
        private readonly VideoWritersViewModel _videoWriters;
        private readonly AudioSourceViewModel _audioSource;
        private readonly RegionSelectorViewModel _region;
        private readonly RecordOptionsViewModel _recordOptions;
        private readonly WebcamModel _webcam;
        private readonly ShellViewModel _shell;
        private readonly HotKeyManager _hotKeyManager;

        /// <summary>
        /// The summary strings start empty. The constructor's first Refresh fills them before
        /// anything can bind.
        /// </summary>
        private string _summaryVideo = string.Empty;
        private string _summaryAudio = string.Empty;
        private string _summaryDisk = string.Empty;
        private string _summaryToolTip = string.Empty;
        private bool _isMuted;
        private bool _isNothingToRecord;
        /// <summary>
        /// Stays null, not empty, when no microphone device is missing, as the property's contract
        /// states.
        /// </summary>
        private string _missingMicrophoneText;
        private string _missingSpeakerText;
        private string _startToolTip = string.Empty;
        private string _stopToolTip = string.Empty;
        private string _screenShotToolTip = string.Empty;
        private string _unregisteredHotkeys = string.Empty;
        /// <summary>
        /// True while a Refresh is already queued on the dispatcher. Further RefreshSummary calls
        /// return early until that queued Refresh starts running.
        /// </summary>
        private bool _summaryPending;
        private string _pauseToolTip = string.Empty;

        public MainStatusViewModel(Settings Settings,
                                   VideoSourcesViewModel VideoSources,
                                   VideoWritersViewModel VideoWriters,
                                   AudioSourceViewModel AudioSource,
                                   RegionSelectorViewModel Region,
                                   RecordOptionsViewModel RecordOptions,
                                   WebcamModel Webcam,
                                   ShellViewModel Shell,
                                   HotKeyManager HotKeyManager)
        {
            _settings = Settings;
            _videoSources = VideoSources;
            _videoWriters = VideoWriters;
            _audioSource = AudioSource;
            _region = Region;
            _recordOptions = RecordOptions;
            _webcam = Webcam;
            _shell = Shell;
            _hotKeyManager = HotKeyManager;

            // Any property change on these sources may alter the summary, so they all go to the
            // unfiltered handler. Region and record options are filtered to the few properties the
            // summary reads.
            VideoSources.PropertyChanged += OnSourceChanged;
            VideoWriters.PropertyChanged += OnSourceChanged;
            AudioSource.PropertyChanged += OnSourceChanged;
            Region.PropertyChanged += OnRegionChanged;
            RecordOptions.PropertyChanged += OnRecordOptionsChanged;
            Webcam.PropertyChanged += OnSourceChanged;
            Settings.Video.PropertyChanged += OnSourceChanged;
            Settings.Audio.PropertyChanged += OnSourceChanged;
            Settings.AroundMouse.PropertyChanged += OnSourceChanged;

            // Only providers that implement INotifyPropertyChanged can report changes to their
            // selected item, so the rest are skipped.
            foreach (var provider in VideoSources.VideoSources)
            {
                if (provider is INotifyPropertyChanged notifying)
                    notifying.PropertyChanged += OnSourceChanged;
            }

            Shell.PropertyChanged += OnShellChanged;
            HotKeyManager.Hotkeys.CollectionChanged += OnHotkeysChanged;
            LanguageManager.Instance.LanguageChanged += OnLanguageChanged;
            // The licence caps the frame rate and quality, so a licence change re-runs the
            // summary.
            LicenseService.Changed += RefreshSummary;

            // Calls Refresh directly rather than RefreshSummary, so every property already has a
            // value when the constructor returns, even with a dispatcher running.
            Refresh();
            RefreshHotkeys();
        }

        #region Public parameters

        /// <summary>
        /// All setters are private and go through Set, which returns whether the value changed.
        /// Only this class recomputes these values.
        /// </summary>
        public string SummaryVideo
        {
            get { return _summaryVideo; }
            private set { this.Set(ref _summaryVideo, value, nameof(SummaryVideo)); }
        }

        public string SummaryAudio
        {
            get { return _summaryAudio; }
            private set { this.Set(ref _summaryAudio, value, nameof(SummaryAudio)); }
        }

        public string SummaryDisk
        {
            get { return _summaryDisk; }
            private set { this.Set(ref _summaryDisk, value, nameof(SummaryDisk)); }
        }

        public string SummaryToolTip
        {
            get { return _summaryToolTip; }
            private set { this.Set(ref _summaryToolTip, value, nameof(SummaryToolTip)); }
        }

        public bool IsMuted
        {
            get { return _isMuted; }
            private set { this.Set(ref _isMuted, value, nameof(IsMuted)); }
        }

        /// <summary>
        /// True only when no audio is selected and the video source is the no-video kind. The disk
        /// line then shows free space without a duration estimate.
        /// </summary>
        public bool IsNothingToRecord
        {
            get { return _isNothingToRecord; }
            private set { this.Set(ref _isNothingToRecord, value, nameof(IsNothingToRecord)); }
        }

        /// <summary>
        /// Tooltip (already localized) naming the missing microphone device;
        /// <c>null</c> when no microphone is missing.
        /// </summary>
        public string MissingMicrophoneText
        {
            get { return _missingMicrophoneText; }
            private set { this.Set(ref _missingMicrophoneText, value, nameof(MissingMicrophoneText)); }
        }

        /// <summary>
        /// Tooltip (already localized) naming the missing speaker device;
        /// <c>null</c> when no speaker is missing.
        /// </summary>
        public string MissingSpeakerText
        {
            get { return _missingSpeakerText; }
            private set { this.Set(ref _missingSpeakerText, value, nameof(MissingSpeakerText)); }
        }

        #endregion

        #region Summary refresh

        /// <summary>Recompute the recording summary + estimated size on the UI thread, coalesced.</summary>
        public void RefreshSummary()
        {
            // Keep the Refresh and the property changed events on the UI thread.
            // If there's no Application, just do it synchronously.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF Application, for example in tests, there is no dispatcher to queue on,
            // so the refresh runs at once and no coalescing takes place.
            if (dispatcher == null)
            {
                Refresh();
                return;
            }
            // Coalescing: ten property changes in one burst queue a single Refresh, not ten.
            if (_summaryPending)
                return;
            _summaryPending = true;
            // DataBind priority runs the refresh after the current burst of changes has been
            // handled, but before rendering.
            dispatcher.BeginInvoke((Action)(() =>
            {
                // The flag is cleared before Refresh runs, so a change raised during this refresh
                // queues another pass instead of being lost.
                _summaryPending = false;
                Refresh();
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }

        private void Refresh()
        {
            // The missing-device texts are set outside the try block. They still update if the
            // summary computation below throws.
            var micName = _audioSource.MissingMicrophoneName;
            var speakerName = _audioSource.MissingSpeakerName;
            MissingMicrophoneText = string.IsNullOrEmpty(micName) ? null : Tr.Format(Strings.Status_NoDeviceWithName, micName);
            MissingSpeakerText = string.IsNullOrEmpty(speakerName) ? null : Tr.Format(Strings.Status_NoDeviceWithName, speakerName);

            // A failure while building the summary is only logged as a warning. The previous
            // summary values stay in place.
            try
            {
                RefreshCore();
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"Failed to refresh the recording summary: {ex}");
            }
        }

        private void RefreshCore()
        {
            var kind = _videoSources.SelectedVideoSourceKind;
            var isNothing = kind is NoVideoSourceProvider;

            // Capture target size (resolution).
            var size = GetTargetSize(kind, out var sizeIsExact);
            // Honour the FPS/quality cap the current licence allows.
            var esr = LicenseService.DisplayParams;
            // Clamped between 1 and the licence cap. For example, FrameRate 60 with FpsCap 30
            // gives 30, and FrameRate 0 gives 1, so the bitrate is never zero because of the frame
            // rate.
            var framerate = Math.Max(1, Math.Min(_settings.Video.FrameRate, esr.FpsCap));
            var quality = Math.Min(_settings.Video.Quality, esr.QualityCap);
            var recordMic = _settings.Audio.RecordMicrophone;
            var recordSpeaker = _settings.Audio.RecordSpeaker;

            // ---------- Video summary ----------
            var sourceName = SourceKindNameConverter.GetName(kind) ?? string.Empty;
            // Parts are joined with ", " below, so the source name always comes first.
            var parts = new System.Collections.Generic.List<string> { sourceName };
            if (isNothing)
            {
                // For the no-video kind, the selected item's name is appended instead of a size
                // and frame rate.
                var extra = (kind as NoVideoSourceProvider)?.SelectedSource?.Name;
                if (!string.IsNullOrWhiteSpace(extra))
                    parts.Add(extra);
            }
            else
            {
                if (kind is WebcamSourceProvider)
                {
                    var cam = _webcam.SelectedCam?.Name;
                    // A webcam shows the camera's name rather than a size, because its resolution
                    // is not known exactly. The NoWebcamItem placeholder is left out.
                    if (!string.IsNullOrWhiteSpace(cam) && !(_webcam.SelectedCam is NoWebcamItem))
                        parts.Add(cam);
                }
                else if (sizeIsExact)
                {
                    // A size is shown only when GetTargetSize reports it as exact, for example
                    // "1920×1080".
                    parts.Add($"{size.Width}×{size.Height}");
                }
                parts.Add(string.Format(Strings.Status_Framerate, framerate));
            }
            // The pointer source replaces everything built above with its localized name only.
            if (kind is PointerSourceProvider)
                parts = new System.Collections.Generic.List<string> { Tr.Get(Strings.SourceKind_Pointer) };
            SummaryVideo = string.Join(", ", parts);

            // ---------- Audio summary ----------
            var audioParts = new System.Collections.Generic.List<string>();
            if (recordMic)
                audioParts.Add(Tr.Get(Strings.AudioSource_Mic));
            if (recordSpeaker)
                audioParts.Add(Tr.Get(Strings.AudioSource_Speaker));
            // Muted means that neither the microphone nor the speaker is selected.
            IsMuted = audioParts.Count == 0;
            IsNothingToRecord = IsMuted && isNothing;
            SummaryAudio = IsMuted ? Tr.Get(Strings.Status_AudioNone) : string.Join(" + ", audioParts);

            // ---------- Estimated output size + space left ----------
            var free = _recordOptions.DiskFreeBytes;
            // Audio is counted only when at least one audio input is enabled.
            var bps = EstimateBitrateBitsPerSecond(kind, size, framerate, quality, !IsMuted);
            string estimate = null;
            if (free.HasValue)
            {
                var freeBytes = free.Value;
                var freeText = FormatFreeSpace(freeBytes);
                // A zero bitrate means no size could be estimated. The line then falls back to
                // showing only the available space.
                if (bps > 0 && !IsNothingToRecord)
                {
                    // Free bytes times 8 gives bits, divided by bits per second. For example, 100
                    // GiB is 858,993,459,200 bits. At 5,716,070 bit/s that is about 150,278 s,
                    // which FormatDuration shows as 42 hours.
                    var seconds = freeBytes * 8.0 / bps;
                    estimate = FormatDuration(seconds);
                    SummaryDisk = Tr.Format(Strings.Status_DiskUpTo, freeText, estimate);
                }
                else
                {
                    // Reached for a zero bitrate, or when there is nothing to record.
                    SummaryDisk = Tr.Format(Strings.Status_DiskAvailable, freeText);
                }
            }
            else
            {
                // An unknown free-space value hides the disk line entirely.
                SummaryDisk = string.Empty;
            }

            // ---------- Tooltip (with the detailed formula pieces) ----------
            var full = new System.Collections.Generic.List<string>();
            // The tool-tip adds the size under the same conditions as the summary line, so the two
            // never disagree.
            var videoLine = sizeIsExact && !isNothing && !(kind is WebcamSourceProvider)
                ? string.Format(Strings.Status_VideoSourceSize, sourceName, size.Width, size.Height)
                : sourceName;
            full.Add(Tr.Format(Strings.Status_TooltipSource, videoLine));
            if (!isNothing)
            {
                full.Add(Tr.Format(Strings.Status_TooltipFps, framerate, quality));
                var writerKind = _videoWriters.SelectedVideoWriterKind;
                // The converter is called directly to reuse the writer kind's display name outside
                // of a binding.
                var writerName = new WriterKindNameConverter().Convert(writerKind, typeof(string), null, null) as string;
                var codec = _videoWriters.SelectedVideoWriter?.ToString();
                // The codec text is appended after the writer name, or used alone when the writer
                // has no name.
                if (!string.IsNullOrWhiteSpace(codec))
                    writerName = string.IsNullOrWhiteSpace(writerName) ? codec : writerName + ", " + codec;
                if (!string.IsNullOrWhiteSpace(writerName))
                    full.Add(Tr.Format(Strings.Status_TooltipFormat, writerName));
            }
            var audioDetail = new System.Collections.Generic.List<string>();
            // "-" marks an audio input that is enabled but has no selected device.
            if (recordMic)
                audioDetail.Add(Tr.Get(Strings.AudioSource_Mic) + ": " + (_audioSource.SelectedMicrophone?.Name ?? "-"));
            if (recordSpeaker)
                audioDetail.Add(Tr.Get(Strings.AudioSource_Speaker) + ": " + (_audioSource.SelectedSpeaker?.Name ?? "-"));
            full.Add(Tr.Format(Strings.Status_TooltipAudio, audioDetail.Count == 0 ? Tr.Get(Strings.Status_AudioNone) : string.Join(" + ", audioDetail)));
            // The tool-tip also shows the estimated bitrate in Mbit/s with one decimal. For
            // example, 5,716,070 bit/s appears as "5.7".
            if (free.HasValue)
                full.Add(estimate != null
                    ? Tr.Format(Strings.Status_TooltipSpace, FileInfoConverter.FormatSize(free.Value), estimate, (bps / 1_000_000.0).ToString("0.0"))
                    : Tr.Format(Strings.Status_TooltipSpaceAvailable, FileInfoConverter.FormatSize(free.Value)));
            SummaryToolTip = string.Join(Environment.NewLine, full);
        }

        /// <summary>The capture target size, plus whether that size is known exactly.</summary>
        private Size GetTargetSize(IVideoSourceProvider kind, out bool isExact)
        {
            // The default is exact. Only the webcam and unknown branches below clear the flag.
            isExact = true;
            switch (kind)
            {
                case RegionSourceProvider _:
                    return new Size(_region.Width, _region.Height);
                case FullScreenSourceProvider _:
                    return SystemInformation.VirtualScreen.Size;
                // A screen or window source with no usable selected item falls through to the
                // default, which is Size.Empty and not exact.
                case ScreenSourceProvider _ when kind.Source is ScreenItem screenItem:
                    return screenItem.Screen.Rectangle.Size;
                // A window that is no longer alive is treated as having an unknown size.
                case WindowSourceProvider _ when kind.Source is WindowItem windowItem && windowItem.Window.IsAlive:
                    return windowItem.Window.Rectangle.Size;
                case AroundMouseSourceProvider _:
                    return new Size(_settings.AroundMouse.Width, _settings.AroundMouse.Height);
                // This fixed size only feeds the bitrate estimate. With isExact false it never
                // appears in the summary text.
                case WebcamSourceProvider _:
                    isExact = false;
                    return new Size(1280, 720); // resolution depends on the camera; placeholder for the bitrate estimate only
                // Size.Empty makes EstimateBitrateBitsPerSecond return 0, which suppresses the
                // duration estimate.
                default:
                    isExact = false;
                    return Size.Empty;
            }
        }

        /// <summary>Rough output bitrate (bit/s). Only used to turn free space into a duration.</summary>
        private double EstimateBitrateBitsPerSecond(IVideoSourceProvider kind, Size size, int framerate, int quality, bool withAudio)
        {
            // Audio-only output: a zero bitrate without audio, otherwise a fixed rate chosen by
            // whether the selected item's extension contains "wav".
            if (kind is NoVideoSourceProvider)
            {
                if (!withAudio)
                    return 0;
                var ext = ((kind as NoVideoSourceProvider)?.SelectedSource as NoVideoItem)?.Extension ?? string.Empty;
                return ext.IndexOf("wav", StringComparison.OrdinalIgnoreCase) >= 0 ? 1_411_200 /* 16-bit stereo */ : 192_000 /* ~= mp3/aac */;
            }
            // An empty or degenerate size returns zero, the signal for "no estimate".
            if (size.Width <= 0 || size.Height <= 0)
                return 0;
            // Quality is clamped to 1–100 and scaled to 0.01–1.0. For example, 70 becomes 0.7.
            var q = Math.Max(1, Math.Min(100, quality)) / 100.0;
            // The writer kind is matched by its runtime type name, and the codec by substrings of
            // its ToString text.
            var writerKind = _videoWriters.SelectedVideoWriterKind?.GetType().Name ?? string.Empty;
            var codec = _videoWriters.SelectedVideoWriter?.ToString() ?? string.Empty;
            double bitsPerWholePixelPerFrame;
            // A codec text containing "lossless" takes precedence over the writer-specific
            // branches.
            if (codec.IndexOf("lossless", StringComparison.OrdinalIgnoreCase) >= 0)
                bitsPerWholePixelPerFrame = 0.5; // ffv1-ish
            else if (writerKind == "BmpDotNetVideoWriterProvider")
            {
                if (codec.IndexOf("raw", StringComparison.OrdinalIgnoreCase) >= 0)
                    bitsPerWholePixelPerFrame = 24.0; // raw frames
                else if (codec.IndexOf("png", StringComparison.OrdinalIgnoreCase) >= 0)
                    bitsPerWholePixelPerFrame = 8.0; // intra-frame PNG
                else
                    bitsPerWholePixelPerFrame = 0.4 + 1.6 * q;
            }
            else
            {
                // H.264 / H.265 / VP9 / MPEG-4 / ...: decent for typical desktop content; "Quality" nudges it within an order of magnitude.
                bitsPerWholePixelPerFrame = 0.03 + 0.12 * q * q;
            }
            // Width × height × fps × bits per pixel. For 1920×1080 at 30 fps and quality 70 on the
            // generic branch: 0.03 + 0.12 × 0.49 = 0.0888, giving 2,073,600 × 30 × 0.0888 ≈
            // 5,524,070 bit/s.
            var bps = (double)size.Width * size.Height * Math.Max(1, framerate) * bitsPerWholePixelPerFrame;
            // A flat 192,000 bit/s is added for audio, so the example becomes about 5,716,070
            // bit/s.
            return bps + (withAudio ? 192_000 : 0);
        }

        private static string FormatFreeSpace(long freeBytes)
        {
            // Thresholds are in binary units. Below 1 GiB the value is shown in MiB, for example
            // 536,870,912 bytes gives 512.
            if (freeBytes >= 100.0 * 1024 * 1024 * 1024)
                return string.Format(Strings.Status_DiskSpaceTB, freeBytes / (1024.0 * 1024 * 1024));
            if (freeBytes >= 1024.0 * 1024 * 1024)
                return string.Format(Strings.Status_DiskSpaceGB, freeBytes / (1024.0 * 1024 * 1024));
            return string.Format(Strings.Status_DiskSpaceMB, freeBytes / (1024.0 * 1024));
        }

        private static string FormatDuration(double seconds)
        {
            // NaN, infinity and 1000 hours or more all show the localized "long" text instead of a
            // number.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds >= 1000 * 3600)
                return Tr.Format(Strings.Status_Duration_Hours, Strings.Status_Duration_Long);
            // From 10 hours up, whole hours are shown. For example, 150,278 s is 41.74 h, shown as
            // 42.
            if (seconds >= 10 * 3600)
                return Tr.Format(Strings.Status_Duration_Hours, Math.Round(seconds / 3600.0).ToString("0"));
            // Between 1 and 10 hours, one decimal is shown. For example, 5,400 s gives 1.5.
            if (seconds >= 3600)
                return Tr.Format(Strings.Status_Duration_Hours, (seconds / 3600.0).ToString("0.0"));
            // Under an hour, minutes are rounded and never shown below 1. For example, 30 s rounds
            // to 0 and is shown as 1.
            return Tr.Format(Strings.Status_Duration_Minutes, Math.Max(1, (int)Math.Round(seconds / 60.0)));
        }

        #endregion

        #region Tooltips

        public string StartToolTip
        {
            get { return _startToolTip; }
            private set { this.Set(ref _startToolTip, value, nameof(StartToolTip)); }
        }

        public string StopToolTip
        {
            get { return _stopToolTip; }
            private set { this.Set(ref _stopToolTip, value, nameof(StopToolTip)); }
        }

        public string PauseToolTip
        {
            get { return _pauseToolTip; }
            private set { this.Set(ref _pauseToolTip, value, nameof(PauseToolTip)); }
        }

        public string ScreenShotToolTip
        {
            get { return _screenShotToolTip; }
            private set { this.Set(ref _screenShotToolTip, value, nameof(ScreenShotToolTip)); }
        }

        /// <summary>Display strings of the active hotkeys that didn't register, joined by the localized separator.</summary>
        public string UnregisteredHotkeys
        {
            get { return _unregisteredHotkeys; }
            private set
            {
                // The dependent properties are announced only when the joined list actually
                // changed.
                if (this.Set(ref _unregisteredHotkeys, value, nameof(UnregisteredHotkeys)))
                {
                    this.RaisePropertyChanged(nameof(HasUnregisteredHotkeys));
                    this.RaisePropertyChanged(nameof(HotkeyConflictText));
                }
            }
        }

        public bool HasUnregisteredHotkeys => !string.IsNullOrEmpty(UnregisteredHotkeys);

        /// <summary>The localized warning line; empty unless <see cref="HasUnregisteredHotkeys"/>.</summary>
        public string HotkeyConflictText => HasUnregisteredHotkeys ? Tr.Format(Strings.MainStatus_HotkeyUnavailable, UnregisteredHotkeys) : string.Empty;

        /// <summary>
        /// A blank hotkey leaves the label alone. Otherwise the label and hotkey are combined
        /// through the localized format.
        /// </summary>
        private static string AppendHotkey(string label, string hotkey)
        {
            return string.IsNullOrWhiteSpace(hotkey) ? label : Tr.Format(Strings.Status_ToolTipWithHotkey, label, hotkey);
        }

        /// <summary>Re-read the localized tooltip labels and current hotkeys.</summary>
        public void RefreshHotkeys()
        {
            // These four tool-tips are rebuilt on every call, so a language change picks up new
            // labels even when the hotkeys stay the same.
            StartToolTip = AppendHotkey(Tr.Get(Strings.Status_StartRecording), _shell.RecordHotkey);
            StopToolTip = AppendHotkey(Tr.Get(Strings.Status_StopRecording), _shell.RecordHotkey);
            PauseToolTip = AppendHotkey(Tr.Get(Strings.Status_PauseRecording), _shell.PauseHotkey);
            ScreenShotToolTip = AppendHotkey(Tr.Get(Strings.Status_TakeScreenShot), _shell.ScreenShotHotkey);
            // If enumerating the hotkeys throws InvalidOperationException, the previous
            // UnregisteredHotkeys value is kept.
            try
            {
                // Only list hotkeys that are turned on but not registered, except those the
                // Print Screen hook covers.
                var list = _hotKeyManager.Hotkeys
                    .Where(h => h.IsActive && !h.IsRegistered
                        && h.Key != Keys.None && h.Service != null && h.Service.ServiceName != ServiceName.None
                        && !PrintScreenHook.Covers(h.Key, h.Modifiers))
                    .Select(h => h.ToString())
                    .Distinct()
                    .ToArray();
                // Distinct above removes duplicate display strings, so a key combination bound
                // twice is listed only once.
                UnregisteredHotkeys = string.Join(Tr.Get(Strings.Status_HotkeyListSeparator), list);
                // Raised again even when the list is unchanged, because the warning's format is
                // localized. After a language change with the same single hotkey, the setter sees
                // no change, but the text still has to update.
                this.RaisePropertyChanged(nameof(HotkeyConflictText));
            }
            catch (InvalidOperationException)
            {
            }
        }

        #endregion

        #region Watching sub‑view‑models

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            RefreshSummary();
        }

        private void OnRegionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the region's width and height feed the summary, through GetTargetSize.
            if (e.PropertyName == nameof(RegionSelectorViewModel.Width) || e.PropertyName == nameof(RegionSelectorViewModel.Height))
                RefreshSummary();
        }

        private void OnRecordOptionsChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other record options do not affect the summary. Only the free-space value does.
            if (e.PropertyName == nameof(RecordOptionsViewModel.DiskFreeBytes))
                RefreshSummary();
        }

        /// <summary>
        /// Only the record, pause and screenshot hotkeys are watched here, the ones the tooltips show.
        /// </summary>
        private void OnShellChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ShellViewModel.RecordHotkey) || e.PropertyName == nameof(ShellViewModel.PauseHotkey)
                || e.PropertyName == nameof(ShellViewModel.ScreenShotHotkey))
                RefreshHotkeys();
        }

        private void OnHotkeysChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            RefreshHotkeys();
        }

        /// <summary>
        /// A language switch changes every localized string, so both the summary and the hotkey
        /// texts are rebuilt. The summary is queued, while the hotkeys are rebuilt at once.
        /// </summary>
        private void OnLanguageChanged(System.Globalization.CultureInfo culture)
        {
            RefreshSummary();
            RefreshHotkeys();
        }

        #endregion
    }
}
