using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EasyScreenRecorder.Licensing;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.ViewModels;
using EasyScreenRecorder.Loc;
using Tao.CustomControl;

namespace EasyScreenRecorder.Views
{
    /// <summary>
    /// The modeless settings window — a sidebar of section icons beside the section
    /// pages. A singleton, so only one settings window is open at a time. The search box
    /// filters every label and description across all sections and jumps to the match.
    /// </summary>
    public partial class SettingsWindow : AppWindow
    {
        /// <summary>One entry of the section nav — a localization key for its name and an
        /// icon looked up from the application resources.</summary>
        public class NavItem
        {
            public NavItem(string Key, string TitleKey, string IconKey)
            {
                this.Key = Key;
                this.TitleKey = TitleKey;
                // The icon is resolved once. A missing resource leaves it null, and the row then
                // draws no icon.
                Icon = Application.Current.TryFindResource(IconKey) as Geometry;
            }

            public string Key { get; }
            public string TitleKey { get; }

            /// <summary>The localized section name — the nav row draws this directly.</summary>
            public string Title
            {
                // Looked up on every read, so rebuilding the list picks up a language change.
                get { return Tr.Get(TitleKey); }
            }

            public Geometry Icon { get; }
            public override string ToString()
            {
                return Title;
            }
        }

        // Keys line up index-for-index with the tab order in the XAML — deep links and
        // search results jump by position.
        static readonly NavItem[] NavItems =
        {
            new NavItem("General", "General", "Icon.Settings2"),
            new NavItem("Recording", "RecordingSettings", "Icon.Video"),
            new NavItem("Audio", "Sound", "Icon.Volume2"),
            new NavItem("Overlays", "MouseAndKeyboard", "Icon.MousePointerClick"),
            new NavItem("Watermark", "Watermark", "Icon.Stamp"),
            new NavItem("Webcam", "SourceWebcam", "Icon.Webcam"),
            new NavItem("Hotkeys", "Hotkeys", "Icon.Keyboard"),
            new NavItem("About", "About", "Icon.Info"),
        };

        readonly Settings _settings;
        static SettingsWindow _instance;
        bool _populatingThemes;
        bool _selectingCorner;

        SettingsWindow()
        {
            InitializeComponent();
            _settings = ServiceProvider.Get<Settings>();
            // The pages bind to the settings.
            DataContext = _settings;
            NavList.ItemsSource = NavItems;
            LanguageManager.Instance.LanguageChanged += OnLanguageChanged;
            SelectWebcamCorner();
            UpdateRegistration();
            LicenseService.Changed += OnLicenseChanged;
            PopulateThemes();
            KeyDown += (S, E) =>
            {
                if (E.Key == Key.Escape) Close();
            };
            // In-window find on Ctrl+F — captured in the preview pass so no child control
            // claims the chord first.
            PreviewKeyDown += (S, E) =>
            {
                // An exact modifier match, so Ctrl+Shift+F does not open the search.
                if (E.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    SearchBox.Focus();
                    SearchBox.SelectAll();
                    E.Handled = true;
                }
            };
            // A number box takes its typed text only when it loses the focus, so moving the focus
            // hands that text on before Closed saves.
            Closing += (S, E) => NavList.Focus();
            Closed += (S, E) =>
            {
                // Both events live beyond this window. Without unsubscribing, they would keep a
                // closed window reachable and keep calling into it.
                LanguageManager.Instance.LanguageChanged -= OnLanguageChanged;
                LicenseService.Changed -= OnLicenseChanged;
                // Settings are saved once on close, covering every page's edits.
                _settings.Save();
                // The hotkeys page edits the shared set in place — re-walk them once on
                // close rather than on every keystroke.
                ServiceProvider.Get<ShellViewModel>().RefreshHotkeys();
            };
        }

