/*
 * Stand-in for Android.Media of Mono.Android: players and the recorder keep their source and
 * state (nothing plays or records), and ExifInterface reads a JPEG's orientation tag.
 */
using System;
using System.IO;

namespace Android.Media
{
    public enum Orientation
    {
        Normal = 1,
        Rotate180 = 3,
        Rotate90 = 6,
        Rotate270 = 8
    }

    public enum MediaError
    {
    }

    public enum AudioSource
    {
        Mic = 1
    }

    public enum OutputFormat
    {
        Mpeg4 = 2
    }

    public enum AudioEncoder
    {
        AmrNb = 1
    }

    /// <summary>A player: its source, whether it plays and where. Completion is raised by Stop at the end.</summary>
    public class MediaPlayer : Java.Lang.Object
    {
        public string DataSource { get; private set; }

        public bool IsPlaying { get; private set; }

        /// <summary>
        /// Never advances here; only Stop writes it, and only to zero.
        /// </summary>
        public int CurrentPosition { get; private set; }

        public bool IsPrepared { get; private set; }

        public event EventHandler Completion;

        public void SetDataSource(string path)
        {
            DataSource = path;
        }

        public void Prepare()
        {
            IsPrepared = true;
        }

        public void Start()
        {
            IsPlaying = true;
        }

        public void Pause()
        {
            IsPlaying = false;
        }

        /// <summary>Stops at the end of the media: Completion is raised.</summary>
        public void Stop()
        {
            var was = IsPlaying;
            IsPlaying = false;
            CurrentPosition = 0;
            if (was)
            {
                Completion?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Reset()
        {
            IsPlaying = false;
            IsPrepared = false;
            DataSource = null;
        }

        public void Release()
        {
            Reset();
        }

        public interface IOnPreparedListener : Android.Runtime.IJavaObject
        {
            void OnPrepared(MediaPlayer mp);
        }

        public interface IOnErrorListener : Android.Runtime.IJavaObject
        {
            bool OnError(MediaPlayer mp, MediaError what, int extra);
        }
    }

    /// <summary>A recorder: its settings and state. Nothing is recorded; Stop leaves the output file as it is.</summary>
    public class MediaRecorder : Java.Lang.Object
    {
        public AudioSource AudioSource { get; private set; }
        public OutputFormat OutputFormat { get; private set; }
        public AudioEncoder AudioEncoder { get; private set; }
        public string OutputFile { get; private set; }
        public bool IsRecording { get; private set; }

        public void SetAudioSource(AudioSource source)
        {
            AudioSource = source;
        }

        public void SetOutputFormat(OutputFormat format)
        {
            OutputFormat = format;
        }

        public void SetAudioEncoder(AudioEncoder encoder)
        {
            AudioEncoder = encoder;
        }

        public void SetOutputFile(string path)
        {
            OutputFile = path;
        }

        public void Prepare()
        {
            if (OutputFile == null)
            {
                throw new Java.Lang.IllegalStateException("No output file");
            }
        }

        public void Start()
        {
            IsRecording = true;
        }

        public void Stop()
        {
            IsRecording = false;
        }

        public void Reset()
        {
            IsRecording = false;
            OutputFile = null;
        }

        public void Release()
        {
            Reset();
        }
    }

    /// <summary>A video's metadata; no frames are decoded here, so GetFrameAtTime gives null.</summary>
    public class MediaMetadataRetriever : Java.Lang.Object
    {
        public string DataSource { get; private set; }

        public void SetDataSource(string path, System.Collections.Generic.IDictionary<string, string> headers)
        {
            // The headers are ignored here; Android sends them with the request for the source.
            DataSource = path;
        }

        public Android.Graphics.Bitmap GetFrameAtTime(long timeUs)
        {
            return null;
        }
    }

    /// <summary>Reads the orientation tag of a JPEG file's EXIF block.</summary>
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";
        readonly int? orientation;

        public ExifInterface(string filename)
        {
            // A missing file throws System.IO's FileNotFoundException here, not the
            // Java.IO.IOException that Android throws.
            orientation = ReadOrientation(File.ReadAllBytes(filename));
        }

        public int GetAttributeInt(string tag, int defaultValue)
        {
            // Only the orientation tag is read here, and any other tag gives defaultValue;
            // Android's ExifInterface reads the standard tags.
            return tag == TagOrientation && orientation.HasValue ? orientation.Value : defaultValue;
        }

        static int? ReadOrientation(byte[] data)
        {
            // A file that is not JPEG yields no orientation here, whereas Android's ExifInterface
            // also reads other image formats.
            if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
            {
                return null;
            }
            int pos = 2;
            while (pos + 4 <= data.Length && data[pos] == 0xFF)
            {
                int marker = data[pos + 1];
                int length = (data[pos + 2] << 8) | data[pos + 3];
                if (marker == 0xE1 && pos + 10 <= data.Length && data[pos + 4] == 'E' && data[pos + 5] == 'x' && data[pos + 6] == 'i' && data[pos + 7] == 'f')
                {
                    return ReadTiff(data, pos + 10);
                }
                if (marker == 0xDA)
                {
                    break;
                }
                pos += 2 + length;
            }
            return null;
        }

        static int? ReadTiff(byte[] data, int start)
        {
            bool little = data[start] == 'I';
            int U16(int at) => little ? data[at] | (data[at + 1] << 8) : (data[at] << 8) | data[at + 1];
            int U32(int at) => little ? U16(at) | (U16(at + 2) << 16) : (U16(at) << 16) | U16(at + 2);
            int ifd = start + U32(start + 4);
            int count = U16(ifd);
            for (int i = 0; i < count; i++)
            {
                int entry = ifd + 2 + i * 12;
                if (entry + 12 > data.Length)
                {
                    break;
                }
                if (U16(entry) == 0x0112)
                {
                    return U16(entry + 8);
                }
            }
            return null;
        }
    }
}
