using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EasyScreenRecorder.Video;

namespace EasyScreenRecorder.FFmpeg
{
    /// <summary>
    /// A new file every FramesPerSegment frames; the sound goes to the file of the moment, and a part that is done is
    /// finished in the background. The first part is FileName, the others "name (part 2).mp4" and so on; when joined
    /// (MergeMovFlags not null), all parts are "(part N)" and Dispose joins them into FileName and removes them.
    /// </summary>
    internal class SegmentedWriter : IVideoFileWriter
    {
        private readonly object _sync = new object();
        private readonly string _fileName;
        private readonly long _framesPerSegment;
        private readonly string _mergeMovFlags;
        private readonly Func<string, IVideoFileWriter> _open;
        private readonly List<string> _parts = new List<string>();
        private readonly List<Task> _finishing = new List<Task>();
        private IVideoFileWriter _current;
        private long _frames;

        /// <param name="MergeMovFlags">Joins the parts, with these -movflags; null keeps the parts.</param>
        public SegmentedWriter(string FileName, long FramesPerSegment, string MergeMovFlags, Func<string, IVideoFileWriter> Open)
        {
            _fileName = FileName;
            _framesPerSegment = FramesPerSegment;
            _mergeMovFlags = MergeMovFlags;
            _open = Open;
            _current = OpenPart();
        }

        private IVideoFileWriter OpenPart()
        {
            var file = _parts.Count == 0 && _mergeMovFlags == null ? _fileName
                : Path.Combine(Path.GetDirectoryName(_fileName), $"{Path.GetFileNameWithoutExtension(_fileName)} (part {_parts.Count + 1}){Path.GetExtension(_fileName)}");
            _parts.Add(file);
            return _open(file);
        }

        public void WriteFrame(byte[] Buffer)
        {
            if (_frames > 0 && _frames % _framesPerSegment == 0)
            {
                var next = OpenPart();
                IVideoFileWriter done;
                lock (_sync)
                {
                    done = _current;
                    _current = next;
                }
                _finishing.Add(Task.Run(done.Dispose));
            }
            _current.WriteFrame(Buffer);
            _frames++;
        }

        public void WriteAudio(int Track, byte[] Buffer, int Count)
        {
            lock (_sync)
                _current.WriteAudio(Track, Buffer, Count);
        }

        public void Dispose()
        {
            _current.Dispose();
            foreach (var task in _finishing)
                task.GetAwaiter().GetResult();
            if (_mergeMovFlags == null)
                return;

            // The concat demuxer's list: one "file 'path'" line per part, a quote written as '\''.
            var list = _fileName + ".parts.txt";
            File.WriteAllLines(list, _parts.Select(M => "file '" + M.Replace("'", @"'\''") + "'"));
            var lines = new List<string>();
            FFmpegWriter.Finish(FFmpegWriter.Start(lines, _fileName, "-f", "concat", "-safe", "0", "-i", list, "-c", "copy", "-movflags", _mergeMovFlags, _fileName), lines);
            foreach (var file in _parts.Append(list))
                File.Delete(file);
        }
    }
}
