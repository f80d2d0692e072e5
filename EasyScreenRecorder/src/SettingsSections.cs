using System;
using System.Drawing;
using EasyScreenRecorder.Models;

namespace EasyScreenRecorder
{
    /// <summary>The main window, capture toolbar and general behaviour.</summary>
    public class UISettings : SettingsSection
    {
        private string _afterRecording = "None";
        /// <summary>What happens after a recording is saved: "Folder", "Play" or anything else for nothing.</summary>
        public string AfterRecording { get => _afterRecording; set => Set(ref _afterRecording, value); }

        private string _captureToolbarArea = "Region";
        /// <summary>A CaptureArea name.</summary>
        public string CaptureToolbarArea { get => _captureToolbarArea; set => Set(ref _captureToolbarArea, value); }

        private string _captureToolbarMode = "ScreenShot";
        /// <summary>A CaptureMode name.</summary>
        public string CaptureToolbarMode { get => _captureToolbarMode; set => Set(ref _captureToolbarMode, value); }

        private int _captureToolbarDelay;
        /// <summary>Seconds: 0, 3, 5 or 10.</summary>
        public int CaptureToolbarDelay { get => _captureToolbarDelay; set => Set(ref _captureToolbarDelay, value); }

        private bool _firstRunGuideShown;
        public bool FirstRunGuideShown { get => _firstRunGuideShown; set => Set(ref _firstRunGuideShown, value); }

        private bool _hideOnFullScreenShot = true;
        public bool HideOnFullScreenShot { get => _hideOnFullScreenShot; set => Set(ref _hideOnFullScreenShot, value); }

        private int _mainWindowLeft = 50;
        /// <summary>50,50 means no saved position.</summary>
        public int MainWindowLeft { get => _mainWindowLeft; set => Set(ref _mainWindowLeft, value); }

        private int _mainWindowTop = 50;
        public int MainWindowTop { get => _mainWindowTop; set => Set(ref _mainWindowTop, value); }

        private bool _minimizeOnRecord;
        public bool MinimizeOnRecord { get => _minimizeOnRecord; set => Set(ref _minimizeOnRecord, value); }

        private bool _printScreenOpensCaptureToolbar = true;
        public bool PrintScreenOpensCaptureToolbar { get => _printScreenOpensCaptureToolbar; set => Set(ref _printScreenOpensCaptureToolbar, value); }

        private bool _showRecordingBar = true;
        public bool ShowRecordingBar { get => _showRecordingBar; set => Set(ref _showRecordingBar, value); }

        private string _theme = "Default";
        /// <summary>A ThemeManager theme name.</summary>
        public string Theme { get => _theme; set => Set(ref _theme, value); }
    }

    public class VideoSettings : SettingsSection
    {
        private int _frameRate = 20;
        public int FrameRate { get => _frameRate; set => Set(ref _frameRate, value); }

        private int _quality = 70;
        /// <summary>1 to 100.</summary>
        public int Quality { get => _quality; set => Set(ref _quality, value); }

        private bool _fpsLimit = true;
        /// <summary>Frames are taken at the frame rate only; else without pause, the newest written at each frame time.</summary>
        public bool FpsLimit { get => _fpsLimit; set => Set(ref _fpsLimit, value); }

        private bool _segmentEnabled;
        /// <summary>Starts a new file every SegmentMinutes.</summary>
        public bool SegmentEnabled { get => _segmentEnabled; set => Set(ref _segmentEnabled, value); }

        private int _segmentMinutes = 30;
        public int SegmentMinutes { get => _segmentMinutes; set => Set(ref _segmentMinutes, value); }

        private TimeSpan? _segmentLength;
        /// <summary>SegmentMinutes as a time; tests set a shorter one (not stored).</summary>
        internal TimeSpan SegmentLength { get => _segmentLength ?? TimeSpan.FromMinutes(SegmentMinutes); set => _segmentLength = value; }

        private bool _segmentMerge;
        /// <summary>Joins the segments into one file at the end.</summary>
        public bool SegmentMerge { get => _segmentMerge; set => Set(ref _segmentMerge, value); }

        private bool _remuxToStandardMp4 = true;
        public bool RemuxToStandardMp4 { get => _remuxToStandardMp4; set => Set(ref _remuxToStandardMp4, value); }
    }

    public class AudioSettings : SettingsSection
    {
        private bool _recordMicrophone;
        public bool RecordMicrophone { get => _recordMicrophone; set => Set(ref _recordMicrophone, value); }

