/*
 * Shows user-facing dialogs: error messages and yes/no questions run as modal message windows on
 * the WPF dispatcher, while exceptions go to the error window. Errors and exceptions both play the
 * error sound before anything is shown.
 */
using System;

using EasyScreenRecorder.Audio;
using EasyScreenRecorder.Views;

using Tao.Views;


namespace EasyScreenRecorder.Models
{
    public class MessageProvider : IMessageProvider
    {
        private readonly IAudioPlayer _audioPlayer;

        public MessageProvider(IAudioPlayer AudioPlayer)
        {
            _audioPlayer = AudioPlayer;
        }

        public void ShowError(string Message, string Header = null) =>
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _audioPlayer.Play(SoundKind.Error);
                // A null, empty or whitespace header falls back to the localized ErrorOccurred
                // text; only an Ok button is offered.
                var messageWindow = new MessageWindow(Message, string.IsNullOrWhiteSpace(Header) ? Tr.Get("ErrorOccurred") : Header, Tr.Get(nameof(Tr.Ok)), null, MessageWindow.MessageIcon.Error);
                messageWindow.ShowDialog();
            });

        public void ShowException(Exception Exception, string Message, bool Blocking = false)
        {
            _audioPlayer.Play(SoundKind.Error);
            ErrorWindow.ShowError(Exception, Message, Blocking);
        }

        public bool ShowYesNo(string Message, string Title)
        {
            return
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    var messageWindow = new MessageWindow(Message, Title, Tr.Get(nameof(Tr.Yes)), Tr.Get(nameof(Tr.No)), MessageWindow.MessageIcon.Info);
                    messageWindow.ShowDialog();
                    // Returns true only when the first (Yes) button was chosen; closing the window
                    // any other way yields false.
                    return messageWindow.WindowResultButton == MessageWindow.ResultButton.Button1;
                });
        }
    }
}
