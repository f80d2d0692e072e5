/*
 * Runs a single full-screen drawing overlay that can be toggled from any thread and lets the user
 * draw on top of the screen. The static members keep at most one window through Show and marshal
 * every open or close onto the UI thread. The instance uses the InkCanvas's own ink for the pen,
 * highlighter and eraser, and its own mouse handlers for the chalk, marker and brush styles and
 * for rectangle and arrow shapes. A pen sound follows the mouse speed. Stroke changes collected
 * between a left-button press and the deferred EndChange after release form one undo step. Tool,
 * colour and size are read from and written back to settings when a Settings service is available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using EasyScreenRecorder.Models;
using Application = System.Windows.Application;

namespace EasyScreenRecorder.Views.Overlays
{
    public partial class AnnotationOverlay
    {
        /// <summary>
        /// The open overlay, or null. Show sets it before showing the window, and OnClosed clears
        /// it only when it still points at the window that is closing.
        /// </summary>
        private static AnnotationOverlay _instance;

        public static bool IsOpen => _instance != null;

        /// <summary>
        /// Raised after Show opens a new window and after any overlay closes. Both of these happen
        /// on the UI thread whenever a dispatcher exists.
        /// </summary>
        public static event Action IsOpenChanged;

        public static void Toggle()
        {
            // The IsOpen check and the resulting call run in the same UI pass. On that thread
            // Close and Show then run inline through RunOnUi rather than being queued a second
            // time.
            RunOnUi(() =>
            {
                if (IsOpen)
                {
                    Close();
                }
                else
                {
                    Show();
                }
            });
        }

        public static void Show()
        {
            RunOnUi(() =>
            {
                // A repeated Show only brings the existing window forward, so this path never
                // creates a second overlay.
                if (_instance != null)
                {
                    _instance.Activate();
                    return;
                }

                // _instance is set before ShowCore, so IsOpen is already true when the window's
                // Activated handlers run.
                _instance = new AnnotationOverlay();
                _instance.ShowCore();
                IsOpenChanged?.Invoke();
            });
        }

        public static void Close()
        {
            // Closing through CloseCore raises Closed, and OnClosed then clears _instance and
            // raises IsOpenChanged. Nothing happens when no overlay is open.
            RunOnUi(() => _instance?.CloseCore());
        }

        /// <summary>
        /// Runs the action inline on the dispatcher thread, or when no Application exists. From any
        /// other thread it queues the action and returns before it has run.
        /// </summary>
        private static void RunOnUi(Action Action)
        {
            var Dispatcher = Application.Current?.Dispatcher;
            if (Dispatcher == null || Dispatcher.CheckAccess())
            {
                Action();
            }
            else
            {
                Dispatcher.BeginInvoke(Action);
            }
        }

        /// <summary>
        /// Every size table is indexed by _sizeLevel, but SizeLevel and LoadToolSettings clamp only
        /// against PenSizes.Length, so all tables need the same three entries. For example, level 2
        /// gives pen 10, highlighter 36 and eraser 48.
        /// </summary>
        private static readonly double[] PenSizes = { 3, 6, 10 };
        private static readonly double[] HighlighterSizes = { 14, 24, 36 };
        private static readonly double[] EraserSizes = { 14, 28, 48 };
        private static readonly double[] ChalkSizes = { 5, 9, 15 };
        private static readonly double[] MarkerSizes = { 6, 11, 18 };
        private static readonly double[] BrushSizes = { 7, 13, 22 };

        private AnnotationToolbar _toolbar;
        /// <summary>
        /// Null when the service lookup throws. Every read and write checks for this, so without
        /// settings the overlay starts with the field defaults and saves nothing.
        /// </summary>
        private readonly Settings _settings;
        private Color _color = Color.FromRgb(0xFA, 0x51, 0x51);
        // 0 small, 1 medium, 2 large.
        private int _sizeLevel = 1;
        /// <summary>
        /// LoadToolSettings never restores Eraser into this field.
        /// </summary>
        private AnnotationTool _tool;

        private AnnotationOverlay()
        {
            InitializeComponent();
            // Settings are loaded before the handlers are wired and before the final ApplyTool, so
            // the canvas starts with the saved tool, colour and size.
            _settings = TryGetSettings();
            LoadToolSettings();
            // Listen to handled moves too, so the pen sound follows every stroke.
            Ink.AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(Ink_OnPreviewMouseMove), true);
            this.CoverVirtualScreen();

            Ink.Strokes.StrokesChanged += OnStrokesChanged;
            // Publishes the current stroke count as the canvas's automation item status after
            // every stroke change.
            Ink.Strokes.StrokesChanged += (S, E) =>
                System.Windows.Automation.AutomationProperties.SetItemStatus(Ink, Ink.Strokes.Count.ToString());
            PreviewKeyDown += (S, E) => HandleKey(E);
            // Background priority lets the activation, and the Z-order change it causes, finish
            // before the bars are raised again.
            Activated += (S, E) =>
                Dispatcher.BeginInvoke(new Action(RaiseFloatingBars), System.Windows.Threading.DispatcherPriority.Background);
            // Deactivation can come while a change is still open, for example when the button is
            // released over another window, so the change is closed once the button is seen to be
            // up.
            Deactivated += (S, E) =>
                Dispatcher.BeginInvoke(new Action(EndPendingIfMouseUp), System.Windows.Threading.DispatcherPriority.Background);
            Closed += OnClosed;

            ApplyTool();
        }

        /// <summary>
        /// Shows the overlay, sizes the pen textures for this window's own
        /// DPI and opens the floating toolbar.
        /// </summary>
        private void ShowCore()
        {
            base.Show();
            // The texel size is read from the canvas's DPI after base.Show and stored in a static
            // property of PenStyleRenderer.
            PenStyleRenderer.TexelSize = PenStyleRenderer.TexelSizeForDpi(
                VisualTreeHelper.GetDpi(Ink).DpiScaleX);
            UpdatePenSoundDevice();
            // As an owned window, the toolbar stays in front of the overlay and closes together
            // with it.
            _toolbar = new AnnotationToolbar(this) { Owner = this };
            _toolbar.Show();
            // Activating after the toolbar is shown gives the overlay focus, so PreviewKeyDown
            // receives Escape and Ctrl+Z.
            Activate();
            Dispatcher.BeginInvoke(new Action(RaiseFloatingBars),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void CloseCore()
        {
            base.Close();
        }

        private void OnClosed(object Sender, EventArgs E)
        {
            _toolbar = null;
            // The sound player is disposed here because OnClosed is where the window releases its
            // per-instance resources.
            _sound?.Dispose();
            _sound = null;
            // The identity check keeps an older closing window from clearing a newer instance.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }

            IsOpenChanged?.Invoke();
        }

        /// <summary>
        /// The pen overlay covers the whole virtual screen and reclaims the
        /// Z-order whenever it is activated. Re-raise the floating bars
        /// after activation settles, otherwise they stay buried under it.
        /// </summary>
        private void RaiseFloatingBars()
        {
            // Scans every window of the application and re-raises only the visible recording bar
            // and countdown overlays.
            foreach (Window WindowItem in Application.Current.Windows)
            {
                if (!WindowItem.IsVisible)
                {
                    continue;
                }

                if (WindowItem is RecordingBar || WindowItem is CountdownOverlay)
                {
                    OverlayNative.BringToTop(WindowItem);
                }
            }
        }

        public AnnotationTool Tool
        {
            get => _tool;
            set
            {
                // Eraser is applied but never saved, so a reopened overlay comes back with the
                // last drawing tool.
                _tool = value;
                ApplyTool();
                if (_settings != null && value != AnnotationTool.Eraser)
                    _settings.ScreenPen.Tool = value.ToString();
            }
        }

        public Color Color
        {
            get => _color;
            set
            {
                _color = value;
                ApplyTool();
                if (_settings != null)
                    _settings.ScreenPen.Color = $"#{value.R:X2}{value.G:X2}{value.B:X2}";
            }
        }

        public int SizeLevel
        {
            get => _sizeLevel;
            set
            {
                // Clamped to the three levels, so -1 becomes 0 and 5 becomes 2.
                _sizeLevel = Math.Max(0, Math.Min(PenSizes.Length - 1, value));
                ApplyTool();
                if (_settings != null)
                    _settings.ScreenPen.SizeLevel = _sizeLevel;
            }
        }

        private double PenSize => PenSizes[_sizeLevel];

        private static Settings TryGetSettings()
        {
            // Any exception from the lookup turns into null settings, not a failed constructor.
            try { return ServiceProvider.Get<Settings>(); }
            catch { return null; }
        }

        private void LoadToolSettings()
        {
            if (_settings == null) return;
            var Saved = _settings.ScreenPen;
            // TryParse also accepts numeric strings. IsDefined then rejects a number such as "42"
            // that matches no member.
            if (Enum.TryParse(Saved.Tool, out AnnotationTool SavedTool) &&
                Enum.IsDefined(typeof(AnnotationTool), SavedTool) &&
                SavedTool != AnnotationTool.Eraser)
                _tool = SavedTool;
            try
            {
                // A malformed string makes ConvertFromString throw, and the catch keeps the
                // default colour. FromRgb rebuilds the colour as opaque, so a saved alpha is
                // dropped.
                if (ColorConverter.ConvertFromString(Saved.Color) is Color SavedColor)
                    _color = Color.FromRgb(SavedColor.R, SavedColor.G, SavedColor.B);
            }
            catch { }
            _sizeLevel = Math.Max(0, Math.Min(PenSizes.Length - 1, Saved.SizeLevel));
        }

        /// <summary>
        /// Only tools with their own rendering map to a PenStyle. Null sends a mouse press on to
        /// the shape code or to the InkCanvas's own ink.
        /// </summary>
        private PenStyle? CurrentPenStyle => _tool switch
        {
            AnnotationTool.Chalk => PenStyle.Chalk,
            AnnotationTool.Marker => PenStyle.Marker,
            AnnotationTool.Brush => PenStyle.Brush,
            _ => null
        };

        private double StyleSize(PenStyle Style)
        {
            switch (Style)
            {
                case PenStyle.Chalk: return ChalkSizes[_sizeLevel];
                case PenStyle.Marker: return MarkerSizes[_sizeLevel];
                // The default branch serves Brush and would give any other style the brush sizes.
                default: return BrushSizes[_sizeLevel];
            }
        }

        /// <summary>
        /// Reconfigures the canvas for the current tool, colour and size. It runs after every
        /// change to Tool, Color or SizeLevel, so the next stroke uses the new values.
        /// </summary>
        private void ApplyTool()
        {
            switch (_tool)
            {
                case AnnotationTool.Chalk:
                case AnnotationTool.Marker:
                case AnnotationTool.Brush:
                    // The live stroke draws the pen's own look while the
                    // mouse is down; the committed stroke is a replica.
                    Ink.EditingMode = InkCanvasEditingMode.None;
                    Ink.UseCustomCursor = true;
                    Ink.Cursor = System.Windows.Input.Cursors.Pen;
                    break;
                case AnnotationTool.Pen:
                    Ink.UseCustomCursor = false;
                    Ink.EditingMode = InkCanvasEditingMode.Ink;
                    Ink.DefaultDrawingAttributes = new DrawingAttributes
                    {
                        Color = _color,
                        Width = PenSize,
                        Height = PenSize,
                        FitToCurve = true,
                        IgnorePressure = true,
                        StylusTip = StylusTip.Ellipse
                    };
                    break;
                case AnnotationTool.Highlighter:
                    // The tip is a tall rectangle 0.45 times as wide as it is high. At level 1
                    // that is 10.8 by 24.
                    double Highlighter = HighlighterSizes[_sizeLevel];
                    Ink.UseCustomCursor = false;
                    Ink.EditingMode = InkCanvasEditingMode.Ink;
                    Ink.DefaultDrawingAttributes = new DrawingAttributes
                    {
                        Color = _color,
                        Width = Highlighter * 0.45,
                        Height = Highlighter,
                        FitToCurve = true,
                        IgnorePressure = true,
                        IsHighlighter = true,
                        StylusTip = StylusTip.Rectangle
                    };
                    break;
                case AnnotationTool.Rectangle:
                case AnnotationTool.Arrow:
                    // With editing mode None the canvas collects no ink of its own, and the mouse
                    // handlers build the shape stroke instead.
                    Ink.EditingMode = InkCanvasEditingMode.None;
                    Ink.UseCustomCursor = true;
                    Ink.Cursor = System.Windows.Input.Cursors.Cross;
                    break;
                case AnnotationTool.Eraser:
                    double Eraser = EraserSizes[_sizeLevel];
                    Ink.UseCustomCursor = false;
                    // A round eraser whose diameter comes from EraserSizes.
                    Ink.EraserShape = new EllipseStylusShape(Eraser, Eraser);
                    Ink.EditingMode = InkCanvasEditingMode.EraseByPoint;
                    break;
            }
        }

        private PenSoundPlayer _sound;
        /// <summary>
        /// True only between a SoundPenDown that found a player and the next SoundPenUp. Move
        /// handling checks it before doing anything.
        /// </summary>
        private bool _soundDown;
        private System.Windows.Point _soundLastPoint;
        /// <summary>
        /// Mouse event timestamps in milliseconds, used to turn distance into speed.
        /// </summary>
        private int _soundLastTime;

        public bool PenSoundOn
        {
            get => _settings?.Sounds.PenSound ?? false;
            set
            {
                // Without settings the switch cannot be stored and is ignored. Otherwise the
                // player is created or dropped at once.
                if (_settings == null) return;
                _settings.Sounds.PenSound = value;
                UpdatePenSoundDevice();
            }
        }

        public bool SoundsEnabled => _settings?.Sounds.Enabled ?? false;

        private bool PenSoundActive =>
            _settings != null && _settings.Sounds.Enabled && _settings.Sounds.PenSound;

        /// <summary>
        /// Creates the player lazily. If TryCreate returns null, the next pen-down tries again, and
        /// turning sound off disposes the player.
        /// </summary>
        private void UpdatePenSoundDevice()
        {
            if (PenSoundActive)
            {
                if (_sound == null)
                {
                    _sound = PenSoundPlayer.TryCreate();
                }
            }
            else
            {
                _sound?.Dispose();
                _sound = null;
            }
        }

        private PenSoundKind SoundKindForTool
        {
            get
            {
                switch (_tool)
                {
                    case AnnotationTool.Chalk:
                        return PenSoundKind.Chalk;
                    case AnnotationTool.Highlighter:
                    case AnnotationTool.Marker:
                        return PenSoundKind.Felt;
                    case AnnotationTool.Pen:
                    case AnnotationTool.Brush:
                        return PenSoundKind.Soft;
                    default:
                        // Rectangle, Arrow and Eraser make no sound.
                        return PenSoundKind.None;
                }
            }
        }

        private void SoundPenDown(MouseEventArgs E)
        {
            var Kind = SoundKindForTool;
            // Cleared first, so a silent tool or a missing player leaves no sound state from an
            // earlier stroke.
            _soundDown = false;
            if (Kind == PenSoundKind.None) return;
            UpdatePenSoundDevice();
            if (_sound == null) return;
            _soundDown = true;
            _soundLastPoint = E.GetPosition(Ink);
            _soundLastTime = E.Timestamp;
            _sound.PenDown(Kind);
        }

        private void Ink_OnPreviewMouseMove(object Sender, MouseEventArgs E)
        {
            if (!_soundDown || _sound == null) return;
            // The button-up may never reach the overlay, so a move with the
            // button released ends the sound as well.
            if (E.LeftButton != MouseButtonState.Pressed)
            {
                SoundPenUp();
                return;
            }
            // Pen speed in dip/s.
            var Position = E.GetPosition(Ink);
            // Delta is at least 1 ms, so two moves with the same timestamp do not divide by zero.
            // For example, 5 dip in 10 ms gives 500 dip/s.
            int Delta = Math.Max(1, E.Timestamp - _soundLastTime);
            double Speed = (Position - _soundLastPoint).Length * 1000d / Delta;
            _soundLastPoint = Position;
            _soundLastTime = E.Timestamp;
            _sound.Move(Speed);
        }

        /// <summary>
        /// Ends the pen sound once the mouse button is up.
        /// </summary>
        private void SoundPenUp()
        {
            _soundDown = false;
            _sound?.PenUp();
        }

        #region Styled pen input

        /// <summary>
        /// The brush's current width factor, which eases toward a speed-based target on each
        /// accepted point.
        /// </summary>
        private float _brushWidth;
        private int _lastMoveTime;

        private void BeginStyledStroke(PenStyle Style, MouseButtonEventArgs E)
        {
            var Position = E.GetPosition(Ink);
            // Every brush stroke starts at width factor 0.8, whatever the previous stroke ended
            // with.
            _brushWidth = 0.8f;
            _lastMoveTime = E.Timestamp;
            Live.Begin(Style, _color, StyleSize(Style), Position, _brushWidth);
        }

        private void AddStyledPoint(MouseEventArgs E)
        {
            var Position = E.GetPosition(Ink);
            double Dx = (Position - Live.LastPoint).Length;
            // Moves under 1 dip are dropped without updating _lastMoveTime, so the next Dt spans
            // the skipped moves as well.
            if (Dx < 1.0) return;
            int Dt = Math.Max(1, E.Timestamp - _lastMoveTime);
            _lastMoveTime = E.Timestamp;

            if (Live.CurrentStyle == PenStyle.Brush)
            {
                // Faster stroke → thinner brush; the value eases in.
                double Speed = Dx / Dt;
                // Speed is in dip per millisecond. At 2 dip/ms the target is 1 / 1.7 ≈ 0.588, and
                // from 0.8 the width eases 30% of the way to about 0.736. From about 6.1 dip/ms
                // upward the target stays at the 0.32 floor.
                float Target = (float)Math.Max(0.32,
                    Math.Min(1.0, 1.0 / (1.0 + 0.35 * Speed)));
                _brushWidth += (Target - _brushWidth) * 0.3f;
            }

            Live.Add(Position, _brushWidth);
        }

        private void FinishStyledStroke()
        {
            // The lost-capture handler also calls this method, so it must do nothing when no
            // styled stroke is in progress.
            if (!Live.IsActive) return;
            var Style = Live.CurrentStyle;
            var Points = Live.End();
            if (Points.Count == 0) return;

            if (Style == PenStyle.Brush && Points.Count > 2)
            {
                // Pressure tapers toward the tail like a tapered brush end.
                int Taper = Math.Min(6, Points.Count - 1);
                for (int I = 0; I < Taper; I++)
                {
                    int Index = Points.Count - 1 - I;
                    var P = Points[Index];
                    P.PressureFactor *= (float)(0.3 + 0.7 * I / Taper);
                    Points[Index] = P;
                }
            }

            var Attributes = StyledStroke.CreateAttributes(Style, _color, StyleSize(Style));
            // Adding the stroke raises StrokesChanged, so it joins the change opened at
            // button-down.
            Ink.Strokes.Add(new StyledStroke(Points, Attributes, Style));
        }

        /// <summary>
        /// Strokes that carry the style marker but arrive as plain strokes
        /// are swapped for their styled form on the next dispatch.
        /// </summary>
        private void RestoreStyledStrokes(StrokeCollection Added)
        {
            // The list is created only when a stroke actually needs restoring.
            List<Stroke> Plain = null;
            foreach (Stroke Candidate in Added)
            {
                if (Candidate is StyledStroke) continue;
                if (!Candidate.DrawingAttributes.ContainsPropertyData(StyledStroke.StyleProperty))
                    continue;
                (Plain ?? (Plain = new List<Stroke>())).Add(Candidate);
            }
            if (Plain == null) return;
            // The swap runs in a later dispatcher pass, outside the StrokesChanged handler. The
            // Contains check skips strokes that were removed in the meantime, for example by an
            // undo.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (Stroke Plain0 in Plain)
                {
                    StyledStroke Restored = StyledStroke.TryRestore(Plain0);
                    if (Restored != null && Ink.Strokes.Contains(Plain0))
                        Ink.Strokes.Replace(Plain0, new StrokeCollection { Restored });
                }
            }), System.Windows.Threading.DispatcherPriority.Normal);
        }

        #endregion

        #region Keys

        public void HandleKey(KeyEventArgs E)
        {
            if (E.Key == Key.Escape)
            {
                E.Handled = true;
                // Escape closes this window directly, and Closed then clears the static instance.
                CloseCore();
            }
            else if (E.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control)
            {
                E.Handled = true;
                Undo();
            }
        }

        #endregion

        #region Click-through

        private bool _clickThrough;

        /// <summary>
        /// In click-through mode the overlay stays visible but lets mouse
        /// input pass straight to the windows underneath. Switching it off
        /// takes the overlay back and keyboard focus with it.
        /// </summary>
        public bool ClickThrough
        {
            get => _clickThrough;
            set
            {
                _clickThrough = value;
                // OverlayNative switches the window's hit-testing. Activating on the way back
                // returns keyboard focus for the shortcuts.
                OverlayNative.SetClickThrough(this, value);
                if (!value)
                {
                    Activate();
                }
            }
        }

        #endregion

        #region Undo / clear

        /// <summary>
        /// One undo step: the strokes it added, which undo removes, and the strokes it removed,
        /// which undo puts back.
        /// </summary>
        private class InkChange
        {
            public readonly List<Stroke> Added = new List<Stroke>();
            public readonly List<Stroke> Removed = new List<Stroke>();

            public bool IsEmpty => Added.Count == 0 && Removed.Count == 0;
        }

        private readonly Stack<InkChange> _undoStack = new Stack<InkChange>();
        /// <summary>
        /// Non-null while a mouse gesture is being collected. Stroke events during that time go
        /// into it instead of becoming separate steps.
        /// </summary>
        private InkChange _pending;
        /// <summary>
        /// Set while Undo or ClearAll edits the strokes, so their own edits are not recorded as new
        /// steps.
        /// </summary>
        private bool _applyingUndo;

        private void OnStrokesChanged(object Sender, StrokeCollectionChangedEventArgs E)
        {
            if (_applyingUndo)
            {
                return;
            }

            // Plain strokes that carry the style marker are queued to be swapped for their styled
            // form.
            RestoreStyledStrokes(E.Added);

            // Without an open change, every stroke event becomes its own step.
            var Change = _pending ?? new InkChange();

            foreach (Stroke Removed in E.Removed)
            {
                // Erasing a stroke you drew just now cancels it out
                // instead of showing up on its own in the undo stack.
                if (!Change.Added.Remove(Removed))
                {
                    Change.Removed.Add(Removed);
                }
            }

            // Added strokes are recorded after removals, so a stroke that is both removed and
            // added in one event ends up in both lists.
            Change.Added.AddRange(E.Added);

            // Open changes are pushed by EndChange instead, and an empty change is never pushed.
            // For example, drawing and then erasing the same stroke within one gesture leaves
            // nothing to undo.
            if (_pending == null && !Change.IsEmpty)
            {
                _undoStack.Push(Change);
            }
        }

        /// <summary>
        /// Strokes drawn while the mouse button is held down form a single
        /// undo step, so a shape can be undone in one press instead of one
        /// press per piece of ink.
        /// </summary>
        private void BeginChange()
        {
            // An already open change is kept, so repeated calls extend the same step.
            _pending ??= new InkChange();
        }

        private void EndChange()
        {
            // The field is cleared before the push, so stroke events that come later start fresh
            // steps.
            var Change = _pending;
            _pending = null;
            if (Change != null && !Change.IsEmpty)
            {
                _undoStack.Push(Change);
            }
        }

        /// <summary>
        /// InkCanvas alone sees the button go up on a release over itself.
        /// Over a toolbar or anywhere else the button-up routes elsewhere,
        /// so the change would stay open. Stroke changes are asynchronous,
        /// which is also why the flush runs at a lower priority than they
        /// are raised at.
        /// </summary>
        private void EndPendingIfMouseUp()
        {
            // Closes the change only if the button is really up. During an ongoing drag the change
            // stays open.
            if (_pending != null && Mouse.LeftButton == MouseButtonState.Released)
            {
                EndChange();
            }
        }

        public void Undo()
        {
            // Does nothing while a change is open, which is the time between a button-down and the
            // deferred EndChange.
            if (_pending != null || _undoStack.Count == 0)
            {
                return;
            }

            var Change = _undoStack.Pop();
            _applyingUndo = true;
            try
            {
                // The Contains checks let a step be undone even when some of its strokes are
                // already gone or already back.
                foreach (Stroke Added in Change.Added)
                {
                    if (Ink.Strokes.Contains(Added))
                    {
                        Ink.Strokes.Remove(Added);
                    }
                }

                foreach (Stroke Removed in Change.Removed)
                {
                    if (!Ink.Strokes.Contains(Removed))
                    {
                        Ink.Strokes.Add(Removed);
                    }
                }
            }
            finally
            {
                _applyingUndo = false;
            }
        }

        /// <summary>
        /// Clears the canvas as one undoable step that holds every stroke, so a single Undo brings
        /// them all back.
        /// </summary>
        public void ClearAll()
        {
            if (_pending != null || Ink.Strokes.Count == 0)
            {
                return;
            }

            var Change = new InkChange();
            // The strokes are copied before Clear empties the collection.
            Change.Removed.AddRange(Ink.Strokes);
            _applyingUndo = true;
            try
            {
                Ink.Strokes.Clear();
            }
            finally
            {
                _applyingUndo = false;
            }

            _undoStack.Push(Change);
        }

        /// <summary>
        /// Number of strokes on the open overlay, or zero when none is open.
        /// </summary>
        public static int StrokeCount => _instance?.Ink.Strokes.Count ?? 0;

        /// <summary>
        /// Runs as a preview handler, before the canvas's own ink and the shape handler, so the
        /// change is open before the first stroke of the gesture arrives.
        /// </summary>
        private void Ink_OnPreviewMouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
        {
            if (_pending != null)
            {
                // The button-up on a toolbar button never reaches here, so
                // close anything left open before taking new ink.
                EndChange();
            }

            BeginChange();
            SoundPenDown(E);
        }

        private void Ink_OnPreviewMouseLeftButtonUp(object Sender, MouseButtonEventArgs E)
        {
            SoundPenUp();
            // Defer one dispatcher pass so the strokes raised by this very
            // button-up are folded into the same step first.
            Dispatcher.BeginInvoke(new Action(EndChange),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        #endregion

        #region Shape drawing

        /// <summary>
        /// The shape being dragged. It is already in Ink.Strokes, and each move replaces only its
        /// points.
        /// </summary>
        private Stroke _shape;
        private Point _shapeStart;

        private void Ink_OnMouseLeftButtonDown(object Sender, MouseButtonEventArgs E)
        {
            // Styled pens take the mouse and mark the press handled, so neither the shape code nor
            // the canvas ink sees it.
            if (CurrentPenStyle is PenStyle Style)
            {
                BeginStyledStroke(Style, E);
                Ink.CaptureMouse();
                E.Handled = true;
                return;
            }

            if (_tool != AnnotationTool.Rectangle && _tool != AnnotationTool.Arrow)
            {
                return;
            }

            _shapeStart = E.GetPosition(Ink);
            var Attributes = new DrawingAttributes
            {
                Color = _color,
                Width = PenSize,
                Height = PenSize,
                FitToCurve = false,
                IgnorePressure = true,
                StylusTip = StylusTip.Ellipse
            };
            // A one-point stroke is added at once, so it is recorded in the change opened by the
            // preview handler.
            _shape = new Stroke(new StylusPointCollection { new StylusPoint(_shapeStart.X, _shapeStart.Y) }, Attributes);
            Ink.Strokes.Add(_shape);
            Ink.CaptureMouse();
            E.Handled = true;
        }

        private void Ink_OnMouseMove(object Sender, MouseEventArgs E)
        {
            if (Live.IsActive)
            {
                AddStyledPoint(E);
                return;
            }

            if (_shape == null)
            {
                return;
            }

            var End = E.GetPosition(Ink);
            var Points = _tool == AnnotationTool.Arrow
                ? ArrowPoints(_shapeStart, End, PenSize)
                : RectanglePoints(_shapeStart, End);
            // Replacing the points keeps the same Stroke object, so the change that recorded it,
            // and a later undo, still refer to it.
            _shape.StylusPoints = new StylusPointCollection(
                Points.Select(P => new StylusPoint(P.X, P.Y)));
        }

        private void Ink_OnMouseLeftButtonUp(object Sender, MouseButtonEventArgs E)
        {
            if (Live.IsActive)
            {
                // The release position is added as the final point before the stroke is committed.
                AddStyledPoint(E);
                FinishStyledStroke();
                Ink.ReleaseMouseCapture();
                E.Handled = true;
                return;
            }

            if (_shape == null)
            {
                return;
            }

            // _shape is already null after FinishShape, so the LostMouseCapture raised by
            // releasing capture does not finish the shape a second time.
            FinishShape(E.GetPosition(Ink));
            Ink.ReleaseMouseCapture();
            E.Handled = true;
        }

        private void Ink_OnLostMouseCapture(object Sender, MouseEventArgs E)
        {
            // The shape is finished at the current mouse position, because this event carries no
            // release point.
            if (_shape != null)
            {
                FinishShape(Mouse.GetPosition(Ink));
            }

            // A stylus or remote drag can steal the capture mid-stroke; the
            // overlay never sees its button-up then.
            FinishStyledStroke();
            SoundPenUp();

            // Defer the flush, or the strokes raised just before this
            // event would still be waiting outside it.
            Dispatcher.BeginInvoke(new Action(EndPendingIfMouseUp),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void FinishShape(Point End)
        {
            var Shape = _shape;
            // The field is cleared first, so a nested capture loss cannot finish the same shape
            // twice.
            _shape = null;

            // A plain click draws nothing, so it must not leave a stray
            // undo step or a zero-length dot behind.
            if ((End - _shapeStart).Length < 4)
            {
                if (Ink.Strokes.Contains(Shape))
                {
                    Ink.Strokes.Remove(Shape);
                }
            }
        }

        /// <summary>
        /// A closed outline drawn as one polyline. For A(0,0) and B(10,5) the points are (0,0),
        /// (10,0), (10,5), (0,5), (0,0).
        /// </summary>
        private static IEnumerable<Point> RectanglePoints(Point A, Point B)
        {
            yield return A;
            yield return new Point(B.X, A.Y);
            yield return B;
            yield return new Point(A.X, B.Y);
            yield return A;
        }

        /// <summary>
        /// One polyline: start, tip, first barb, back to the tip, second barb.
        /// </summary>
        private static IEnumerable<Point> ArrowPoints(Point Start, Point End, double Thickness)
        {
            var V = End - Start;
            double Length = V.Length;
            yield return Start;
            yield return End;

            // A drag under 1 dip gives only the shaft. This also keeps V from being divided by
            // zero.
            if (Length < 1)
            {
                yield break;
            }

            V /= Length;
            // The head grows with the pen but never past half the stroke.
            double Head = Math.Min(Length * 0.5, Math.Max(14.0, Thickness * 4));
            // Each barb is the unit direction rotated by the same angle to each side, then stepped
            // back from the tip by Head.
            yield return End - Rot(V, 0.4886921905584123) * Head;
            yield return End;
            yield return End - Rot(V, -0.4886921905584123) * Head;
        }

        /// <summary>
        /// Rotates a vector by Angle radians using the standard two-dimensional rotation formula.
        /// </summary>
        internal static Vector Rot(Vector V, double Angle)
        {
            return new Vector(V.X * Math.Cos(Angle) - V.Y * Math.Sin(Angle),
                V.X * Math.Sin(Angle) + V.Y * Math.Cos(Angle));
        }

        #endregion
    }
}