        /// <summary>Re-pull every translated string when the user switches language while
        /// the window is open.</summary>
        void OnLanguageChanged(System.Globalization.CultureInfo C)
        {
            // Nulling and reassigning ItemsSource makes the list rebuild its rows, so each row
            // re-reads the localized Title; NavItem raises no change notification. Clearing the
            // source also drops the selection, and the tab control bound to it, so the index is
            // saved first and restored afterwards.
            int selected = NavList.SelectedIndex;
            NavList.ItemsSource = null;
            NavList.ItemsSource = NavItems;
            NavList.SelectedIndex = selected;
            PopulateThemes();
            UpdateRegistration();
            // Result rows hold translated section names and titles, so they are rebuilt.
            if (IsSearching) RunSearch();
        }

        public string DataFolder
        {
            get { return ServiceProvider.SettingsDir; }
        }

        /// <summary>
        /// Opens the window (or brings the one already open forward), optionally jumping
        /// to the section with the given <see cref="NavItems"/> key.
        /// </summary>
        public static void ShowSection(string Key)
        {
            if (_instance == null)
            {
                _instance = new SettingsWindow();
                // A closed WPF window cannot be shown again, so the next ShowSection builds a new
                // one.
                _instance.Closed += (S, E) => _instance = null;
            }
            if (!string.IsNullOrEmpty(Key))
            {
                // Deep link to the section with that key.
                int target = Array.FindIndex(NavItems, M => M.Key == Key);
                // An unknown key leaves the current section selected.
                if (target >= 0) _instance.NavList.SelectedIndex = target;
            }
            _instance.ShowAndFocus();
        }

        public static void CloseInstance()
        {
            if (_instance != null) _instance.Close();
        }

        #region The sections

        /// <summary>
        /// Selects whichever webcam-overlay corner the stored location sits in — each
        /// axis rounds around the midpoint.
        /// </summary>
        void SelectWebcamCorner()
        {
            // Each axis snaps to 0 or 1, and exactly 0.5 counts as 1. For example, XLoc 0.7 and
            // YLoc 0.2 give the tag "1,0".
            int horizontal = _settings.WebcamOverlay.XLoc >= 0.5 ? 1 : 0;
            int vertical = _settings.WebcamOverlay.YLoc >= 0.5 ? 1 : 0;
            string tag = horizontal + "," + vertical;
            // If no item carries the tag, the selection is cleared. Either way the change handler
            // leaves the stored location untouched, so a location between corners is kept.
            _selectingCorner = true;
            WebcamCorner.SelectedItem = WebcamCorner.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(M => (string)M.Tag == tag);
            _selectingCorner = false;
        }

        /// <summary>Writes the picked corner back into the webcam-overlay settings.</summary>
        void WebcamCorner_OnSelectionChanged(object Sender, SelectionChangedEventArgs E)
        {
            ComboBoxItem item;
            string tag;
            if (_selectingCorner || (item = WebcamCorner.SelectedItem as ComboBoxItem) == null || (tag = item.Tag as string) == null)
                return;
            string[] parts = tag.Split(',');
            // The tags hold only "0" and "1", which parse the same in every culture, so a picked
            // corner stores exactly 0 or 1.
            _settings.WebcamOverlay.XLoc = double.Parse(parts[0]);
            _settings.WebcamOverlay.YLoc = double.Parse(parts[1]);
        }

        /// <summary>Opens a local folder in Explorer, creating it first if absent.</summary>
        static void OpenFolder(string Path)
        {
            try
            {
                // Creating the folder first means a folder that was never written, such as the
                // crash logs, still opens instead of failing.
                Directory.CreateDirectory(Path);
                // The path is quoted so folders with spaces reach Explorer as a single argument.
                Process.Start("explorer.exe", "\"" + Path + "\"");
            }
            catch
            {
                // Nothing useful to do with the failure.
            }
        }

        void OpenDataFolder_Click(object Sender, RoutedEventArgs E)
        {
            OpenFolder(ServiceProvider.SettingsDir);
        }

        void OpenCrashLogs_Click(object Sender, RoutedEventArgs E)
        {
            OpenFolder(Path.Combine(ServiceProvider.SettingsDir, "Crashes"));
        }

