// Stand-in for the AviFile library, a wrapper over Windows' Video for Windows that no registry
// serves. This managed replacement has only the members that MainWindow.SaveAsAvi calls. It writes
// a RIFF AVI file with one video stream, its frames stored uncompressed as 24-bit DIBs, and an idx1
// index; no codec is asked for.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace AviFile
{
    /// <summary>
    /// AVIファイルを作成し、Closeで書き終える
    /// </summary>
    public class AviManager
    {
        #region フィールド
        private readonly BinaryWriter _writer;
        private VideoStream _videoStream;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// Creates the file. The caller always passes open = false: a new file, never an opened one.
        /// </summary>
        public AviManager(string fileName, bool open)
        {
            _writer = new BinaryWriter(new FileStream(fileName, FileMode.Create));
        }
        #endregion

        #region public メソッド
        /// <summary>
        /// Creates the video stream. The first frame fixes its size and is also its first frame.
        /// Frames stay uncompressed whatever isCompressed asks.
        /// </summary>
        public VideoStream AddVideoStream(bool isCompressed, int frameRate, Bitmap firstFrame)
        {
            _videoStream = new VideoStream(_writer, frameRate, firstFrame.Width, firstFrame.Height);
            _videoStream.AddFrame(firstFrame);
            return _videoStream;
        }

        /// <summary>
        /// Writes the index, fills in the frame counts and chunk sizes, and closes the file.
        /// </summary>
        public void Close()
        {
            if (_videoStream != null)
                _videoStream.Finish();
            _writer.Close();
        }
        #endregion
    }

    /// <summary>
    /// 非圧縮24ビットDIBのビデオストリーム
    /// </summary>
    public class VideoStream
    {
        #region 定数
        private const int AVIF_HASINDEX = 0x10;
        private const int AVIIF_KEYFRAME = 0x10;
        #endregion

        #region フィールド
        private readonly BinaryWriter _writer;
        private readonly int _frameRate;
        private readonly int _width;
        private readonly int _height;
        /// <summary>
        /// Bytes of one row, padded to 4 bytes.
        /// </summary>
        private readonly int _stride;
        private readonly int _frameSize;
        private int _frameCount;
        #endregion

        #region コンストラクタ
        internal VideoStream(BinaryWriter writer, int frameRate, int width, int height)
        {
            _writer = writer;
            _frameRate = frameRate;
            _width = width;
            _height = height;
            _stride = (width * 3 + 3) & ~3;
            _frameSize = _stride * height;
            WriteHeaders(0);
        }
        #endregion

        #region public メソッド
        /// <summary>
        /// Writes the frame's pixels at once, so the caller may dispose the bitmap on return.
        /// </summary>
        public void AddFrame(Bitmap bitmap)
        {
            byte[] pixels = new byte[_frameSize];
            BitmapData data = bitmap.LockBits(
                new Rectangle(0, 0, _width, _height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            // A DIB stores its rows bottom-up.
            for (int y = 0; y < _height; y++)
                Marshal.Copy(data.Scan0 + y * data.Stride, pixels, (_height - 1 - y) * _stride, _width * 3);
            bitmap.UnlockBits(data);

            WriteFourCC("00db");
            _writer.Write(_frameSize);
            _writer.Write(pixels);
            _frameCount++;
        }
        #endregion

        #region internal メソッド
        /// <summary>
        /// Appends the idx1 index, then rewrites the headers with the final counts and sizes.
        /// </summary>
        internal void Finish()
        {
            WriteFourCC("idx1");
            _writer.Write(16 * _frameCount);
            for (int i = 0; i < _frameCount; i++)
            {
                WriteFourCC("00db");
                _writer.Write(AVIIF_KEYFRAME);
                // Offsets count from the "movi" FourCC.
                _writer.Write(4 + i * (8 + _frameSize));
                _writer.Write(_frameSize);
            }
            int riffSize = (int)_writer.BaseStream.Length - 8;
            _writer.Seek(0, SeekOrigin.Begin);
            WriteHeaders(riffSize);
        }
        #endregion

        #region private メソッド
        /// <summary>
        /// RIFFヘッダ、hdrlリスト、moviリストの先頭を書く
        /// </summary>
        private void WriteHeaders(int riffSize)
        {
            WriteFourCC("RIFF");
            _writer.Write(riffSize);
            WriteFourCC("AVI ");

            WriteFourCC("LIST");
            _writer.Write(4 + (8 + 56) + (12 + (8 + 56) + (8 + 40)));
            WriteFourCC("hdrl");

            WriteFourCC("avih");
            _writer.Write(56);
            _writer.Write(1000000 / _frameRate);        // µs per frame
            _writer.Write(_frameSize * _frameRate);     // max bytes per second
            _writer.Write(0);                           // padding granularity
            _writer.Write(AVIF_HASINDEX);
            _writer.Write(_frameCount);                 // total frames
            _writer.Write(0);                           // initial frames
            _writer.Write(1);                           // streams
            _writer.Write(_frameSize);                  // suggested buffer size
            _writer.Write(_width);
            _writer.Write(_height);
            _writer.Write(new byte[16]);                // reserved

            WriteFourCC("LIST");
            _writer.Write(4 + (8 + 56) + (8 + 40));
            WriteFourCC("strl");

            WriteFourCC("strh");
            _writer.Write(56);
            WriteFourCC("vids");
            WriteFourCC("DIB ");
            _writer.Write(0);                           // flags
            _writer.Write(0);                           // priority, language
            _writer.Write(0);                           // initial frames
            _writer.Write(1);                           // scale: rate / scale = frames per second
            _writer.Write(_frameRate);
            _writer.Write(0);                           // start
            _writer.Write(_frameCount);                 // length in frames
            _writer.Write(_frameSize);                  // suggested buffer size
            _writer.Write(-1);                          // quality: default
            _writer.Write(0);                           // sample size: varies
            _writer.Write((short)0);                    // frame rectangle
            _writer.Write((short)0);
            _writer.Write((short)_width);
            _writer.Write((short)_height);

            // BITMAPINFOHEADER: a positive height means rows bottom-up; compression 0 is BI_RGB.
            WriteFourCC("strf");
            _writer.Write(40);
            _writer.Write(40);
            _writer.Write(_width);
            _writer.Write(_height);
            _writer.Write((short)1);
            _writer.Write((short)24);
            _writer.Write(0);
            _writer.Write(_frameSize);
            _writer.Write(new byte[16]);

            WriteFourCC("LIST");
            _writer.Write(4 + _frameCount * (8 + _frameSize));
            WriteFourCC("movi");
        }

        private void WriteFourCC(string fourCC)
        {
            _writer.Write(Encoding.ASCII.GetBytes(fourCC));
        }
        #endregion
    }
}
