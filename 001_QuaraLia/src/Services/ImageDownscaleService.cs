using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace QuaraLia.Services
{
    /// <summary>
    /// Shrinks an over-cap raster so it still fits the inline image cap instead
    /// of being rejected/skipped at send time. Scaled JPEG encodes with a
    /// progressive quality ladder, or — only for a PNG source with alpha — PNG
    /// encodes at halving scales.
    /// </summary>
    public static class ImageDownscaleService
    {
        /// <summary>
        /// Long-edge pixel cap. A 5,152 px long edge gives scale 2576/5152 = 0.5, and smaller
        /// images keep scale 1.0.
        /// </summary>
        internal const int MaxEdge = 2_576;

        // Quality ladder per scale: the first rung that lands within the cap ends
        // the search; the halved-scale retry only kicks in when the head is over
        // the cap even at q=40.
        private static readonly int[] QualityLadder = { 85, 70, 55, 40 };
        /// <summary>
        /// Both paths share this cap. On the JPEG path the first pass can use all four rungs, which
        /// leaves the halved pass only q=85 and q=70.
        /// </summary>
        private const int MaxEncodeAttempts = 6;
        /// <summary>
        /// Sets the sampling step. A 2,576×1,932 image (4,976,832 px) gives step 497, about 10,014
        /// samples.
        /// </summary>
        private const int AlphaSampleBudget = 10_000;

        // Upper bound for every STA job started by RunOnSta.
        internal static readonly TimeSpan DownscaleTimeout = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Returns the smallest body any encode produced (stopping at the first
        /// one at or under targetBytes), or null when the bytes won't decode or
        /// the work timed out. An image already within MaxEdge starts at scale
        /// 1.0. Hard MaxEncodeAttempts cap so a giant image can never stall its
        /// worker.
        /// </summary>
        public static byte[]? Downscale(byte[] original, long targetBytes)
        {
            // Empty input never starts a thread.
            if (original == null || original.Length == 0) return null;

            return RunOnSta("ImageDownscaleSta", () => DownscaleOnSta(original, targetBytes));
        }

        /// <summary>
        /// Just the pixel long edge, same STA host. Null if the bytes won't decode.
        /// </summary>
        internal static int? ProbeLongEdge(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return null;
            return RunOnSta("ImageProbeSta", () => ProbeLongEdgeOnSta(bytes));
        }

        /// <summary>
        /// Runs the WPF/WIC work on its own background STA thread with a hard
        /// timeout.
        /// </summary>
        private static T? RunOnSta<T>(string name, Func<T?> body)
        {
            T? result = default;
            // Background, so a thread abandoned after a timeout doesn't keep the process alive.
            // The result is read only after a successful Join.
            var t = new System.Threading.Thread(() => result = body()) { IsBackground = true, Name = name };
            // This must be set before Start, or it throws.
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            // A timeout can't pre-empt a hanging codec call, but a stuck send is
            // worse than a bounded one — the default value is returned rather
            // than blocking forever.
            if (!t.Join(DownscaleTimeout)) return default;
            return result;
        }

        private static int? ProbeLongEdgeOnSta(byte[] bytes)
        {
            try
            {
                using var ms = new MemoryStream(bytes, writable: false);
                // DelayCreation: a dimension probe needs no decoded pixels.
                var frame = BitmapFrame.Create(ms, BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);
                int longEdge = Math.Max(frame.PixelWidth, frame.PixelHeight);
                // A zero dimension counts as undecodable.
                return longEdge > 0 ? longEdge : null;
            }
            catch
            {
                return null;
            }
        }

        private static byte[]? DownscaleOnSta(byte[] original, long targetBytes)
        {
            try
            {
                // BitmapCacheOption.OnLoad + CreateOptions.None decodes the source while
                // the stream is still open.
                BitmapSource source;
                using (var ms = new MemoryStream(original, writable: false))
                {
                    source = BitmapFrame.Create(ms, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                }
                if (source.CanFreeze) source.Freeze(); // allows cross-thread Scale() use

                int longEdge = Math.Max(source.PixelWidth, source.PixelHeight);
                // A zero dimension counts as undecodable.
                if (longEdge <= 0) return null;

                // Scale only ever shrinks, and 1.0 leaves the pixels untouched.
                double scale = longEdge > MaxEdge ? (double)MaxEdge / longEdge : 1.0;

                byte[]? smallest = null;
                void Consider(byte[] candidate)
                {
                    // An empty encode must never become the result.
                    if (candidate.Length == 0) return;
                    if (smallest == null || candidate.Length < smallest.Length)
                        smallest = candidate;
                }

                int attempts = 0;

                // PNG push-down (alpha-keeping PNGs only): PNG encodes starting at the
                // long-edge scale, halving the scale until one fits or the attempts run
                // out. Every other source takes the JPEG path below.
                if (IsPngMagic(original) && HasTransparency(Scale(source, scale)))
                {
                    var pngScale = scale;
                    while (attempts < MaxEncodeAttempts)
                    {
                        var png = EncodePng(Scale(source, pngScale));
                        attempts++;
                        Consider(png);
                        if (png.Length <= targetBytes) break;
                        // Six attempts reach scale/32 at most. The result may still exceed
                        // targetBytes, and the caller decides what to do with it.
                        pngScale /= 2.0;
                    }
                    return smallest;
                }

                // Opaque branch. Quality ladder per scale first; the halved-scale retry
                // only runs when the head is STILL over the cap at q=40.
                var opaqueScale = scale;
                // At most two sizes are tried: the long-edge scale, then half of it.
                for (int sizePass = 0; sizePass < 2 && attempts < MaxEncodeAttempts; sizePass++)
                {
                    var scaled = Scale(source, opaqueScale);
                    bool withinCap = false;
                    foreach (var quality in QualityLadder)
                    {
                        if (attempts >= MaxEncodeAttempts) break;
                        var q = EncodeJpeg(scaled, quality);
                        attempts++;
                        Consider(q);
                        if (q.Length <= targetBytes) { withinCap = true; break; }
                    }
                    if (withinCap) break;
                    opaqueScale /= 2.0;
                }

                return smallest;
            }
            catch
            {
                return null;
            }
        }

        private static BitmapSource Scale(BitmapSource src, double scale)
        {
            // A scale of 1.0 or above returns the source itself with no transform.
            if (scale >= 1.0) return src;
            var t = new TransformedBitmap(src, new ScaleTransform(scale, scale));
            t.Freeze();
            return t;
        }

        private static byte[] EncodeJpeg(BitmapSource src, int quality)
        {
            var enc = new JpegBitmapEncoder { QualityLevel = quality };
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        private static byte[] EncodePng(BitmapSource src)
        {
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>
        /// Early-exit alpha scan over a bounded pixel sample. The stride is sized
        /// so the loop visits at most AlphaSampleBudget pixels, and the first
        /// transparent pixel returns immediately.
        /// </summary>
        private static bool HasTransparency(BitmapSource src)
        {
            try
            {
                // Converting to Bgra32 puts alpha at byte 3 of every 4-byte pixel. Sources without
                // alpha convert to 255 and read as opaque.
                var bgra = src.Format == PixelFormats.Bgra32
                    ? src
                    : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                if (bgra.CanFreeze && !bgra.IsFrozen) bgra.Freeze();

                int w = bgra.PixelWidth, h = bgra.PixelHeight;
                long pixels = (long)w * h;
                if (pixels <= 0) return false;

                // Rows are tightly packed, so pixel i starts at byte i*4.
                int stride = w * 4;
                var buf = new byte[(long)stride * h];
                bgra.CopyPixels(buf, stride, 0);

                long step = Math.Max(1, pixels / AlphaSampleBudget);
                for (long i = 0; i < pixels; i += step)
                {
                    // Any alpha below 255, even partial, keeps the PNG path.
                    if (buf[i * 4 + 3] < 255) return true;
                }
                return false;
            }
            catch
            {
                // A failed scan counts as opaque, which sends the image down the JPEG path.
                return false;
            }
        }

        internal static bool IsPngMagic(byte[] bytes)
        {
            // The 8-byte PNG file signature. Shorter input is never PNG.
            return bytes.Length >= 8
                && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47
                && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A;
        }
    }
}
