/*
 * Builds a composite image by overlaying equal-size frames and keeping, for each pixel and
 * channel, the darkest value seen so far. The buffer starts all white, each AddFrame call lowers
 * it with one frame, and Save writes the result out as a PNG. AddFrame may be called any number of
 * times before Save; with no frames, Save writes a white image.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BrabeVik
{
    /// <summary>
    /// Overlays a series of equally sized frames by keeping the darkest value per channel,
    /// so shadows from every frame add up in one image.
    /// </summary>
    internal sealed class CompositeAccumulator
    {
        /// <summary>
        /// Pixel size is fixed at construction; any frame of another size is dropped.
        /// </summary>
        readonly int _width;
        readonly int _height;
        /// <summary>
        /// Packed pixels of 3 bytes each, row after row with no padding, in the same byte order as
        /// 24bpp GDI+ data.
        /// </summary>
        readonly byte[] _buffer;

        public CompositeAccumulator(int width, int height)
        {
            _width = width;
            _height = height;
            _buffer = new byte[width * height * 3];
            // Starting at 255 lets the first frame set every value, since Min(255, v) is v.
            Array.Fill(_buffer, (byte)255);
        }

        public void AddFrame(Bitmap frame)
        {
            // Frames of another size are ignored.
            if (frame.Width != _width || frame.Height != _height) return;

            var rect = new Rectangle(0, 0, _width, _height);
            // Asking for Format24bppRgb makes GDI+ convert frames of other pixel formats, so each
            // pixel always takes 3 bytes.
            var data = frame.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                int stride = data.Stride;
                var row = new byte[stride];
                int idx = 0;
                for (int y = 0; y < _height; y++)
                {
                    // Copies a whole stride, which can include padding after the last pixel; only
                    // the first width * 3 bytes are read.
                    Marshal.Copy(data.Scan0 + y * stride, row, 0, stride);
                    for (int x = 0; x < _width; x++)
                    {
                        int px = x * 3;
                        // Example: 255, then a frame with 200, then one with 150 leaves 150; a
                        // later 180 does not raise it.
                        _buffer[idx] = Math.Min(_buffer[idx], row[px]);
                        _buffer[idx + 1] = Math.Min(_buffer[idx + 1], row[px + 1]);
                        _buffer[idx + 2] = Math.Min(_buffer[idx + 2], row[px + 2]);
                        idx += 3;
                    }
                }
            }
            finally
            {
                frame.UnlockBits(data);
            }
        }

        public void Save(string path)
        {
            // The using declaration disposes the bitmap at the end of the method, after Save has
            // run.
            using var bmp = new Bitmap(_width, _height, PixelFormat.Format24bppRgb);
            var rect = new Rectangle(0, 0, _width, _height);
            var data = bmp.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                int stride = data.Stride;
                // One row array is reused for every row; its padding bytes stay zero.
                var row = new byte[stride];
                int idx = 0;
                for (int y = 0; y < _height; y++)
                {
                    for (int x = 0; x < _width; x++)
                    {
                        int px = x * 3;
                        row[px] = _buffer[idx];
                        row[px + 1] = _buffer[idx + 1];
                        row[px + 2] = _buffer[idx + 2];
                        idx += 3;
                    }
                    Marshal.Copy(row, 0, data.Scan0 + y * stride, stride);
                }
            }
            finally
            {
                // Bits must be unlocked before the bitmap can be saved.
                bmp.UnlockBits(data);
            }
            bmp.Save(path, ImageFormat.Png);
        }
    }
}
