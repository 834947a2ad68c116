/*
 * Identifies an image's real format from its leading bytes, maps a MIME type to a file extension,
 * and uses WPF imaging to read dimensions or re-encode as JPEG. Size and ToJpeg both go through
 * Decode, which loads only the first frame fully into memory and freezes it. Bytes that cannot be
 * decoded make either call throw instead of returning a value.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace BradaRa.Infrastructure
{
    // Formato real de uma imagem pela assinatura dos bytes, independente da extensão.
    public static class ImageFiles
    {
        /// <summary>
        /// Returns null when no signature matches, including for an empty array. Each branch tests
        /// the length before indexing, so short input never reads past the end; the WebP branch
        /// needs 12 bytes because it also reads positions 8 to 11.
        /// </summary>
        public static string? DetectMimeType(byte[] data)
        {
            if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47)
            {
                return "image/png";
            }

            if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
            {
                return "image/jpeg";
            }

            if (data.Length >= 12 && data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
                data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
            {
                return "image/webp";
            }

            if (data.Length >= 4 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
            {
                return "image/gif";
            }

            return null;
        }

        /// <summary>
        /// Anything not listed, including "image/png" itself and unknown types, falls back to
        /// ".png".
        /// </summary>
        public static string Extension(string mimeType) => mimeType switch
        {
            "image/jpeg" => ".jpg",
            "image/webp" => ".webp",
            "image/gif" => ".gif",
            _ => ".png",
        };

        // Dimensões da imagem. Decodificar também valida que os bytes são uma imagem de verdade.
        public static (int Width, int Height) Size(byte[] data)
        {
            var frame = Decode(data);
            return (frame.PixelWidth, frame.PixelHeight);
        }

        // Reduz para caber em maxSide pixels no maior lado e recomprime como JPEG, em memória.
        // Sempre converte para Bgr24, mesmo sem redução, porque o JPEG não tem canal alfa.
        public static byte[] ToJpeg(byte[] data, int maxSide, int quality = 85)
        {
            var frame = Decode(data);

            BitmapSource bitmap = frame;
            // Scale is capped at 1, so images are never enlarged. For example, 4000x3000 with
            // maxSide 2000 gives 0.5 and an output of 2000x1500, while 1200x800 gives 2000/1200 >
            // 1, clamped to 1, with no transform.
            var scale = Math.Min(1, (double)maxSide / Math.Max(frame.PixelWidth, frame.PixelHeight));
            if (scale < 1)
            {
                var transform = new ScaleTransform(scale, scale);
                transform.Freeze();
                bitmap = new TransformedBitmap(frame, transform);
            }

            bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);
            bitmap.Freeze();

            var encoder = new JpegBitmapEncoder { QualityLevel = quality };
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using var memory = new MemoryStream();
            encoder.Save(memory);
            return memory.ToArray();
        }

        private static BitmapFrame Decode(byte[] data)
        {
            using var memory = new MemoryStream(data);
            // OnLoad reads all pixels during Create, so the stream can be disposed when Decode
            // returns. PreservePixelFormat leaves any format conversion to ToJpeg. Only Frames[0]
            // is used, so an animated GIF yields its first frame.
            var decoder = BitmapDecoder.Create(memory, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var frame = decoder.Frames[0];
            frame.Freeze();
            return frame;
        }
    }
}
