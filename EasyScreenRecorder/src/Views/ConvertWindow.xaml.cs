/*
 * Runs one of three FFmpeg-backed jobs (GIF conversion, compression or audio extraction) on an
 * existing video file and shows its progress. Open checks the file and FFmpeg first, and the
 * constructor then picks the title, description, icon and visible option panel from the mode.
 * Loaded starts a duration lookup. Start_Click reads radio-button tags from the option panels and
 * calls the matching VideoTools method with a progress reporter and a cancellation token. It then
 * adds the output to the recent list and switches the window to its finished state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using EasyScreenRecorder.FFmpeg;
using EasyScreenRecorder.Models;
using Tao.Views;

namespace EasyScreenRecorder.Views
{
	/// <summary>
	/// 视频转换窗口 —— Gif / 压缩 / 音频提取
	/// </summary>
	public partial class ConvertWindow
	{
		/// <summary>转为 GIF</summary>
		public const string ModeGif = "Gif";
		/// <summary>压缩</summary>
		public const string ModeCompress = "Compress";
		/// <summary>提取音频</summary>
		public const string ModeAudio = "Audio";

		private readonly string _filePath;
		private readonly string _mode;
		/// <summary>
		/// Non-null only from the start of a conversion until its finally block; it also serves as
		/// the busy flag that Start, Cancel, Closing and the progress callback check.
		/// </summary>
		private CancellationTokenSource _cts;
		/// <summary>
		/// Set just before each VideoTools call; ShowDone and OpenFolder_Click read it afterwards.
		/// </summary>
		private string _output;
		/// <summary>
		/// Stays null if the duration lookup throws.
		/// </summary>
		private TimeSpan? _duration;

		private ConvertWindow(string FilePath, string Mode)
		{
			_filePath = FilePath;
			_mode = Mode;
			InitializeComponent();

			String TitleKey, DescKey, IconKey;
			switch (Mode)
			{
				case ModeGif:
					TitleKey = "ToGif";
					DescKey = "ToGifDesc";
					IconKey = "Icon.ImagePlay";
					PanelGif.Visibility = Visibility.Visible;
					break;
				case ModeCompress:
					TitleKey = "CompressVideo";
					DescKey = "CompressVideoDesc";
					IconKey = "Icon.Shrink";
					PanelCompress.Visibility = Visibility.Visible;
					break;
				// Any mode other than Gif or Compress, including an unknown string, is set up as
				// audio extraction.
				default:
					TitleKey = "ExtractAudio";
					DescKey = "ExtractAudioDesc";
					IconKey = "Icon.Music";
					TxtAudioInfo.Visibility = Visibility.Visible;
					break;
			}
			Title = TxtTitle.Text = Tr.Get(TitleKey);
			TxtDescription.Text = Tr.Get(DescKey);
			// FindResource throws if the icon key is not in any reachable resource dictionary.
			IconMode.Data = (System.Windows.Media.Geometry) FindResource(IconKey);

			TxtFileName.Text = Path.GetFileName(FilePath);
			TxtFileName.ToolTip = FilePath;
			// Shows the size only at first; LoadInfoAsync later puts the duration in front once it
			// is known.
			TxtFileInfo.Text = FormatSize(GetFileSize(FilePath));

			// The duration lookup starts after the window has loaded, and LoadInfoAsync swallows
			// its exceptions.
			Loaded += async (S, E) => await LoadInfoAsync();
			Closing += Window_Closing;
		}

		/// <summary>打开转换窗口</summary>
		/// <param name="FilePath">原视频文件路径</param>
		/// <param name="Mode">模式</param>
		public static void Open(String FilePath, String Mode)
		{
			// Checked before FFmpeg availability, so a missing file is reported even when FFmpeg
			// is also absent.
			if (String.IsNullOrWhiteSpace(FilePath) || !File.Exists(FilePath))
			{
				ServiceProvider.MessageProvider.ShowError(Tr.Get("FileMissing"));
				return;
			}
			if (!FFmpegService.FFmpegExists)
			{
				ServiceProvider.Get<IFFmpegViewsProvider>().ShowUnavailable();
				return;
			}
			new ConvertWindow(FilePath, Mode).ShowAndFocus();
		}

		/// <summary>读取源视频时长并显示</summary>
		private async System.Threading.Tasks.Task LoadInfoAsync()
		{
			try
			{
				_duration = await VideoTools.GetDurationAsync(_filePath);
			}
			catch
			{
				// A failed lookup keeps the size-only text and the default hint colour; conversion
				// can still be started.
				return;
			}
			if (_duration is { } D)
			{
				TxtFileInfo.Text = VideoTools.FormatTime(D) + "  ·  " + FormatSize(GetFileSize(_filePath));
				// A 45 s source turns the GIF hint to the warning brush; a source of exactly 30 s
				// does not.
				if (_mode == ModeGif && D.TotalSeconds > 30)
				{
					TxtGifHint.Foreground = (System.Windows.Media.Brush) FindResource("Brush.Warning");
				}
			}
		}

		/// <summary>开始转换</summary>
		private async void Start_Click(Object Sender, RoutedEventArgs E)
		{
			// A second click while a conversion runs does nothing.
			if (_cts is not null) { return; }
			_cts = new CancellationTokenSource();
			SetBusy(true);

			// Built on the UI thread, so Progress<T> posts each report back to it. P is a
			// fraction: 0.427 sets the bar to 42.7 and the text to "42%".
			IProgress<Double> Progress = new Progress<Double>(P =>
			{
				// Reports that arrive after the finally block cleared _cts are dropped, so they
				// cannot overwrite the finished or cancelled display.
				if (_cts is null) { return; }
				BarProgress.Value = P * 100;
				TxtPercent.Text = $"{(Int32) (P * 100)}%";
				TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
				TaskbarItemInfo.ProgressValue = P;
			});

			try
			{
				switch (_mode)
				{
					case ModeGif:
						_output = VideoTools.GetGifOutputPath(_filePath);
						// Falls back to 15 fps and 640 px when no radio in a group is checked or
						// its tag is not an integer.
						await VideoTools.ConvertToGifAsync(_filePath, _output,
							GetChecked(PanelGif, "GifFps", 15), GetChecked(PanelGif, "GifWidth", 640),
							Progress, _cts.Token);
						break;
					case ModeCompress:
						_output = VideoTools.GetCompressOutputPath(_filePath);
						// A missing or unparsable quality tag falls back to Medium.
						CompressQuality Q = Enum.TryParse(GetCheckedTag(PanelCompress, "CompressQuality"),
							out CompressQuality Parsed) ? Parsed : CompressQuality.Medium;
						await VideoTools.CompressAsync(_filePath, _output, Q,
							GetChecked(PanelCompress, "CompressHeight", 0), Progress, _cts.Token);
						break;
					default:
						_output = VideoTools.GetAudioOutputPath(_filePath);
						await VideoTools.ExtractAudioAsync(_filePath, _output, Progress, _cts.Token);
						break;
				}

				RecentFileType Type = _mode == ModeGif ? RecentFileType.Gif
					: _mode == ModeCompress ? RecentFileType.CompressedVideo
					: RecentFileType.Audio;
				ServiceProvider.Get<IRecentList>().Add(new FileRecentItem(_output, Type));
				ShowDone();
			}
			catch (OperationCanceledException)
			{
				SetBusy(false);
				PanelProgress.Visibility = Visibility.Visible;
				TxtStatus.Text = Tr.Get("VideoToolCancelled");
				TxtPercent.Text = "";
				BarProgress.Value = 0;
			}
			catch (VideoToolException Ex) when (Ex.InnerException is null && Ex.Details is null)
			{
				SetBusy(false);
				PanelProgress.Visibility = Visibility.Collapsed;
				ServiceProvider.MessageProvider.ShowError(Ex.Message);
			}
			catch (Exception Ex)
			{
				SetBusy(false);
				PanelProgress.Visibility = Visibility.Collapsed;
				ErrorWindow.ShowError(Ex, Tr.Get("VideoToolFailed"));
			}
			finally
			{
				// Runs after every outcome, so _cts is null again and Cancel goes back to closing
				// the window.
				_cts?.Dispose();
				_cts = null;
				TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.None;
			}
		}

		/// <summary>取消 / 关闭</summary>
		private void Cancel_Click(Object Sender, RoutedEventArgs E)
		{
			// While converting, the button only requests cancellation; Start_Click's catch then
			// resets the controls.
			if (_cts is not null)
			{
				_cts.Cancel();
				return;
			}
			Close();
		}

		private void Finish_Click(Object Sender, RoutedEventArgs E)
		{
			Close();
		}

		/// <summary>在资源管理器中定位产物</summary>
		private void OpenFolder_Click(Object Sender, RoutedEventArgs E)
		{
			TrimmerWindow.ShowInExplorer(_output);
		}

		/// <summary>正在转换时询问是否取消</summary>
		private void Window_Closing(Object Sender, System.ComponentModel.CancelEventArgs E)
		{
			// An idle window closes without asking.
			if (_cts is null) { return; }
			MessageWindow Msg = new MessageWindow(Tr.Get("VideoToolConfirmCancel"), Tr.Get("Cancel"),
				Tr.Get("Yes"), Tr.Get("No"), MessageWindow.MessageIcon.Info)
			{
				Owner = this
			};
			Msg.ShowDialog();
			// Button1 cancels the job and lets the close go on; any other result keeps the window
			// open.
			if (Msg.WindowResultButton == MessageWindow.ResultButton.Button1)
			{
				_cts?.Cancel();
			}
			else
			{
				E.Cancel = true;
			}
		}

		/// <summary>忙碌状态，转换中锁定选项</summary>
		private void SetBusy(Boolean Busy)
		{
			// Both panels are toggled whatever the mode; only the visible one has any effect.
			PanelGif.IsEnabled = PanelCompress.IsEnabled = !Busy;
			BtnStart.IsEnabled = !Busy;
			// Hidden in both states; ShowDone is what reveals it.
			BtnOpenFolder.Visibility = Visibility.Collapsed;
			if (Busy)
			{
				PanelProgress.Visibility = Visibility.Visible;
				TxtStatus.Text = Tr.Get("VideoToolProcessing");
				TxtPercent.Text = "0%";
				BarProgress.Value = 0;
			}
		}

		/// <summary>转换完成</summary>
		private void ShowDone()
		{
			BarProgress.Value = 100;
			TxtPercent.Text = "100%";
			String Text = Tr.Format("VideoToolSaved", Path.GetFileName(_output));
			if (_mode == ModeCompress)
			{
				Int64 Original = GetFileSize(_filePath);
				Int64 Compressed = GetFileSize(_output);
				// The size comparison is skipped when either size reads as 0, which GetFileSize
				// returns for missing or unreadable files.
				if (Original > 0 && Compressed > 0)
				{
					Text += "  ·  " + Tr.Format("VideoToolSizeChange", FormatSize(Original), FormatSize(Compressed));
				}
			}
			TxtStatus.Text = Text;
			TxtStatus.ToolTip = _output;
			TxtStatus.Foreground = (System.Windows.Media.Brush) FindResource("Brush.Accent");

			BtnStart.Visibility = Visibility.Collapsed;
			BtnCancel.Visibility = Visibility.Collapsed;
			BtnFinish.Visibility = Visibility.Visible;
			BtnOpenFolder.Visibility = Visibility.Visible;
			// Options stay locked after success, because this path never calls SetBusy(false).
			PanelGif.IsEnabled = PanelCompress.IsEnabled = false;
		}

		#region 工具 ===========================================================

		/// <summary>得到面板里某组被选中的单选按钮的标记</summary>
		private static String GetCheckedTag(System.Windows.Controls.Panel Container, String GroupName)
		{
			// Searches the whole logical subtree, so radios nested inside inner panels are found
			// too.
			System.Windows.Controls.RadioButton Radio = System.Linq.Enumerable.FirstOrDefault(FindRadios(Container),
				R => R.GroupName == GroupName && R.IsChecked == true);
			// Null when no radio in the group is checked or its Tag is not a string.
			return Radio?.Tag as String;
		}

		/// <summary>得到面板里某组被选中的整数标记</summary>
		private static Int32 GetChecked(System.Windows.Controls.Panel Container, String GroupName, Int32 Default)
		{
			return Int32.TryParse(GetCheckedTag(Container, GroupName), out Int32 Value) ? Value : Default;
		}

		/// <summary>找出逻辑树下所有单选按钮</summary>
		private static System.Collections.Generic.IEnumerable<System.Windows.Controls.RadioButton> FindRadios(DependencyObject Root)
		{
			// Depth-first; children that are not DependencyObjects, such as plain strings, are
			// skipped by OfType.
			foreach (DependencyObject Child in LogicalTreeHelper.GetChildren(Root).OfType<DependencyObject>())
			{
				if (Child is System.Windows.Controls.RadioButton Radio)
				{
					yield return Radio;
				}
				foreach (System.Windows.Controls.RadioButton Sub in FindRadios(Child))
				{
					yield return Sub;
				}
			}
		}

		/// <summary>得到文件大小</summary>
		private static Int64 GetFileSize(String Path)
		{
			try
			{
				// Returns 0 for a missing path and for any exception while reading the length.
				return File.Exists(Path) ? new FileInfo(Path).Length : 0;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>把字节数转为更易读的短文本</summary>
		private static String FormatSize(Int64 Bytes)
		{
			// 1,610,612,736 bytes gives "1.5 GB"; 5,767,168 gives "5.5 MB"; 300 bytes and 0 bytes
			// both give "1 KB" because of the Math.Max floor.
			if (Bytes >= 1024 * 1024 * 1024L)
			{
				return $"{Bytes / (1024.0 * 1024 * 1024):0.##} GB";
			}
			if (Bytes >= 1024 * 1024L)
			{
				return $"{Bytes / (1024.0 * 1024):0.#} MB";
			}
			return $"{Math.Max(1, Bytes / 1024.0):0} KB";
		}
		#endregion
	}
}