        private bool _recordSpeaker = true;
        public bool RecordSpeaker { get => _recordSpeaker; set => Set(ref _recordSpeaker, value); }

        private string _microphone = "";
        /// <summary>The name of the chosen microphone; blank for the system's default. Speaker likewise.</summary>
        public string Microphone { get => _microphone; set => Set(ref _microphone, value); }

        private string _speaker = "";
        public string Speaker { get => _speaker; set => Set(ref _speaker, value); }

        private int _quality = 128;
        /// <summary>The audio bitrate in kbit/s.</summary>
        public int Quality { get => _quality; set => Set(ref _quality, value); }

        private bool _separateFilePerSource;
        /// <summary>Microphone and speaker each also go to their own file.</summary>
        public bool SeparateFilePerSource { get => _separateFilePerSource; set => Set(ref _separateFilePerSource, value); }
    }

    /// <summary>The size of the area recorded around the mouse.</summary>
    public class AroundMouseSettings : SettingsSection
    {
        private int _width = 640;
        public int Width { get => _width; set => Set(ref _width, value); }

        private int _height = 480;
        public int Height { get => _height; set => Set(ref _height, value); }
    }

    /// <summary>Mouse clicks drawn into the video (Display) and shown on screen while recording (LiveFeedback).</summary>
    public class ClicksSettings : SettingsSection
    {
        private bool _display;
        public bool Display { get => _display; set => Set(ref _display, value); }

        private bool _liveFeedback;
        public bool LiveFeedback { get => _liveFeedback; set => Set(ref _liveFeedback, value); }

        private int _radius = 25;
        public int Radius { get => _radius; set => Set(ref _radius, value); }

        private Color _color = Color.FromArgb(200, 30, 136, 229);
        public Color Color { get => _color; set => Set(ref _color, value); }

        private Color _rightClickColor = Color.FromArgb(200, 229, 57, 53);
        public Color RightClickColor { get => _rightClickColor; set => Set(ref _rightClickColor, value); }

        private Color _middleClickColor = Color.FromArgb(200, 67, 160, 71);
        public Color MiddleClickColor { get => _middleClickColor; set => Set(ref _middleClickColor, value); }
    }

    /// <summary>The elapsed time drawn into the video.</summary>
    public class ElapsedSettings : SettingsSection
    {
        private bool _display;
        public bool Display { get => _display; set => Set(ref _display, value); }
    }

    /// <summary>Keystrokes drawn into the video.</summary>
    public class KeystrokesSettings : SettingsSection
    {
        private bool _display;
        public bool Display { get => _display; set => Set(ref _display, value); }

        private int _fontSize = 24;
        public int FontSize { get => _fontSize; set => Set(ref _fontSize, value); }

        private Color _fontColor = Color.FromArgb(255, 255, 255, 255);
        public Color FontColor { get => _fontColor; set => Set(ref _fontColor, value); }

        private Color _backgroundColor = Color.FromArgb(160, 0, 0, 0);
        public Color BackgroundColor { get => _backgroundColor; set => Set(ref _backgroundColor, value); }

        private int _timeout = 2;
        /// <summary>Seconds a keystroke stays shown.</summary>
        public int Timeout { get => _timeout; set => Set(ref _timeout, value); }

        private bool _separateTextFile;
        /// <summary>Writes the keys with their times to a text file beside the video.</summary>
        public bool SeparateTextFile { get => _separateTextFile; set => Set(ref _separateTextFile, value); }
    }

    /// <summary>The highlight around the mouse pointer drawn into the video.</summary>
    public class MousePointerOverlaySettings : SettingsSection
    {
        private bool _display;
        public bool Display { get => _display; set => Set(ref _display, value); }

        private int _radius = 30;
        public int Radius { get => _radius; set => Set(ref _radius, value); }

        private Color _color = Color.FromArgb(200, 239, 108, 0);
        public Color Color { get => _color; set => Set(ref _color, value); }
    }

    /// <summary>The screen pen's last tool, colour and size.</summary>
    public class ScreenPenSettings : SettingsSection
    {
        private string _tool = "Pen";
        /// <summary>An AnnotationTool name.</summary>
        public string Tool { get => _tool; set => Set(ref _tool, value); }

        private string _color = "#FA5151";
        /// <summary>"#RRGGBB".</summary>
        public string Color { get => _color; set => Set(ref _color, value); }

        private int _sizeLevel = 1;
        /// <summary>0 small, 1 medium, 2 large.</summary>
        public int SizeLevel { get => _sizeLevel; set => Set(ref _sizeLevel, value); }
    }

