using System;
using System.IO;
using System.Linq;
using EasyScreenRecorder.Data;
using EasyScreenRecorder.FFmpeg;
using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// Global collection, because the test points ServiceProvider.SettingsDir and
    /// LocalDatabase.Default at its own folder, and both are static.
    /// </summary>
    [Collection("Global")]
    public class FFmpegLogTests
    {
        [Fact]
        public void EachRunKeepsItsArgumentsAndLinesInTheStore()
        {
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "esr-" + Guid.NewGuid())).FullName;
            ServiceProvider.SettingsDir = dir;
            try
            {
                var repository = new FFmpegLogRepository();
                var first = repository.CreateNew("a.mp4", "-i in.mp4 a.mp4");
                var second = repository.CreateNew("b.gif", "-i in.mp4 b.gif");
                first.Write("one");
                second.Write("other");
                first.Write("two");
                // Closing the default store makes the next LocalDatabase.Default open it again
                // from the file, so the reads below check what was written to disk.
                LocalDatabase.DisposeDefault();

                var runs = LocalDatabase.Default.GetCollection<FFmpegLogRecord>(FFmpegLogRepository.LogsCollection).FindAll().ToList();
                Assert.Equal(new[] { "-i in.mp4 a.mp4", "-i in.mp4 b.gif" }, runs.Select(M => M.Args));
                var lines = LocalDatabase.Default.GetCollection<FFmpegLogLine>(FFmpegLogRepository.LinesCollection).FindAll();
                // The two runs write in turns, so this checks that each line is tied to its run by
                // LogId and "other" stays with the second run.
                Assert.Equal(new[] { "one", "two" }, lines.Where(M => M.LogId == runs[0].Id).Select(M => M.Line));
            }
            finally
            {
                LocalDatabase.DisposeDefault();
                // Reset so later tests don't reach a folder that is about to be deleted.
                ServiceProvider.SettingsDir = null;
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }
    }
}
