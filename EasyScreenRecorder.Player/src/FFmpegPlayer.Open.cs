using System;

using FFmpeg.AutoGen; // https://www.nuget.org/packages/FFmpeg.AutoGen/

namespace EasyScreenRecorder.Player
{
    // Opening the streams: the decoders, their time bases and, for audio, the resampler, the ring
    // and the output device. A stream that can't be played leaves its index at -1, so the demuxer
    // queues none of its packets.
    public sealed partial class FFmpegPlayer
    {
        unsafe void OpenVideo()
        {
            int Index = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            if (Index < 0) return;
            AVCodecContext* Context = OpenDecoder(Index, true);
            if (Context == null) return;
            _videoContext = Context;
            if (Context->width <= 0 || Context->height <= 0) return;

            AVStream* Stream = _format->streams[Index];
            _videoTimeBase = ffmpeg.av_q2d(Stream->time_base);
            AVRational Rate = ffmpeg.av_guess_frame_rate(_format, Stream, null);
            if (Rate.num > 0 && Rate.den > 0) _frameDuration = Rate.den / (double)Rate.num;

            SourceWidth = Context->width;
            SourceHeight = Context->height;
            // Scaled down to fit within the maximum with the aspect ratio kept; never scaled up.
            double Scale = Math.Min(1.0, Math.Min(MaxOutputWidth / (double)SourceWidth, MaxOutputHeight / (double)SourceHeight));
            OutputWidth = Math.Max(1, (int)Math.Round(SourceWidth * Scale));
            OutputHeight = Math.Max(1, (int)Math.Round(SourceHeight * Scale));
            VideoCodec = ffmpeg.avcodec_get_name(Context->codec_id);
            _videoIndex = Index;
            _hasVideo = true;
        }

        unsafe void OpenAudio()
        {
            int Index = ffmpeg.av_find_best_stream(_format, AVMediaType.AVMEDIA_TYPE_AUDIO, -1, _videoIndex, null, 0);
            if (Index < 0) return;
            AVCodecContext* Context = OpenDecoder(Index, false);
            if (Context == null) { AudioError = "Can't open the audio decoder."; return; }
            _audioContext = Context;
            _inputRate = Context->sample_rate;
            if (_inputRate <= 0 || Context->ch_layout.nb_channels <= 0) { AudioError = "Unknown audio format."; return; }
            _audioTimeBase = ffmpeg.av_q2d(_format->streams[Index]->time_base);
            _outputRate = Math.Max(8000, Math.Min(48000, _inputRate));

            // Any input is converted to the ring's 16-bit interleaved stereo.
            AVChannelLayout Stereo;
            ffmpeg.av_channel_layout_default(&Stereo, 2);
            SwrContext* Swr = null;
            int Result = ffmpeg.swr_alloc_set_opts2(&Swr, &Stereo, AVSampleFormat.AV_SAMPLE_FMT_S16, _outputRate,
                &Context->ch_layout, Context->sample_fmt, _inputRate, 0, null);
            _swr = Swr;
            if (Result < 0 || (Result = ffmpeg.swr_init(_swr)) < 0) { AudioError = "Can't convert the audio: " + GetErrorMessage(Result); return; }

            _ring = new AudioRing(_outputRate);
            try { _device = CreateDevice(); }
            catch (Exception Ex)
            {
                // Without a device nobody reads the ring, so audio is dropped altogether and the
                // file plays as video only.
                AudioError = Ex.Message;
                _ring = null;
                return;
            }
            AudioCodec = ffmpeg.avcodec_get_name(Context->codec_id);
            _audioIndex = Index;
            _hasAudio = true;
        }
    }
}
