/*
 * Backs the main shell window: it offers the capture source providers in a fixed order, lists the
 * writer kinds, follows the selected source through VideoSourcesViewModel, and turns the
 * recent-items collection into a filtered, searched, paged and date-grouped list. Changes to the
 * items, search text, filter, page or date all end in RebuildRecent. It recomputes the matches,
 * clamps the page, updates the bound page collection in place and refreshes the pager and the
 * dependent properties. Collection changes and selection changes are batched through the WPF
 * dispatcher, so a burst of them causes one update. It also hosts the per-item and multi-selection
 * commands, hotkey display text and language switching.
 */
using EasyScreenRecorder.Hotkeys;
using EasyScreenRecorder.Loc;
using EasyScreenRecorder.Models;
using EasyScreenRecorder.Video;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.VisualBasic.FileIO;

namespace EasyScreenRecorder.ViewModels
{
    public class ShellViewModel : NotifyPropertyChanged
    {
        private readonly VideoSourcesViewModel _videoSources;
        private readonly RecentViewModel _recent;
        private readonly IMessageProvider _messageProvider;
        private readonly IClipboardService _clipboard;
        private readonly IImagingSystem _imagingSystem;
        private readonly HotKeyManager _hotKeyManager;

        public Settings Settings { get; }

        /// <summary>
        /// Holds only the items of the current page, and RecentView is built over it.
        /// SyncRecentPage edits it in place and never replaces it, so the view and its grouping
        /// stay attached.
        /// </summary>
        private readonly ObservableCollection<IRecentItem> _recentPage = new ObservableCollection<IRecentItem>();
        /// <summary>
        /// Its Now is set on every rebuild, so grouping is computed against the time of the latest
        /// rebuild.
        /// </summary>
        private readonly RecentDateGroupDescription _recentGroups = new RecentDateGroupDescription();
        /// <summary>
        /// Date of the last rebuild. It starts as default(DateTime), so the first RebuildRecent
        /// always treats the day as changed.
        /// </summary>
        private DateTime _recentGroupDay;
        /// <summary>
        /// Every item that passes the type filter and the search, across all pages; counts and page
        /// math are based on it.
        /// </summary>
        private List<IRecentItem> _recentMatches = new List<IRecentItem>();
        private string _recentFilter = string.Empty;
        private string _recentSearch = string.Empty;
        /// <summary>
        /// The page number starts at 1, and RebuildRecent clamps it to the range of the current
        /// matches.
        /// </summary>
        private int _recentPageNumber = 1;
        /// <summary>
        /// Set while a rebuild is queued on the dispatcher. RebuildRecent clears it, so a queued
        /// callback that runs after a direct rebuild does nothing.
        /// </summary>
        private bool _recentRefreshPending;
        /// <summary>
        /// Batches bursts of IsSelected changes into one queued selection-state notification.
        /// </summary>
        private bool _selectionChangePending;

