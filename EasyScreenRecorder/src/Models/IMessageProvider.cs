using System;

namespace EasyScreenRecorder.Models
{
    public interface IMessageProvider
    {
        void ShowError(string Message, string Header = null);

        void ShowException(Exception Exception, string Message, bool Blocking = false);

        bool ShowYesNo(string Message, string Title);
    }
}
