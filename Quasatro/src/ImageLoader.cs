using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Quasatro
{
    public static class ImageLoader
    {
        /// <summary>
        /// Keyed by the path string exactly as passed, so two spellings of one file get separate
        /// entries. Entries leave only through Forget.
        /// </summary>
        private static readonly Dictionary<string, Size> sizes = new Dictionary<string, Size>();

        /// <summary>File extensions treated as camera RAW files.</summary>
        public static readonly string[] RawExtensions = { ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".sr2", ".srf", ".dng", ".raf", ".orf", ".rw2", ".rwl", ".pef", ".srw", ".3fr", ".iiq", ".erf", ".kdc", ".mos", ".mrw", ".x3f", ".raw" };

        /// <summary>Whether the path has one of the RAW extensions (case-insensitive).</summary>
        public static bool IsRaw(string path)
        {
            // A null path gives an empty extension and so returns false.
            return Array.IndexOf(RawExtensions, Path.GetExtension(path ?? "").ToLowerInvariant()) >= 0;
        }

        /// <summary>Quick small image for a RAW file, taken from the decoder's embedded preview or, when there is
        /// none, its thumbnail, instead of decoding the full sensor data. The preview is only asked for when the
        /// thumbnail is missing or smaller than maxPixel. The result is scaled down to maxPixel and rotated by the
        /// given EXIF orientation. Returns null when neither of the two has anything.</summary>
        private static BitmapSource RawQuickImage(string path, int maxPixel, int orientation)
        {
            BitmapSource img = null;
            using (FileStream fs = File.OpenRead(path))
            {
                BitmapDecoder dec = BitmapDecoder.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.OnLoad);
                BitmapSource thumb = null, preview = null;
                try { thumb = dec.Frames[0].Thumbnail; } catch (Exception) { }
                // When the thumbnail's longer side already reaches maxPixel, the preview is never
                // read.
                if (thumb == null || Math.Max(thumb.PixelWidth, thumb.PixelHeight) < maxPixel)
                {
                    // The thumbnail is missing or too small, so the embedded preview is tried and preferred.
                    try { preview = dec.Preview; } catch (Exception) { }
                }
                // When both exist, the preview wins.
                img = preview ?? thumb;
                if (img == null) return null;
                
                // Shrinks before rotating, which is dearer.
                double s = Math.Min(1.0, maxPixel / (double)Math.Max(img.PixelWidth, img.PixelHeight));
                // s is capped at 1, so small images are never enlarged. For example, 6000x4000 at
                // maxPixel 1024 gives s of about 0.171, which makes about 1024x683.
                if (s < 1) img = new TransformedBitmap(img, new ScaleTransform(s, s));
                img = new WriteableBitmap(img);  // copies the pixels so the image no longer needs the stream closed below
            }
            // Only 3, 6 and 8 rotate. Every other value, including the mirrored ones, leaves the
            // image as stored.
            double a = orientation == 8 ? 270 : orientation == 6 ? 90 : orientation == 3 ? 180 : 0;
            if (a != 0) img = new TransformedBitmap(img, new RotateTransform(a));
            img.Freeze();
            return img;
        }

        /// <summary>Loads the image with EXIF orientation applied, so the caller always gets it upright. When maxPixel is
        /// positive the image is decoded at that width; small requests for RAW files use the quick embedded image first.
        /// Returns null when the file can't be read.</summary>
        public static BitmapSource Load(string path, int maxPixel)
        {
            try
            {
                int orient = ReadOrientation(path);
                // The quick path is only for RAW files with maxPixel from 1 to 1024. A null result
                // or an exception falls through to the full decode below.
                if (maxPixel > 0 && maxPixel <= 1024 && IsRaw(path))
                {
                    try { if (RawQuickImage(path, maxPixel, orient) is BitmapSource q) return q; }
                    catch (Exception) { }
                }
                var bmp = new BitmapImage();
                using (var fs = File.OpenRead(path))
                {
                    bmp.BeginInit();
                    // OnLoad is needed because the stream is closed when the using block ends,
                    // before the bitmap is used.
                    bmp.CacheOption = BitmapCacheOption.OnLoad; bmp.StreamSource = fs;
                    // This limits only the width of the stored image, and height follows its
                    // aspect. The rotation comes after, so with orientation 6 or 8 maxPixel ends
                    // up as the upright height.
                    if (maxPixel > 0) bmp.DecodePixelWidth = maxPixel;
                    bmp.EndInit();
                }
                bmp.Freeze();
                double a = orient == 8 ? 270 : orient == 6 ? 90 : orient == 3 ? 180 : 0;
                if (a == 0) return bmp;
                var rot = new TransformedBitmap(bmp, new RotateTransform(a));
                rot.Freeze();
                return rot;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Pixel size without decoding the whole file.</summary>
        public static Size PixelSize(string path)
        {
            // The lock covers only the dictionary. The decode runs outside it, so two threads may
            // read the same file at once and store equal results.
            lock (sizes)
            {
                if (sizes.TryGetValue(path, out var cached)) return cached;
            }
            var result = new Size(0, 0);
            // A missing file returns 0x0 without caching, so it is checked again next time.
            if (!File.Exists(path)) return result;
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var frame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    result = new Size(frame.PixelWidth, frame.PixelHeight);
                }
                int o = ReadOrientation(path);
                // For example, a stored 4000x3000 image with orientation 6 reports 3000x4000.
                if (o == 6 || o == 8) result = new Size(result.Height, result.Width);
            }
            catch (Exception) { result = new Size(0, 0); }
            // Failures are cached as 0x0 too, so the file is not retried until Forget is called.
            lock (sizes) { sizes[path] = result; }
            return result;
        }

        /// <summary>Whether anything can be decoded from this path: true when a positive pixel width can be read.</summary>
        public static bool IsReadable(string path)
        {
            return !string.IsNullOrEmpty(path) && PixelSize(path).Width > 0;
        }

        /// <summary>Called when the file on disk changes, so the next look at it reads the new one instead of the cached size.</summary>
        public static void Forget(string path)
        {
            lock (sizes) { sizes.Remove(path); }
        }

        /// <summary>Aspect ratio (width/height with EXIF orientation applied), defaults to 3:2.</summary>
        public static double Aspect(string path)
        {
            Size s = PixelSize(path);
            // For example, 6000x4000 gives 1.5. A zero size also falls back to 1.5.
            return s.Width > 0 && s.Height > 0 ? s.Width / s.Height : 1.5;
        }

        /// <summary>Capture date from EXIF (BitmapMetadata), or the file's.</summary>
        public static DateTime DateTaken(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var frame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    if (frame.Metadata is BitmapMetadata md && md.DateTaken != null &&
                        DateTime.TryParse(md.DateTaken, out var dt)) return dt;
                }
            }
            catch (Exception) { }
            try { return File.GetLastWriteTime(path); } catch (Exception) { return DateTime.MinValue; }
        }

        private static int ReadOrientation(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                {
                    var frame = BitmapFrame.Create(fs, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None);
                    if (frame.Metadata is BitmapMetadata md && md.ContainsQuery("System.Photo.Orientation"))
                    {
                        object q = md.GetQuery("System.Photo.Orientation");
                        if (q is ushort us) return us;
                    }
                }
            }
            catch (Exception) { }
            // 1 means no rotation. It is used when there is no tag, the tag is not a ushort, or
            // reading fails.
            return 1;
        }
    }
}
