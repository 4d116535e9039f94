using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace BrabeVik
{
    /// <summary>
    /// Writes a looping animated GIF by encoding each frame with System.Drawing and
    /// stitching the image blocks into one file, each frame with its own color table.
    /// </summary>
    internal sealed class GifWriter : IDisposable
    {
        readonly FileStream _stream;
        readonly int _delayCentiseconds;
        bool _wroteHeader;

        public GifWriter(string path, int delayMs)
        {
            _stream = new FileStream(path, FileMode.Create, FileAccess.Write);
            // GIF delays count hundredths of a second, so 200 ms becomes 20. Anything under 10 ms
            // clamps to 1, so the delay is never zero.
            _delayCentiseconds = Math.Max(1, delayMs / 10);
        }

        public void AddFrame(Bitmap frame)
        {
            using (var ms = new MemoryStream())
            {
                frame.Save(ms, ImageFormat.Gif);
                var bytes = ms.ToArray();

                const int headerLength = 13;
                byte screenPacked = bytes[10];
                bool hasGlobalTable = (screenPacked & 0x80) != 0;
                // The low three bits give 2^(n+1) entries of 3 bytes each; for example n = 7 gives
                // 256 entries, or 768 bytes.
                int tableLength = hasGlobalTable ? 3 * (2 << (screenPacked & 0x07)) : 0;
                int pos = headerLength + tableLength;

                // Skip the encoder's own graphic control extension; ours carries the delay.
                if (bytes[pos] == 0x21 && bytes[pos + 1] == 0xF9)
                    pos += 8;

                if (!_wroteHeader)
                {
                    // The signature and the logical screen width and height come from the first
                    // frame only. Later frames' screen descriptors are discarded.
                    _stream.Write(bytes, 0, 6);
                    _stream.Write(bytes, 6, 4);
                    // Screen descriptor without a global color table.
                    _stream.WriteByte((byte)(screenPacked & 0x7F));
                    _stream.Write(bytes, 11, 2);
                    WriteApplicationExtension();
                    _wroteHeader = true;
                }

                WriteGraphicControlExtension();

                if (hasGlobalTable)
                {
                    // Move the global table into the frame as a local color table.
                    _stream.Write(bytes, pos, 9);
                    // The image descriptor is 10 bytes: the separator plus position and size come
                    // first and are copied as they are. The packed byte gains the local-table flag
                    // and the table size bits.
                    byte imagePacked = bytes[pos + 9];
                    _stream.WriteByte((byte)(imagePacked | 0x80 | screenPacked & 0x07));
                    _stream.Write(bytes, headerLength, tableLength);
                    // The final byte of each encoded file is the 0x3B trailer and is left out;
                    // Dispose writes a single trailer at the end.
                    _stream.Write(bytes, pos + 10, bytes.Length - (pos + 10) - 1);
                    return;
                }

                _stream.Write(bytes, pos, bytes.Length - pos - 1);
            }
        }

        // NETSCAPE2.0 block: loop forever.
        void WriteApplicationExtension()
        {
            var block = new byte[]
            {
                0x21, 0xFF, 0x0B,
                (byte)'N', (byte)'E', (byte)'T', (byte)'S', (byte)'C', (byte)'A', (byte)'P', (byte)'E',
                (byte)'2', (byte)'.', (byte)'0',
                0x03, 0x01, 0x00, 0x00, 0x00,
            };
            _stream.Write(block, 0, block.Length);
        }

        void WriteGraphicControlExtension()
        {
            var block = new byte[]
            {
                0x21, 0xF9, 0x04, 0x04,
                (byte)(_delayCentiseconds & 0xFF),
                (byte)((_delayCentiseconds >> 8) & 0xFF),
                0x00, 0x00,
            };
            _stream.Write(block, 0, block.Length);
        }

        public void Dispose()
        {
            // If no frame was added, the file holds only this trailer byte.
            _stream.WriteByte(0x3B);
            _stream.Dispose();
        }
    }
}