        void OpenLicenses_Click(object Sender, RoutedEventArgs E)
        {
            OpenFolder(Path.Combine(ServiceProvider.AppDir, "licenses"));
        }

        #endregion

        #region The general row's controls

        /// <summary>
        /// Fills the theme picker from the discovered theme list, displaying each name
        /// through its own translation key and checking off the saved one.
        /// </summary>
        void PopulateThemes()
        {
            // Set before Clear, because clearing and reselecting fire ThemeBox_SelectionChanged.
            // The guard stops those programmatic changes from being saved or from prompting a
            // restart.
            _populatingThemes = true;
            ThemeBox.Items.Clear();
            foreach (string name in ThemeManager.Themes)
            {
                ComboBoxItem item = new ComboBoxItem { Content = Tr.Get("Theme" + name), Tag = name };
                ThemeBox.Items.Add(item);
                if (name == _settings.UI.Theme)
                    ThemeBox.SelectedItem = item;
            }
            // If the saved theme is not in the list, the first one is shown. Because the guard is
            // still set, that fallback is not written to the settings.
            if (ThemeBox.SelectedItem == null)
                ThemeBox.SelectedIndex = 0;
            _populatingThemes = false;
        }

        /// <summary>
        /// A theme picked here is stored straight away but only repaints at the next
        /// launch — <see cref="ThemeManager"/> applies once at startup — so a restart is
        /// offered on the spot when the recorder is idle, and otherwise the theme waits
        /// for the next launch.
        /// </summary>
        void ThemeBox_SelectionChanged(object Sender, SelectionChangedEventArgs E)
        {
            ComboBoxItem item;
            string name;
            if (_populatingThemes || (item = ThemeBox.SelectedItem as ComboBoxItem) == null ||
                (name = item.Tag as string) == null || name == _settings.UI.Theme)
                return;
            _settings.UI.Theme = name;
            _settings.Save();
            // Switching back to the theme that is already running needs no restart.
            if (name == ThemeManager.Current)
                return;
            RecordingViewModel recording = ServiceProvider.Get<RecordingViewModel>();
            // While recording or busy the theme is still saved, but no restart is offered.
            if (recording.RecorderState.Value != Models.RecorderState.Idle || recording.IsBusy)
                return;
            // Deferred to ApplicationIdle so the modal prompt opens only after the selection
            // change has finished.
            Dispatcher.BeginInvoke((System.Action)(async () =>
            {
                if (!ServiceProvider.MessageProvider.ShowYesNo(Tr.Get("ThemeRestartPrompt"), Tr.Get("Theme")))
                    return;
                // Set before the exit attempt and cleared again if the exit is cancelled, so a
                // later ordinary exit does not restart the app.
                ThemeManager.RestartOnExit = true;
                if (!await AppShell.TryExitAsync())
                    ThemeManager.RestartOnExit = false;
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>Background license transitions can land while the window is open —
        /// re-pull the row so it never shows a stale status.</summary>
        void OnLicenseChanged()
        {
            // The license event may be raised off the UI thread, so the UI update is marshalled
            // onto the dispatcher.
            Dispatcher.BeginInvoke((System.Action)UpdateRegistration);
        }

        /// <summary>Shows the row's plain status line.</summary>
        void UpdateRegistration()
        {
            LicenseStatus status = LicenseService.GetStatus();
            // There are three states: registered shows the email, an expired trial shows the free
            // status, and otherwise the days left are shown.
            RegistrationRow.Description = status.Registered
                ? Tr.Format("RegStatusRegistered", status.Email)
                : status.TrialExpired
                    ? Tr.Get("RegStatusFree")
                    : Tr.Format("RegStatusTrial", status.TrialDaysLeft);
            BtnRegistration.Content = Tr.Get(status.Registered ? "RegView" : "RegOpen");
        }

        /// <summary>Opens the registration window.</summary>
        void Registration_Click(object Sender, RoutedEventArgs E)
        {
            RegisterWindow.ShowDialogFor();
        }

        void ShowGuide_Click(object Sender, RoutedEventArgs E)
        {
            Close();
            FirstRunGuide.Show(AppShell.GetOrCreateMainWindow());
        }

        #endregion

        #region Search

        /// <summary>
        /// One searchable setting, found by walking a section tab's logical tree. The tab
        /// index is <see cref="NavItems"/> order and therefore also the tab order in the XAML.
        /// </summary>
        class SearchEntry
        {
            public int TabIndex;
            public string Section;
            public string Title;
            public string Description;
            public FrameworkElement Element;
        }

        /// <summary>A non-empty query is search mode, with the results shown.</summary>
        bool IsSearching
        {
            get { return !string.IsNullOrWhiteSpace(SearchBox.Text); }
        }

        void SearchBox_OnTextChanged(object Sender, TextChangedEventArgs E)
        {
            RunSearch();
        }

        void SearchBox_OnPreviewKeyDown(object Sender, KeyEventArgs E)
        {
            switch (E.Key)
            {
                // Only handled while the box has text. The first Escape clears the query, and the
                // window's KeyDown never sees it. A second Escape on the empty box passes through
                // and closes the window.
                case Key.Escape when SearchBox.Text.Length > 0:
                    SearchBox.Clear();
                    E.Handled = true;
                    break;

                case Key.Return when IsSearching:
                {
                    // The search is run again rather than read from the panel. Its order matches
                    // the list, so this is the first row shown.
                    SearchEntry first = FindMatches(SearchBox.Text.Trim()).FirstOrDefault();
                    if (first != null) GoToEntry(first);
                    E.Handled = true;
                    break;
                }

                // Down drops from the box onto the first visible hit — the keyboard
                // path through results without ever needing the mouse.
                case Key.Down when IsSearching:
                {
                    // With no matches the panel holds only the "not found" text, so there is no
                    // button to focus, but the key is still consumed.
                    Button first = SearchResultsPanel.Children.OfType<Button>().FirstOrDefault();
                    if (first != null) first.Focus();
                    E.Handled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Rebuilds the results list from the query's current state: an empty query hides
        /// the results; otherwise every match is grouped under a header per section — in
        /// tab order — with one row each: the setting's title, and its section and
        /// description truncated to a single line.
        /// </summary>
        void RunSearch()
        {
            SearchResultsPanel.Children.Clear();
            if (!IsSearching)
            {
                SearchResults.Visibility = Visibility.Collapsed;
                return;
            }
            SearchResults.Visibility = Visibility.Visible;
            // A new query starts at the top instead of keeping the previous scroll position.
            SearchResults.ScrollToTop();

            string query = SearchBox.Text.Trim();
            List<SearchEntry> matches = FindMatches(query);
            if (matches.Count == 0)
            {
                SearchResultsPanel.Children.Add(new TextBlock
                {
                    Text = Tr.Get("NoSettingsFound"),
                    Margin = new Thickness(0, 80, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = (Brush)FindResource("Brush.TextMuted"),
                });
                return;
            }

            // GroupBy keeps the order in which groups first appear, and entries are collected tab
            // by tab, so headers follow tab order. The key is always a valid NavItems index
            // because CollectEntries stops at NavItems.Length.
            foreach (var group in matches.GroupBy(M => M.TabIndex))
            {
                TextBlock header = new TextBlock
                {
                    Style = (Style)FindResource("SettingsSectionHeaderStyle"),
                    Text = NavItems[group.Key].Title,
                };
                // Keeps the style's top margin and replaces the other sides.
                header.Margin = new Thickness(0, header.Margin.Top, 0, 6);
                SearchResultsPanel.Children.Add(header);
                foreach (SearchEntry entry in group)
                    SearchResultsPanel.Children.Add(CreateResultButton(entry));
            }
        }

        Button CreateResultButton(SearchEntry Entry)
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = Entry.Title,
                TextWrapping = TextWrapping.Wrap,
            });

            // Single line: section name, then the description truncated with an
            // ellipsis — long text never wraps or pushes the window.
            string qualifier = string.Join("  ·  ", new[] { Entry.Section, Entry.Description }
                .Where(M => !string.IsNullOrWhiteSpace(M) && M != Entry.Title));
            if (!string.IsNullOrEmpty(qualifier))
            {
                stack.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("SettingsRowDescriptionStyle"),
                    Text = qualifier,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    TextWrapping = TextWrapping.NoWrap,
                });
            }

            Button button = new Button
            {
                Style = (Style)FindResource("SearchResultButtonStyle"),
                Content = stack,
            };
            // The content is a panel, so screen readers get the title as the button's name
            // explicitly.
            AutomationProperties.SetName(button, Entry.Title);
            button.Click += (S, E) => GoToEntry(Entry);
            return button;
        }

        List<SearchEntry> FindMatches(string Query)
        {
            bool Hit(string Text)
            {
                // Matching is by substring in the current culture, ignoring case. A null or empty
                // field never matches.
                return !string.IsNullOrEmpty(Text) &&
                       Text.IndexOf(Query, StringComparison.CurrentCultureIgnoreCase) >= 0;
            }
            // The tree is walked again on every query, so rows that have since been collapsed drop
            // out.
            return CollectEntries().Where(M => Hit(M.Title) || Hit(M.Description)).ToList();
        }

        /// <summary>
        /// Walks every page's logical tree, turning it into flat searchable rows.
        /// Three shapes get recognized: <see cref="SettingsRow"/> controls (their title and
        /// description), section headers (with the section description that follows them)
        /// and bordered row cards, whose label block is the title and whose description
        /// blocks are joined into the description. Collapsed subtrees are skipped.
        /// </summary>
        List<SearchEntry> CollectEntries()
        {
            List<SearchEntry> result = new List<SearchEntry>();
            // Styles are matched by reference against these resource instances. A missing resource
            // comes back null, and the Style != null checks below keep unstyled elements from
            // matching it.
            object headerStyle = TryFindResource("SettingsSectionHeaderStyle");
            object headerDescStyle = TryFindResource("SettingsSectionDescriptionStyle");
            object rowStyle = TryFindResource("SettingsRowStyle");
            object rowLastStyle = TryFindResource("SettingsRowLastStyle");
            object labelStyle = TryFindResource("SettingsRowLabelStyle");
            object rowDescStyle = TryFindResource("SettingsRowDescriptionStyle");
            List<TabItem> tabs = SettingsTabs.Items.OfType<TabItem>().ToList();
            // Bounded by both counts, so a tab with no NavItems entry is never searched.
            for (int i = 0; i < tabs.Count && i < NavItems.Length; i++)
            {
                string section = null;
                // Tracks the header just seen so that a description block directly after it is
                // attached. A row in between breaks the link.
                SearchEntry lastHeader = null;

                void Visit(object Node)
                {
                    FrameworkElement element = Node as FrameworkElement;
                    // Logical children can be plain strings or other non-FrameworkElement objects;
                    // those are skipped. Hidden elements are still visited; only Collapsed ones
                    // are skipped.
                    if (element == null || element.Visibility == Visibility.Collapsed) return;

                    switch (element)
                    {
                        case SettingsRow row:
                            result.Add(new SearchEntry
                            {
                                TabIndex = i,
                                Section = section,
                                Title = row.Title,
                                Description = row.Description,
                                Element = row,
                            });
                            lastHeader = null;
                            // The row's own children are not walked, so its inner text blocks do
                            // not become extra entries.
                            return;
                        case TextBlock block when block.Style != null && block.Style == headerStyle:
                            section = block.Text;
                            lastHeader = new SearchEntry
                            {
                                TabIndex = i,
                                Title = block.Text,
                                Element = block.Parent is DockPanel panel ? panel : block,
                            };
                            result.Add(lastHeader);
                            return;
                        case TextBlock block when block.Style != null && block.Style == headerDescStyle:
                            // A section's own description is part of that section's meaning.
                            if (lastHeader != null && string.IsNullOrEmpty(lastHeader.Description))
                                lastHeader.Description = block.Text;
                            return;
                    }

                    // A bordered row card: its label block is the title.
                    if (element is Border card && card.Style != null && (card.Style == rowStyle || card.Style == rowLastStyle))
                    {
                        List<TextBlock> blocks = LogicalDescendants(card).OfType<TextBlock>().ToList();
                        TextBlock label = blocks.FirstOrDefault(M => M.Style == labelStyle);
                        if (label != null)
                        {
                            result.Add(new SearchEntry
                            {
                                TabIndex = i,
                                Section = section,
                                Title = label.Text,
                                // Every description block of the card, space-joined.
                                Description = string.Join(" ", blocks.Where(M => M.Style == rowDescStyle).Select(M => M.Text)),
                                Element = card,
                            });
                            lastHeader = null;
                            return;
                        }
                    }

                    foreach (object child in LogicalTreeHelper.GetChildren(element))
                        Visit(child);
                }

                Visit(tabs[i].Content);
            }
            // Entries with a blank title are dropped here, after the walk, so empty headers still
            // update the section name.
            return result.Where(M => !string.IsNullOrWhiteSpace(M.Title)).ToList();
        }

        static IEnumerable<object> LogicalDescendants(DependencyObject Root)
        {
            foreach (object child in LogicalTreeHelper.GetChildren(Root))
            {
                yield return child;
                // Every child is yielded, including strings, but only DependencyObjects are
                // descended into.
                if (child is DependencyObject node)
                    foreach (object grand in LogicalDescendants(node)) yield return grand;
            }
        }

        /// <summary>
        /// Switches to the entry's section and flashes its row once the tab has rendered
        /// (the jump needs a layout pass first, hence the deferred dispatch).
        /// </summary>
        void GoToEntry(SearchEntry Entry)
        {
            // Clearing the box runs RunSearch, which collapses the results overlay so the tab
            // underneath can be seen. The entry stays usable because the handler holds on to it.
            SearchBox.Clear();
            NavList.SelectedIndex = Entry.TabIndex;
            // Loaded priority runs after the newly selected tab has been laid out. An element that
            // is still not visible by then is left alone.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (System.Action)(() =>
            {
                if (!Entry.Element.IsVisible) return;
                Entry.Element.BringIntoView();
                // This is queued a second time, at Background, so the flash is placed after the
                // scroll from BringIntoView has settled.
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (System.Action)(() => HighlightAdorner.Flash(Entry.Element)));
            }));
        }

