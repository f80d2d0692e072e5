using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace EasyScreenRecorder
{
    /// <summary>
    /// Keeps the program to one instance per user: the first start holds a lock file in the
    /// user's temp folder open and listens on a named pipe; a later start finds the file locked,
    /// wakes the first through the pipe and exits.
    /// </summary>
    public sealed class SingleInstanceManager : IDisposable
    {
        private readonly string _lockPath;
        private readonly string _pipeName;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private FileStream _lock;

        /// <summary>The program's own instance, set by App at start.</summary>
        public static SingleInstanceManager Current { get; set; }

        public SingleInstanceManager(string Name)
        {
            _lockPath = Path.Combine(Path.GetTempPath(), Name + ".lock");
            _pipeName = Name;
        }

        /// <summary>
        /// True when no other instance runs. Wait (--restart) gives a previous instance that long
        /// to exit.
        /// </summary>
        public bool TryAcquire(TimeSpan Wait)
        {
            var until = DateTime.UtcNow + Wait;
            while (true)
            {
                try
                {
                    // The system drops the lock when its process ends, however it ends.
                    _lock = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    return true;
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow >= until)
                        return false;
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Asks the running instance to show itself; false when it can't be reached.</summary>
        public bool WakeFirst()
        {
            try
            {
                using var client = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
                client.Connect(3000);
                client.WriteByte(1);
                return true;
            }
            catch (Exception E) when (E is IOException || E is TimeoutException || E is UnauthorizedAccessException)
            {
                return false;
            }
        }

        /// <summary>Runs OnWake (on a pool thread) each time a later start calls WakeFirst.</summary>
        public void Listen(Action OnWake)
        {
            var token = _stop.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                        await server.WaitForConnectionAsync(token);
                        await server.ReadAsync(new byte[1], 0, 1, token);
                        OnWake();
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    catch (IOException E)
                    {
                        System.Diagnostics.Trace.TraceWarning("Single instance pipe: " + E.Message);
                        await Task.Delay(500);
                    }
                }
            });
        }

        /// <summary>AppShell's hook: listens through the program's own instance.</summary>
        public static void StartListening(Action OnWake) => Current?.Listen(OnWake);

        /// <summary>Stops listening and lets the next start in.</summary>
        public void Dispose()
        {
            _stop.Cancel();
            _lock?.Dispose();
            _lock = null;
        }
    }
}
