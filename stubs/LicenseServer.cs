// Stand-in for the licence server, the outside service that activates a purchased registration code. It can't be
// had here, so this stand-in reaches no server and refuses every activation with the reason.
using System;
using System.Threading.Tasks;

namespace EasyScreenRecorder.Licensing
{
    /// <summary>The server's answer: Error is null when the code was activated.</summary>
    public sealed class LicenseServerAnswer
    {
        public string Error { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }

    public static class LicenseServer
    {
        public static Task<LicenseServerAnswer> ActivateAsync(string Name, string Email, string Code)
        {
            return Task.FromResult(new LicenseServerAnswer
            {
                Error = string.Format("The licence server can't be reached from this build, so the code {0} for {1} was not activated.", Code, Email)
            });
        }
    }
}
