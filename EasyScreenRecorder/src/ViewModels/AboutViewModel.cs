/*
 * Builds the text and link command for an about view. The static constructor reads the version
 * once from ServiceProvider, and each instance prefixes it with StreamableText.v.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;
using EasyScreenRecorder.Loc;
using Reactive.Bindings;

namespace EasyScreenRecorder.ViewModels
{
	public class AboutViewModel : ViewModelBase
	{
		/// <summary>
		/// 外部ブラウザでURLを開くコマンド
		/// </summary>
		public ICommand HyperlinkCommand { get; }
		/// <summary>
		/// アプリケーションのフルバージョン
		/// </summary>
		public static Version Version { get; }

        public string AppVersion { get; }

		static AboutViewModel()
		{
			Version = ServiceProvider.AppVersion;
		}

		/// <summary>
		/// 新しいインスタンスを初期化します
		/// </summary>
		public AboutViewModel(Settings Settings, ILocalizationProvider Loc)
		: base(Settings, Loc)
		{
			AppVersion = StreamableText.v + Version.ToString(3);
			HyperlinkCommand = new ReactiveCommand<string>()
				.WithSubscribe(A =>
				{
					// A blank or whitespace parameter opens nothing. Any launch failure is
					// swallowed, so a bad link just does nothing.
					if (String.IsNullOrWhiteSpace(A)) return;
					try
					{
						ServiceProvider.LaunchFile(new ProcessStartInfo(A));
					}
					catch { } // ignore error
				});
		}
	}
}