    public class ScreenShotsSettings : SettingsSection
    {
        private ImageFormats _imageFormat = ImageFormats.PNG;
        public ImageFormats ImageFormat { get => _imageFormat; set => Set(ref _imageFormat, value); }
    }

    public class TraySettings : SettingsSection
    {
        private bool _minToTrayOnCaptureStart;
        public bool MinToTrayOnCaptureStart { get => _minToTrayOnCaptureStart; set => Set(ref _minToTrayOnCaptureStart, value); }

        private bool _minToTrayOnClose = true;
        public bool MinToTrayOnClose { get => _minToTrayOnClose; set => Set(ref _minToTrayOnClose, value); }

        private bool _minToTrayOnStartup;
        public bool MinToTrayOnStartup { get => _minToTrayOnStartup; set => Set(ref _minToTrayOnStartup, value); }

        private bool _showNotifications = true;
        public bool ShowNotifications { get => _showNotifications; set => Set(ref _showNotifications, value); }
    }

    /// <summary>The text and image watermark drawn into the video.</summary>
    public class WatermarkSettings : SettingsSection
    {
        private bool _textEnabled;
        public bool TextEnabled { get => _textEnabled; set => Set(ref _textEnabled, value); }

        private string _text = "{datetime}";
        /// <summary>May hold the tokens {date}, {time} and {datetime}.</summary>
        public string Text { get => _text; set => Set(ref _text, value); }

        private int _fontSize = 24;
        public int FontSize { get => _fontSize; set => Set(ref _fontSize, value); }

        private Color _textColor = Color.FromArgb(255, 255, 255, 255);
        public Color TextColor { get => _textColor; set => Set(ref _textColor, value); }

        private Color _textBackground = Color.FromArgb(128, 0, 0, 0);
        public Color TextBackground { get => _textBackground; set => Set(ref _textBackground, value); }

        private bool _imageEnabled;
        public bool ImageEnabled { get => _imageEnabled; set => Set(ref _imageEnabled, value); }

        private string _imagePath = "";
        public string ImagePath { get => _imagePath; set => Set(ref _imagePath, value); }

        private int _imageWidth = 160;
        public int ImageWidth { get => _imageWidth; set => Set(ref _imageWidth, value); }

        private WatermarkPosition _position = WatermarkPosition.BottomRight;
        public WatermarkPosition Position { get => _position; set => Set(ref _position, value); }

        private int _margin = 10;
        public int Margin { get => _margin; set => Set(ref _margin, value); }

        private int _opacity = 100;
        /// <summary>Percent.</summary>
        public int Opacity { get => _opacity; set => Set(ref _opacity, value); }
    }

    /// <summary>The webcam picture drawn into the video.</summary>
    public class WebcamOverlaySettings : SettingsSection
    {
        private double _xLoc = 1;
        /// <summary>0 left to 1 right.</summary>
        public double XLoc { get => _xLoc; set => Set(ref _xLoc, value); }

        private double _yLoc = 1;
        /// <summary>0 top to 1 bottom.</summary>
        public double YLoc { get => _yLoc; set => Set(ref _yLoc, value); }

        private double _scale = 0.2;
        /// <summary>Fraction of the video's width.</summary>
        public double Scale { get => _scale; set => Set(ref _scale, value); }

        private int _opacity = 100;
        /// <summary>Percent.</summary>
        public int Opacity { get => _opacity; set => Set(ref _opacity, value); }

        private bool _separateFile;
        /// <summary>Also records the camera to its own file.</summary>
        public bool SeparateFile { get => _separateFile; set => Set(ref _separateFile, value); }
    }

    public class WindowsSettings : SettingsSection
    {
        private bool _useGdi;
        /// <summary>GDI capture instead of the desktop duplication API.</summary>
        public bool UseGdi { get => _useGdi; set => Set(ref _useGdi, value); }
    }

    /// <summary>A scheduled recording (ScheduleWindow).</summary>
    public class ScheduleSettings : SettingsSection
    {
        private bool _enabled;
        public bool Enabled { get => _enabled; set => Set(ref _enabled, value); }

        private DateTime _startAt;
        public DateTime StartAt { get => _startAt; set => Set(ref _startAt, value); }

        private bool _repeatDaily;
        public bool RepeatDaily { get => _repeatDaily; set => Set(ref _repeatDaily, value); }

        private int _stopAfterMinutes;
        /// <summary>0 records until stopped.</summary>
        public int StopAfterMinutes { get => _stopAfterMinutes; set => Set(ref _stopAfterMinutes, value); }
    }

    public enum WatermarkPosition
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Center
    }
}
