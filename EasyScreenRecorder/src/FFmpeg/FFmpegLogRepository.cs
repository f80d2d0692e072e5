using System;
using EasyScreenRecorder.Data;

namespace EasyScreenRecorder.FFmpeg
{
    /// <summary>The log of one ffmpeg run: its arguments, then each output line as it comes.</summary>
    public interface IFFmpegLogEntry
    {
        void Write(string Line);
    }

    public interface IFFmpegLogRepository
    {
        IFFmpegLogEntry CreateNew(string Name, string Args);
    }

    /// <summary>A stored ffmpeg run.</summary>
    public class FFmpegLogRecord
    {
        [DocumentId]
        public long Id { get; set; }
        public string Name { get; set; }
        public string Args { get; set; }
        public DateTime StartTime { get; set; }
    }

    /// <summary>A stored output line of the run whose Id is LogId.</summary>
    public class FFmpegLogLine
    {
        [DocumentId]
        public long Id { get; set; }
        public long LogId { get; set; }
        public string Line { get; set; }
    }

    /// <summary>
    /// Keeps the runs and their output lines in two collections of the data store; each line is
    /// stored as it is written, so a run's log survives a crash of the program.
    /// </summary>
    public class FFmpegLogRepository : IFFmpegLogRepository
    {
        public const string LogsCollection = "FFmpegLogs";
        public const string LinesCollection = "FFmpegLogLines";

        public IFFmpegLogEntry CreateNew(string Name, string Args)
        {
            var Record = new FFmpegLogRecord { Name = Name, Args = Args, StartTime = DateTime.Now };
            LocalDatabase.Default.GetCollection<FFmpegLogRecord>(LogsCollection).Insert(Record);
            return new Entry(Record.Id);
        }

        private class Entry : IFFmpegLogEntry
        {
            private readonly long _id;

            public Entry(long Id) { _id = Id; }

            public void Write(string Line) =>
                LocalDatabase.Default.GetCollection<FFmpegLogLine>(LinesCollection).Insert(new FFmpegLogLine { LogId = _id, Line = Line });
        }
    }
}