        /// <summary>
        /// A one-shot soft highlight over the found row — a translucent wash with a
        /// fade, no border drawn, that removes itself when the animation ends.
        /// </summary>
        class HighlightAdorner : Adorner
        {
            readonly Brush _brush;

            HighlightAdorner(UIElement Element, Brush Brush) : base(Element)
            {
                _brush = Brush;
                // The wash must not swallow clicks meant for the row underneath.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext DrawingContext)
            {
                Size size = AdornedElement.RenderSize;
                // The wash extends 10 px past each side of the row, with 8 px corners.
                DrawingContext.DrawRoundedRectangle(_brush, null, new Rect(-10, 0, size.Width + 20, size.Height), 8, 8);
            }

            /// <summary>Overlays a translucent wash on the row: held for a beat, then a
            /// linear fade out, removing itself when the animation completes.</summary>
            public static void Flash(FrameworkElement Element)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(Element);
                // An element outside any adorner layer is not flashed.
                if (layer == null) return;
                HighlightAdorner adorner = new HighlightAdorner(
                    Element,
                    new SolidColorBrush(Color.FromArgb(28, 0, 0, 0)));
                layer.Add(adorner);
                DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames();
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                // Held at full opacity until 900 ms, then faded to 0 by 1700 ms, an 800 ms fade.
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(900))));
                // A linear fade after the hold.
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1700))));
                // Flashing the same row again before this completes adds a second adorner on top.
                animation.Completed += (S, E) => layer.Remove(adorner);
                adorner.BeginAnimation(OpacityProperty, animation);
            }
        }

        #endregion

        #region Reset a section

        /// <summary>
        /// Restores the settings behind one section's header (tagged with its key) after
        /// a confirm. An allow-list — unknown keys reset nothing.
        /// </summary>
        void ResetSection_Click(object Sender, RoutedEventArgs E)
        {
            string key;
            if (!(Sender is FrameworkElement source) || (key = source.Tag as string) == null)
                return;
            System.Action reset = GetSectionReset(key);
            // A key with no reset mapped gets no prompt at all.
            if (reset == null) return;
            // The section key doubles as the localization key for the section name in the prompt.
            if (!ServiceProvider.MessageProvider.ShowYesNo(Tr.Format("ResetSectionConfirm", Tr.Get(key)), Tr.Get("RestoreDefaults")))
                return;
            reset();
        }

        System.Action GetSectionReset(string Key)
        {
            Settings s = _settings;
            switch (Key)
            {
                case "WhenRecording":
                    return () =>
                    {
                        s.UI.ResetToDefault("MinimizeOnRecord", "ShowRecordingBar");
                        s.Tray.ResetToDefault("MinToTrayOnCaptureStart");
                    };
                case "TrayIcon":
                    return () => s.Tray.ResetToDefault("MinToTrayOnClose", "MinToTrayOnStartup", "ShowNotifications");
                case "StartupAndFinish":
                    return () =>
                    {
                        s.Sounds.ResetToDefault("Enabled", "CountdownSound", "ClickSound", "PenSound");
                        s.UI.ResetToDefault("AfterRecording");
                    };
                case "Timing":
                    return () => s.ResetToDefault("PreStartCountdown", "CountdownEnabled", "Duration");
                case "LongRecording":
                    return () => s.Video.ResetToDefault("SegmentEnabled", "SegmentMinutes", "SegmentMerge", "RemuxToStandardMp4");
                case "Advanced":
                    return () =>
                    {
                        s.Video.FpsLimit = true;
                        s.Elapsed.ResetToDefault("Display");
                        s.WindowsSettings.ResetToDefault("UseGdi");
                    };
                case "Quality":
                    return () => s.Audio.ResetToDefault("Quality", "SeparateFilePerSource");
                case "MousePointer":
                    return () =>
                    {
                        s.ResetToDefault("IncludeCursor");
                        s.MousePointerOverlay.ResetToDefault("Display", "Radius");
                        s.MousePointerOverlay.Color = System.Drawing.Color.FromArgb(200, 239, 108, 0);
                    };
                case "MouseClicks":
                    return () => s.Clicks.ResetToDefault("Display", "LiveFeedback", "Color", "RightClickColor", "Radius");
                case "Keystrokes":
                    return () => s.Keystrokes.ResetToDefault("Display", "FontSize", "FontColor", "BackgroundColor", "Timeout", "SeparateTextFile");
                case "TextWatermark":
                    return () => s.Watermark.ResetToDefault("TextEnabled", "Text", "FontSize", "TextColor", "TextBackground");
                case "ImageWatermark":
                    return () => s.Watermark.ResetToDefault("ImageEnabled", "ImagePath", "ImageWidth");
                case "PositionAndOpacity":
                    return () => s.Watermark.ResetToDefault("Position", "Margin", "Opacity");
                case "WebcamOverlay":
                    return () =>
                    {
                        s.WebcamOverlay.ResetToDefault("XLoc", "YLoc", "Scale", "Opacity", "SeparateFile");
                        // The corner picker is resynced to the restored location.
                        SelectWebcamCorner();
                    };
                default:
                    return null;
            }
        }

        #endregion
    }
}