        public ShellViewModel(VideoSourcesViewModel VideoSources, RecentViewModel Recent, Settings Settings,
            IMessageProvider MessageProvider, IClipboardService Clipboard, IImagingSystem ImagingSystem,
            HotKeyManager HotKeyManager, VideoWritersViewModel VideoWriters)
        {
            _hotKeyManager = HotKeyManager;
            // Writers are excluded by runtime type name, so a provider class under any other name
            // would stay in the list.
            WriterKinds = VideoWriters.VideoWriterProviders.Where(p => p.GetType().Name != "VfwVideoWriterProvider" && p.GetType().Name != "External").ToList();
            this._videoSources = VideoSources;
            this._recent = Recent;
            this.Settings = Settings;
            this._messageProvider = MessageProvider;
            this._clipboard = Clipboard;
            this._imagingSystem = ImagingSystem;
            // OrderOfSource puts unlisted providers last, and OrderBy is stable, so those keep
            // their original relative order.
            Sources = VideoSources.VideoSources.OrderBy(OrderOfSource).ToList();

            foreach (var src in Sources)
                if (src is INotifyPropertyChanged i)
                    i.PropertyChanged += (s, e) => RaiseTargetState();
            // Only a change of the selected kind is forwarded; other properties of
            // VideoSourcesViewModel are ignored here.
            _videoSources.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VideoSourcesViewModel.SelectedVideoSourceKind))
                {
                    RaisePropertyChanged(nameof(SelectedSource));
                    RaisePropertyChanged(nameof(CanReselect));
                    RaiseTargetState();
                }
            };
            LanguageManager.Instance.LanguageChanged += culture => RaiseTargetState();

            // The grouped view is created before the first RebuildRecent, so the first page
            // already lands in a grouped view.
            RecentView = new ListCollectionView(_recentPage);
            RecentView.GroupDescriptions.Add(_recentGroups);
            // Prev and Next start disabled; RebuildRecentPager enables them once the page count is
            // known.
            PrevRecentPageCommand = new DelegateCommand(() => GoToRecentPage(_recentPageNumber - 1), canExecute: false);
            NextRecentPageCommand = new DelegateCommand(() => GoToRecentPage(_recentPageNumber + 1), canExecute: false);
            // Accepts an int, or any value whose ToString parses as one, such as a string "3" from
            // a XAML parameter; null, non-numeric, zero and negative values are ignored.
            GoToRecentPageCommand = new DelegateCommand(page =>
            {
                int number;
                if (page is int value)
                    number = value;
                else if (page == null || !int.TryParse(page.ToString(), out number))
                    return;
                if (number > 0)
                    GoToRecentPage(number);
            });
            ClearRecentSearchCommand = new DelegateCommand(() => RecentSearch = string.Empty);
            // Handlers are hooked on added items and unhooked from removed ones, then a rebuild is
            // queued rather than run for each change.
            Recent.Items.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (var item in e.NewItems.OfType<INotifyPropertyChanged>())
                        item.PropertyChanged += OnRecentItemPropertyChanged;
                if (e.OldItems != null)
                    foreach (var item in e.OldItems.OfType<INotifyPropertyChanged>())
                        item.PropertyChanged -= OnRecentItemPropertyChanged;
                ScheduleRecentRebuild();
            };
            // Items present before construction are never reported by CollectionChanged, so they
            // are hooked here.
            foreach (var item in Recent.Items.OfType<INotifyPropertyChanged>())
                item.PropertyChanged += OnRecentItemPropertyChanged;
            RebuildRecent();
            // Text properties are raised again in the new language, and RecentView.Refresh
            // recomputes the groups so their headers follow the new culture.
            LanguageManager.Instance.LanguageChanged += _ =>
            {
                RaisePropertyChanged(nameof(RecentSelectionText));
                RaisePropertyChanged(nameof(RecentNoResultsText));
                RaisePropertyChanged(nameof(RecentPageText));
                RaisePropertyChanged(nameof(CaptureToolbarToolTip));
                RecentView.Refresh();
            };

            // Asks the current provider to run its selection again, for example to pick a new
            // window or region, then refreshes the target text.
            ReselectCommand = new DelegateCommand(() =>
            {
                SelectedSource?.OnSelect();
                RaiseTargetState();
            });
            // Any non-string parameter reaches ShowSection as null.
            OpenSettingsCommand = new DelegateCommand(section => Views.SettingsWindow.ShowSection(section as string));
            OpenRecentCommand = new DelegateCommand(it =>
            {
                if (it is IRecentItem item)
                    item.ClickCommand?.ExecuteIfCan();
            });
            ShowInFolderCommand = new DelegateCommand(it => ShowInFolder(it as FileRecentItem));
            CopyPathCommand = new DelegateCommand(it => CopyPath(it as IRecentItem));
            // The single item is wrapped in an array; a parameter that is not a FileRecentItem
            // produces an array holding one null.
            CopyFileCommand = new DelegateCommand(it => CopyFiles(new[] { it as FileRecentItem }));
            CopySelectedFilesCommand = new DelegateCommand(() => CopyFiles(SelectedRecentItems));
            RemoveSelectedRecentCommand = new DelegateCommand(RemoveSelected);
            DeleteSelectedRecentCommand = new DelegateCommand(DeleteSelected);
            ClearRecentSelectionCommand = new DelegateCommand(ClearRecentSelection);
            CopyImageCommand = new DelegateCommand(it => CopyImage(it as FileRecentItem));
            EditImageCommand = new DelegateCommand(it =>
            {
                if (it is FileRecentItem item)
                    ServiceProvider.Get<IMainWindow>().EditImage(item.FileName);
            });
            PinImageCommand = new DelegateCommand(it =>
            {
                if (it is FileRecentItem item)
                    Views.Editor.PinWindow.Pin(item.FileName);
            });
            TrimCommand = new DelegateCommand(it =>
            {
                if (it is FileRecentItem item)
                    Views.TrimmerWindow.Open(item.FileName);
            });
            ToGifCommand = new DelegateCommand(it =>
            {
                if (it is FileRecentItem item)
                    Views.ConvertWindow.Open(item.FileName, "Gif");
            });
            CompressCommand = new DelegateCommand(it =>
            {
                if (it is FileRecentItem item)
                    Views.ConvertWindow.Open(item.FileName, "Compress");
            });
            ExtractAudioCommand = new DelegateCommand(it =>
            {
                if (it is FileRecentItem item)
                    Views.ConvertWindow.Open(item.FileName, "ExtractAudio");
            });
            RemoveRecentCommand = new DelegateCommand(it =>
            {
                if (it is IRecentItem item)
                    item.RemoveCommand?.ExecuteIfCan();
            });
            DeleteRecentCommand = new DelegateCommand(it => DeleteFile(it as FileRecentItem));
            ClearRecentCommand = new DelegateCommand(ClearAll);
            // The parameter is matched against the culture Name; unknown or non-string values
            // leave the language unchanged.
            SetLanguageCommand = new DelegateCommand(culture =>
            {
                var info = LanguageManager.Instance.AvailableCultures.FirstOrDefault(c => c.Name == culture as string);
                if (info != null)
                    LanguageManager.Instance.CurrentCulture = info;
            });
            // Only non-blank strings are launched.
            OpenUrlCommand = new DelegateCommand(url =>
            {
                if (url is string s && !string.IsNullOrWhiteSpace(s))
                    ServiceProvider.LaunchFile(new ProcessStartInfo(s));
            });
        }

        public IReadOnlyList<IVideoSourceProvider> Sources { get; }

        /// <summary>The available video writer providers.</summary>
        public IReadOnlyList<IVideoWriterProvider> WriterKinds { get; }

        /// <summary>
        /// The setter raises nothing here; notification arrives through the constructor's
        /// subscription to SelectedVideoSourceKind.
        /// </summary>
        public IVideoSourceProvider SelectedSource
        {
            get => _videoSources.SelectedVideoSourceKind;
            set => _videoSources.SelectedVideoSourceKind = value;
        }

        /// <summary>Name of the selected source provider.</summary>
        public string SelectedSourceTitle => SourceKindNameConverter.GetName(SelectedSource);

        /// <summary>Name of the current capture target.</summary>
        public string SelectedTargetName
        {
            get
            {
                // Full screen, none and region map to fixed localized labels. Other providers show
                // their source's Name, or a generic label when there is no source or the name is
                // blank.
                switch (SelectedSource)
                {
                    case FullScreenSourceProvider _:
                        return Tr.Get("txtFullScreenDisplay");
                    case NoVideoSourceProvider _:
                        return Tr.Get("txtNone");
                    case RegionSourceProvider _:
                        return Tr.Get("txtRegion");
                    default:
                        var name = SelectedSource?.Source?.Name;
                        return string.IsNullOrWhiteSpace(name) ? Tr.Get("txtCaptureSource") : name;
                }
            }
        }

        /// <summary>
        /// True only for window, screen and region providers.
        /// </summary>
        public bool CanReselect => SelectedSource is WindowSourceProvider || SelectedSource is ScreenSourceProvider || SelectedSource is RegionSourceProvider;

        /// <summary>Re-evaluates which target row is shown.</summary>
        private void RaiseTargetState()
        {
            RaisePropertyChanged(nameof(SelectedTargetName));
            RaisePropertyChanged(nameof(CanReselect));
            RaisePropertyChanged(nameof(SelectedSourceTitle));
        }

        public ICommand ReselectCommand { get; }

        public ListCollectionView RecentView { get; }
        public int RecentCount => _recentMatches.Count;
        /// <summary>
        /// Counts all recent items, whatever the filter or search, whereas HasRecentResults counts
        /// only matches.
        /// </summary>
        public bool HasRecent => _recent.Items.Count > 0;
        public bool HasRecentResults => _recentMatches.Count > 0;
        /// <summary>
        /// Separates an empty history, which shows no message, from a filter or search that matches
        /// nothing.
        /// </summary>
        public bool ShowRecentNoResults => HasRecent && !HasRecentResults;
        /// <summary>
        /// The search text is trimmed before it is put into the message.
        /// </summary>
        public string RecentNoResultsText => IsRecentSearching ? Tr.Format("txtRecentNoSearchResults", RecentSearch.Trim()) : Tr.Get("txtRecentNoResults");

        public string RecentFilter
        {
            get => _recentFilter;
            // Set returns true only when the value differs, so assigning the same filter causes no
            // rebuild.
            set { if (Set(ref _recentFilter, value)) RebuildRecentSoon(); }
        }

        public string RecentSearch
        {
            get => _recentSearch;
            set
            {
                // Null becomes empty, so the Length and whitespace checks on _recentSearch never
                // see null.
                if (Set(ref _recentSearch, value ?? string.Empty))
                {
                    RaisePropertyChanged(nameof(IsRecentSearching));
                    RebuildRecentSoon();
                }
            }
        }

        public bool IsRecentSearching => !string.IsNullOrWhiteSpace(RecentSearch);
        public ICommand ClearRecentSearchCommand { get; }

        /// <summary>
        /// The filter values are localization keys; any other value, including empty, means no type
        /// filter.
        /// </summary>
        private RecentFileType? RecentFilterType => RecentFilter switch
        {
            "txtFilterVideo" => RecentFileType.Video,
            "txtFilterImage" => RecentFileType.Image,
            "txtFilterOther" => RecentFileType.Other,
            _ => null
        };

        /// <summary>
        /// Runs synchronously despite its name. It clears the selection, resets to page 1 and
        /// rebuilds. RebuildRecent compares against the number that was already reset, so this
        /// method raises RecentPageChanged itself when the page really moved.
        /// </summary>
        private void RebuildRecentSoon()
        {
            ClearRecentSelection();
            var pageChanged = _recentPageNumber != 1;
            _recentPageNumber = 1;
            RebuildRecent();
            if (pageChanged)
                RecentPageChanged?.Invoke();
        }

        public int RecentPage => _recentPageNumber;
        /// <summary>
        /// The page size of 50 also appears in GoToRecentPage and RebuildRecent; all three must
        /// agree.
        /// </summary>
        public int RecentPageCount => RecentListQuery.PageCount(_recentMatches.Count, 50);
        public bool HasRecentPages => RecentPageCount > 1;
        public string RecentPageText => Tr.Format("txtPageStatus", RecentPage, RecentPageCount);
        public ObservableCollection<RecentPagerSlot> RecentPagerSlots { get; } = new ObservableCollection<RecentPagerSlot>();
        public DelegateCommand PrevRecentPageCommand { get; }
        public DelegateCommand NextRecentPageCommand { get; }
        public ICommand GoToRecentPageCommand { get; }
        /// <summary>
        /// Raised only after the page number has actually changed, once the page contents and
        /// properties are up to date.
        /// </summary>
        public event Action RecentPageChanged;

        public void GoToRecentPage(int Page)
        {
            // Clamps the request against the match count. A request for the current page returns
            // early and keeps the selection.
            Page = RecentListQuery.ClampPage(Page, _recentMatches.Count, 50);
            if (Page == _recentPageNumber) return;
            ClearRecentSelection();
            _recentPageNumber = Page;
            RebuildRecent();
            RecentPageChanged?.Invoke();
        }

        /// <summary>
        /// With no Application, as in tests, the rebuild runs at once. Otherwise only the first
        /// request queues a rebuild at DataBind priority, and later ones are dropped until it runs.
        /// </summary>
        private void ScheduleRecentRebuild()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) { RebuildRecent(); return; }
            if (_recentRefreshPending) return;
            _recentRefreshPending = true;
            dispatcher.BeginInvoke(new Action(RebuildPendingRecent), DispatcherPriority.DataBind);
        }

        private void RebuildPendingRecent()
        {
            // A direct RebuildRecent may have run since queuing and cleared the flag; in that case
            // nothing is rebuilt again.
            if (_recentRefreshPending)
                RebuildRecent();
        }

        /// <summary>Rebuilds the recent list when the date has changed.</summary>
        public void RefreshRecentIfDayChanged()
        {
            // Cheap to call often: nothing is queued unless the date has moved since the last
            // rebuild.
            if (_recentGroupDay != DateTime.Today) ScheduleRecentRebuild();
        }

        private void RebuildRecent()
        {
            _recentRefreshPending = false;
            // When the history empties during a search, the search is cleared through the field,
            // not the setter, to avoid a nested RebuildRecentSoon. The two notifications are then
            // raised by hand.
            if (_recent.Items.Count == 0 && _recentSearch.Length > 0)
            {
                _recentSearch = string.Empty;
                RaisePropertyChanged(nameof(RecentSearch));
                RaisePropertyChanged(nameof(IsRecentSearching));
            }
            // The filter runs before the clamp because a shrinking match list can leave the
            // current page past the end.
            _recentMatches = RecentListQuery.Filter(_recent.Items, RecentFilterType, _recentSearch);
            var page = RecentListQuery.ClampPage(_recentPageNumber, _recentMatches.Count, 50);
            var currentPageChanged = page != _recentPageNumber;
            // A forced page move clears the selection, because the selected items leave the
            // visible page.
            if (currentPageChanged) { ClearRecentSelection(); _recentPageNumber = page; }
            // Read before the update. When the date has changed, Refresh is needed because items
            // that stay on the page keep their old group otherwise.
            var dayChanged = _recentGroupDay != DateTime.Today;
            _recentGroupDay = DateTime.Today;
            _recentGroups.Now = DateTime.Now;
            SyncRecentPage(RecentListQuery.GetPage(_recentMatches, page, 50));
            if (dayChanged) RecentView.Refresh();
            RebuildRecentPager();
            RaisePropertyChanged(nameof(RecentCount));
            RaisePropertyChanged(nameof(HasRecent));
            RaisePropertyChanged(nameof(HasRecentResults));
            RaisePropertyChanged(nameof(ShowRecentNoResults));
            RaisePropertyChanged(nameof(RecentNoResultsText));
            RaisePropertyChanged(nameof(ShowRecentFilters));
            RaiseRecentSelectionState();
            // The event fires last, so listeners see the final page and properties.
            if (currentPageChanged) RecentPageChanged?.Invoke();
        }

        /// <summary>
        /// Removes unwanted items from the end backwards, so the indexes still to be checked stay
        /// valid. A removed item is deselected, so it does not return selected when shown again.
        /// </summary>
        private void SyncRecentPage(IReadOnlyList<IRecentItem> desired)
        {
            var desiredSet = new HashSet<IRecentItem>(desired);
            for (var i = _recentPage.Count - 1; i >= 0; i--)
                if (!desiredSet.Contains(_recentPage[i]))
                {
                    if (_recentPage[i] is FileRecentItem item && item.IsSelected) item.IsSelected = false;
                    _recentPage.RemoveAt(i);
                }
            // For each desired position the right item is moved from later in the collection or
            // inserted. Example: page [A,B,C] and desired [C,A,B] gives Move(2,0), resulting in
            // [C,A,B]. Kept items stay the same instances, so their bindings survive.
            for (var i = 0; i < desired.Count; i++)
                if (i >= _recentPage.Count || !ReferenceEquals(_recentPage[i], desired[i]))
                {
                    var existing = -1;
                    for (var j = i + 1; j < _recentPage.Count; j++)
                        if (ReferenceEquals(_recentPage[j], desired[i])) { existing = j; break; }
                    if (existing >= 0) _recentPage.Move(existing, i);
                    else _recentPage.Insert(i, desired[i]);
                }
        }

        /// <summary>
        /// Reuses the slot objects, removing extra slots from the end or adding missing ones, then
        /// sets each slot's number and current flag. Prev is enabled above page 1 and Next below
        /// the last page.
        /// </summary>
        private void RebuildRecentPager()
        {
            var count = RecentPageCount;
            var numbers = RecentListQuery.PagerSlots(_recentPageNumber, count);
            while (RecentPagerSlots.Count > numbers.Count)
                RecentPagerSlots.RemoveAt(RecentPagerSlots.Count - 1);
            while (RecentPagerSlots.Count < numbers.Count)
                RecentPagerSlots.Add(new RecentPagerSlot());
            for (var i = 0; i < numbers.Count; i++)
            {
                RecentPagerSlots[i].Number = numbers[i];
                RecentPagerSlots[i].IsCurrent = numbers[i] == _recentPageNumber;
            }
            PrevRecentPageCommand.RaiseCanExecuteChanged(_recentPageNumber > 1);
            NextRecentPageCommand.RaiseCanExecuteChanged(_recentPageNumber < count);
            RaisePropertyChanged(nameof(RecentPage));
            RaisePropertyChanged(nameof(RecentPageCount));
            RaisePropertyChanged(nameof(RecentPageText));
            RaisePropertyChanged(nameof(HasRecentPages));
        }

        public ICommand OpenRecentCommand { get; }
        public ICommand ShowInFolderCommand { get; }
        public ICommand CopyPathCommand { get; }
        public ICommand CopyFileCommand { get; }
        public ICommand CopyImageCommand { get; }
        public ICommand EditImageCommand { get; }
        public ICommand PinImageCommand { get; }
        public ICommand TrimCommand { get; }
        public ICommand ToGifCommand { get; }
        public ICommand CompressCommand { get; }
        public ICommand ExtractAudioCommand { get; }
        public ICommand RemoveRecentCommand { get; }
        public ICommand DeleteRecentCommand { get; }
        public ICommand ClearRecentCommand { get; }

        /// <summary>
        /// An existing file is shown selected in Explorer. A missing file opens its folder if that
        /// exists, and otherwise nothing happens. Paths are quoted so spaces survive, and failures
        /// are only traced.
        /// </summary>
        private static void ShowInFolder(FileRecentItem item)
        {
            if (item == null) return;
            try
            {
                if (File.Exists(item.FileName))
                    Process.Start("explorer.exe", "/select, \"" + item.FileName + "\"");
                else
                {
                    var folder = Path.GetDirectoryName(item.FileName);
                    if (Directory.Exists(folder))
                        Process.Start("explorer.exe", "\"" + folder + "\"");
                }
            }
            catch (Exception ex)
            {
                Trace.TraceWarning($"ShowInFolder failed: {ex}");
            }
        }

        /// <summary>
        /// Only file items have a path to copy; other recent items are ignored.
        /// </summary>
        private static void CopyPath(IRecentItem item)
        {
            if (item is FileRecentItem file)
                file.FileName.WriteToClipboard();
        }

        /// <summary>
        /// A missing file gets its own message before loading. The bitmap is disposed once the
        /// clipboard call returns, and any load or clipboard error is shown.
        /// </summary>
        private void CopyImage(FileRecentItem item)
        {
            if (item == null) return;
            if (!File.Exists(item.FileName))
            {
                _messageProvider.ShowError(Tr.Get("txtFileNoLongerExists"));
                return;
            }
            try
            {
                using var bmp = _imagingSystem.LoadBitmap(item.FileName);
                _clipboard.SetImage(bmp);
            }
            catch (Exception ex)
            {
                _messageProvider.ShowException(ex, Tr.Get("txtCopyToClipboardError"));
            }
        }

        /// <summary>
        /// The confirmation appears only when the file exists; a missing file is just removed from
        /// the list. The file goes to the recycle bin. A cancel or an error returns early, so the
        /// item stays listed.
        /// </summary>
        private void DeleteFile(FileRecentItem item)
        {
            if (item == null) return;
            if (File.Exists(item.FileName))
            {
                if (!_messageProvider.ShowYesNo(Tr.Format("txtConfirmDeleteFile", Path.GetFileName(item.FileName)), Tr.Get("txtConfirm"))) return;
                try
                {
                    FileSystem.DeleteFile(item.FileName, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _messageProvider.ShowException(ex, Tr.Get("txtDeleteError"));
                    return;
                }
            }
            item.RemoveCommand.ExecuteIfCan();
        }

        /// <summary>
        /// Does nothing on an empty history. The confirmation shows the total item count, and the
        /// selection is cleared first so no item is left marked selected.
        /// </summary>
        private void ClearAll()
        {
            if (!HasRecent) return;
            if (_messageProvider.ShowYesNo(Tr.Format("txtConfirmClearRecent", _recent.Items.Count), Tr.Get("txtConfirm")))
            {
                ClearRecentSelection();
                _recent.ClearCommand.ExecuteIfCan();
            }
        }

        /// <summary>
        /// When no paths come back, an error is shown only if at least one item is non-null and not
        /// still saving. Items still being written fail without a message.
        /// </summary>
        private void CopyFiles(IEnumerable<FileRecentItem> files)
        {
            var paths = RecentFileTransfer.GetFiles(files);
            if (paths.Length == 0)
            {
                if (files?.Any(f => f != null && !f.IsSaving) == true)
                    _messageProvider.ShowError(Tr.Get("txtFileNoLongerExists"));
                return;
            }
            if (!RecentFileTransfer.CopyToClipboard(paths))
                _messageProvider.ShowError(Tr.Get("txtCopyToClipboardError"));
        }
        /// <summary>
        /// Only items on the current page count, and each read builds a new list.
        /// </summary>
        public IReadOnlyList<FileRecentItem> SelectedRecentItems => _recentPage.OfType<FileRecentItem>().Where(f => f.IsSelected).ToList();
        public int SelectedRecentCount => SelectedRecentItems.Count;
        public bool HasRecentSelection => SelectedRecentCount > 0;
        public string RecentSelectionText => Tr.Format("txtSelectedItems", SelectedRecentCount);
        /// <summary>
        /// The filter bar is hidden while items are selected and also when the history is empty.
        /// </summary>
        public bool ShowRecentFilters => HasRecent && !HasRecentSelection;
        public ICommand CopySelectedFilesCommand { get; }
        public ICommand RemoveSelectedRecentCommand { get; }
        public ICommand DeleteSelectedRecentCommand { get; }
        public ICommand ClearRecentSelectionCommand { get; }

        private void OnRecentItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A file name change matters only while a search is active, because it can change
            // which items match.
            if (e.PropertyName == nameof(FileRecentItem.FileName) && IsRecentSearching) { ScheduleRecentRebuild(); return; }
            if (e.PropertyName != nameof(FileRecentItem.IsSelected)) return;
            // Many IsSelected changes, such as select-all, collapse into one notification queued
            // at Background priority.
            if (_selectionChangePending) return;
            _selectionChangePending = true;
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                _selectionChangePending = false;
                RaiseRecentSelectionState();
            }), DispatcherPriority.Background);
        }

        private void RaiseRecentSelectionState()
        {
            RaisePropertyChanged(nameof(SelectedRecentCount));
            RaisePropertyChanged(nameof(HasRecentSelection));
            RaisePropertyChanged(nameof(RecentSelectionText));
            RaisePropertyChanged(nameof(ShowRecentFilters));
        }

        /// <summary>
        /// Walks every recent item, not just the current page, so items on other pages are also
        /// deselected.
        /// </summary>
        public void ClearRecentSelection()
        {
            foreach (var item in _recent.Items.OfType<FileRecentItem>())
                if (item.IsSelected) item.IsSelected = false;
        }

        private void RemoveSelected()
        {
            // Items still saving are skipped. Each item is deselected before its own remove
            // command runs.
            foreach (var item in SelectedRecentItems.Where(f => !f.IsSaving).ToList())
            {
                item.IsSelected = false;
                item.RemoveCommand.ExecuteIfCan();
            }
        }

        /// <summary>
        /// One item goes through DeleteFile with its per-file prompt. Several items get one prompt
        /// with the count. The loop stops at the first cancel or error: items already handled stay
        /// removed and the rest stay listed. Missing files are removed without a deletion attempt.
        /// </summary>
        private void DeleteSelected()
        {
            var items = SelectedRecentItems.Where(f => !f.IsSaving).ToList();
            if (items.Count == 0) return;
            if (items.Count == 1)
            {
                DeleteFile(items[0]);
                return;
            }
            if (!_messageProvider.ShowYesNo(Tr.Format("txtConfirmDeleteSelectedFiles", items.Count), Tr.Get("txtConfirmDelete"))) return;
            foreach (var item in items)
            {
                try
                {
                    if (File.Exists(item.FileName))
                        FileSystem.DeleteFile(item.FileName, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _messageProvider.ShowException(ex, Tr.Get("txtDeleteError"));
                    return;
                }
                item.IsSelected = false;
                item.RemoveCommand.ExecuteIfCan();
            }
        }

        /// <summary>
        /// Uses the first active hotkey bound to the service; returns empty when there is none.
        /// </summary>
        private string Hotkey(ServiceName service)
        {
            var shortcut = _hotKeyManager.Hotkeys.FirstOrDefault(i => i.IsActive && i.Service?.ServiceName == service);
            return shortcut?.ToString() ?? string.Empty;
        }

        public string RecordHotkey => Hotkey(ServiceName.RecordService);
        public string PauseHotkey => Hotkey(ServiceName.PauseRecordService);
        public string ScreenShotHotkey => Hotkey(ServiceName.ScreenShotService);
        public string DesktopScreenShotHotkey => Hotkey(ServiceName.DesktopScreenShotService);
        public string CaptureToolbarHotkey
        {
            // With the Print Screen hook active the label is the PrtSc text, followed by " / " and
            // the hotkey when one is assigned; otherwise it is just the hotkey, possibly empty.
            get { var key = Hotkey(ServiceName.CaptureAreaWindow); return PrintScreenHook.IsActive ? (string.IsNullOrEmpty(key) ? Tr.Get("hkPrtScCapture") : Tr.Get("hkPrtScCapture") + " / " + key) : key; }
        }
        /// <summary>
        /// With no shortcut the tooltip is just the button name; otherwise the shortcut is
        /// formatted into it.
        /// </summary>
        public string CaptureToolbarToolTip => string.IsNullOrEmpty(CaptureToolbarHotkey)
            ? Tr.Get("btnNewScreenshot")
            : Tr.Format("txtHotkeyToolTip", Tr.Get("btnNewScreenshot"), CaptureToolbarHotkey);

        /// <summary>
        /// Nothing here watches the hotkey manager, so callers must invoke this after hotkeys
        /// change.
        /// </summary>
        public void RefreshHotkeys()
        {
            RaisePropertyChanged(nameof(RecordHotkey));
            RaisePropertyChanged(nameof(PauseHotkey));
            RaisePropertyChanged(nameof(ScreenShotHotkey));
            RaisePropertyChanged(nameof(DesktopScreenShotHotkey));
            RaisePropertyChanged(nameof(CaptureToolbarHotkey));
            RaisePropertyChanged(nameof(CaptureToolbarToolTip));
        }

        public ICommand OpenSettingsCommand { get; }
        public ICommand SetLanguageCommand { get; }
        public ICommand OpenUrlCommand { get; }
        public IEnumerable<CultureInfo> Cultures => LanguageManager.Instance.AvailableCultures;

        /// <summary>
        /// Display order by runtime type name; the position in this array is the sort key.
        /// </summary>
        private static readonly string[] SourceOrder =
            { "FullScreenSourceProvider", "ScreenSourceProvider", "RegionSourceProvider",
              "WindowSourceProvider", "NoVideoSourceProvider", "GifRecordingSourceProvider",
              "ScrollCaptureSourceProvider", "WebcamSourceProvider" };
        /// <summary>
        /// Unlisted types get int.MaxValue, so they sort after every listed one.
        /// </summary>
        private static int OrderOfSource(IVideoSourceProvider p) { var i = System.Array.IndexOf(SourceOrder, p.GetType().Name); return i >= 0 ? i : int.MaxValue; }
    }
}
