using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Threading;
using System.Threading.Tasks;

namespace DiskSpace
{
    // Finds photographs that look alike.
    //
    // Each picture is turned into a 32x32 greyscale thumbnail and fingerprinted
    // twice: by its frequency content (perceptual hash) and by its left-to-right
    // brightness steps (difference hash). Pictures whose proportions and both
    // fingerprints are close are put in one group.
    internal static class Similar
    {
        /// <summary>
        /// Kept lower case and without the dot, the form IsPhoto reduces an extension to before
        /// looking it up.
        /// </summary>
        public static readonly string[] Exts = { "jpg", "jpeg", "jfif", "png",
            "bmp", "webp", "heic", "heif", "gif", "tif", "tiff" };

        // Smallest picture looked at. Thumbnails and icons are not worth it.
        public const long Min = 20L * 1024;

        // Largest difference between two fingerprints, out of 64 bits, for
        // copies that are very alike.
        public const int VeryP = 6, VeryD = 9;
        // The same for copies that are only close.
        public const int CloseP = 12, CloseD = 16;

        public static bool IsPhoto(string path)
        {
            // Case does not matter: "IMG_1.JPG" and "img_1.jpg" both give "jpg".
            string e = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            return Array.IndexOf(Exts, e) >= 0;
        }

        // Reads the picture once: size, EXIF orientation and the fingerprint.
        // Returns null for anything that will not decode (and for icons).
        public static Pic Look(string path, long size, DateTime made, DateTime changed)
        {
            try
            {
                // Shared for reading, writing and deleting, so a file another program holds open
                // is still read, and that program is not blocked.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    // Only the first frame's size and orientation are wanted here, so delayed
                    // creation spares decoding pixels that would be thrown away.
                    BitmapDecoder dec = BitmapDecoder.Create(fs,
                        BitmapCreateOptions.DelayCreation | BitmapCreateOptions.IgnoreColorProfile,
                        BitmapCacheOption.None);
                    BitmapFrame fr = dec.Frames[0];
                    int W = fr.PixelWidth, H = fr.PixelHeight;
                    // Either side under 160 pixels is enough to skip the picture, and the check
                    // runs before the costlier decode below.
                    if (W < 160 || H < 160) return null;        // an icon, a button
                    int orient = Orientation(fr);

                    // The decoder has already read from the stream, and the second load must start
                    // at the first byte.
                    fs.Position = 0;
                    BitmapImage src = new BitmapImage();
                    src.BeginInit();
                    src.StreamSource = fs;
                    // OnLoad decodes everything during EndInit, so the stream can close when the
                    // using block ends.
                    src.CacheOption = BitmapCacheOption.OnLoad;
                    src.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // The fingerprint only needs a 32x32 thumbnail, so decode
                    // at 64 rather than keeping the whole image in memory.
                    src.DecodePixelWidth = 64;
                    // With both sizes set, the picture is squeezed to 64x64 whatever its shape, so
                    // the fingerprint ignores proportions. Those are compared separately through
                    // Aspect.
                    src.DecodePixelHeight = 64;
                    src.EndInit();
                    src.Freeze();

                    // Gray8 is one byte per pixel, so a row is dw bytes and dw serves as the
                    // stride below.
                    FormatConvertedBitmap gray = new FormatConvertedBitmap(src, PixelFormats.Gray8, null, 0);
                    gray.Freeze();
                    int dw = gray.PixelWidth, dh = gray.PixelHeight;
                    byte[] px = new byte[dw * dh];
                    gray.CopyPixels(px, dw, 0);

                    // 32x32 luma thumbnail by box averaging: stable when the
                    // picture is resampled, unlike a plain point sample.
                    double[,] m = new double[32, 32];
                    for (int y = 0; y < 32; y++)
                        for (int x = 0; x < 32; x++)
                        {
                            // Cell x covers columns x0 up to but not including x1. With dw = 64,
                            // cell 5 averages columns 10 and 11. Max keeps every cell at least one
                            // pixel wide, so n is never zero below.
                            int x0 = x * dw / 32, x1 = Math.Max(x0 + 1, (x + 1) * dw / 32);
                            int y0 = y * dh / 32, y1 = Math.Max(y0 + 1, (y + 1) * dh / 32);
                            double s = 0; int n = 0;
                            for (int yy = y0; yy < y1; yy++)
                                for (int xx = x0; xx < x1; xx++) { s += px[yy * dw + xx]; n++; }
                            m[y, x] = s / n;
                        }
                    // Fingerprint the way the camera held it.
                    m = Upright(m, orient);

                    // A blank sheet, a shadow, a screenshot of a black window:
                    // nothing to tell two apart. Needs real contrast.
                    double mean = 0, var = 0;
                    foreach (double v in m) mean += v;
                    mean /= 1024;
                    foreach (double v in m) var += (v - mean) * (v - mean);
                    // The mean squared deviation must reach 12, a standard deviation of about 3.5
                    // grey levels out of 255. Flatter pictures give fingerprints that match too
                    // easily.
                    if (var / 1024 < 12) return null;

                    // W, H and Aspect describe the picture as shown. A 4000x3000 frame with
                    // orientation 6 becomes 3000 wide and 4000 high, with Aspect 0.75.
                    bool turn = orient >= 5;      // EXIF 5-8: the camera held it on its side
                    return new Pic
                    {
                        Path = path, Size = size, Made = made, Changed = changed,
                        W = turn ? H : W, H = turn ? W : H, Orient = orient,
                        Aspect = (double)(turn ? H : W) / (turn ? W : H),
                        P = PHash(m), D = DHash(m)
                    };
                }
            }
            catch { return null; }
        }

        // The EXIF orientation tag (1..8). Where the metadata is missing, the
        // picture is taken as it is stored.
        static int Orientation(BitmapFrame fr)
        {
            try
            {
                BitmapMetadata md = fr.Metadata as BitmapMetadata;
                if (md != null)
                {
                    object o = md.GetQuery("System.Photo.Orientation");
                    if (o != null)
                    {
                        int v = Convert.ToInt32(o);
                        if (v >= 1 && v <= 8) return v;
                    }
                }
            }
            catch { }
            // Missing, unreadable or out-of-range tags all count as 1, so callers always get a
            // value in 1..8.
            return 1;
        }

        // Puts the thumbnail the right way up for EXIF orientations 2-8: the
        // flips and the turns a camera or phone writes.
        static double[,] Upright(double[,] a, int o)
        {
            // Orientation 1 returns the same array, not a copy.
            if (o <= 1) return a;
            int S = 32;
            double[,] b = new double[S, S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    double v;
                    switch (o)
                    {
                        // Each case picks the source cell that lands at (y, x). 2 to 4 are
                        // mirrorings and a half turn, 5 and 7 swap rows with columns, and 6 and 8
                        // are quarter turns in opposite directions. The default serves 8, the only
                        // value Orientation leaves for it.
                        case 2:  v = a[y, S - 1 - x]; break;
                        case 3:  v = a[S - 1 - y, S - 1 - x]; break;
                        case 4:  v = a[S - 1 - y, x]; break;
                        case 5:  v = a[x, y]; break;
                        case 6:  v = a[S - 1 - x, y]; break;
                        case 7:  v = a[S - 1 - x, S - 1 - y]; break;
                        default: v = a[x, S - 1 - y]; break;
                    }
                    b[y, x] = v;
                }
            return b;
        }

        // Perceptual hash: the 8x8 lowest frequencies of the DCT, each bit
        // taken against their own median. Robust to brightness, contrast,
        // mild colour and JPEG noise.
        static double[,] cosT;   // DCT basis, pure internal state

        static ulong PHash(double[,] m)
        {
            // The table is filled in a local and stored only when complete. Callers on several
            // LookAll threads may each build it, always with the same values.
            if (cosT == null)
            {
                double[,] t = new double[8, 32];
                for (int u = 0; u < 8; u++)
                    for (int x = 0; x < 32; x++)
                        t[u, x] = Math.Cos((2 * x + 1) * u * Math.PI / 64.0);
                cosT = t;
            }
            // 2-D DCT as rows then columns, freq[row][col].
            double[,] r = new double[32, 8];
            for (int x = 0; x < 32; x++)
                for (int v = 0; v < 8; v++)
                {
                    double s = 0;
                    // Here x indexes the rows of m and y its columns, so each row is transformed
                    // along its length.
                    for (int y = 0; y < 32; y++) s += m[x, y] * cosT[v, y];
                    r[x, v] = s;
                }
            double[] f = new double[64];
            for (int u = 0; u < 8; u++)
                for (int v = 0; v < 8; v++)
                {
                    double s = 0;
                    for (int x = 0; x < 32; x++) s += r[x, v] * cosT[u, x];
                    f[u * 8 + v] = s;
                }
            // The first coefficient follows overall brightness only, so it is kept out of the
            // threshold.
            double[] sorted = f.Skip(1).OrderBy(x => x).ToArray();  // skip DC
            double med = (sorted[31] + sorted[32]) / 2;
            ulong h = 0;
            // Bit u*8+v stands for row frequency u and column frequency v.
            for (int i = 0; i < 64; i++) if (f[i] > med) h |= 1UL << i;
            return h;
        }

        // Difference hash: 64 bits of left-to-right brightness steps over an
        // 8x9 grid of the whole picture.
        static ulong DHash(double[,] m)
        {
            double[,] s = new double[8, 9];
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 9; x++)
                {
                    // There are nine columns of 3 or 4 thumbnail pixels: x = 0 covers 0..2 and x =
                    // 8 covers 28..31. Each of the eight rows covers four thumbnail rows.
                    int x0 = x * 32 / 9, x1 = Math.Max(x0 + 1, (x + 1) * 32 / 9);
                    double sum = 0; int n = 0;
                    for (int yy = y * 4; yy < y * 4 + 4; yy++)
                        for (int xx = x0; xx < x1; xx++) { sum += m[yy, xx]; n++; }
                    s[y, x] = sum / n;
                }
            ulong h = 0; int b = 0;
            for (int y = 0; y < 8; y++)
                for (int x = 0; x < 8; x++) { if (s[y, x] < s[y, x + 1]) h |= 1UL << b; b++; }
            return h;
        }

        /// <summary>
        /// Counts the set bits. Given the XOR of two fingerprints, it gives how many bits differ,
        /// so Bits(0xF0) is 4.
        /// </summary>
        public static int Bits(ulong v)
        {
            v = v - ((v >> 1) & 0x5555555555555555UL);
            v = (v & 0x3333333333333333UL) + ((v >> 2) & 0x3333333333333333UL);
            return (int)(((v + (v >> 4) & 0x0F0F0F0F0F0F0F0FUL) * 0x0101010101010101UL) >> 56);
        }

        // Puts look-alike pictures together. Pictures are taken largest,
        // heaviest and oldest first, and each one that is not yet in a group
        // gathers every later one of nearly the same proportions whose two
        // fingerprints are within the limits.
        public static List<List<Pic>> Group(List<Pic> pics, bool close, Func<bool> cancel)
        {
            int maxP = close ? CloseP : VeryP, maxD = close ? CloseD : VeryD;
            // The allowed spread of Aspect as a fraction: 3% for very alike, 8% for close.
            double tol = close ? 0.08 : 0.03;
            // The first picture of a group is the one the rest are measured against, so the
            // largest comes first. The long cast keeps W*H from overflowing int for very large
            // frames.
            List<Pic> ordered = pics.OrderByDescending(p => (long)p.W * p.H)
                .ThenByDescending(p => p.Size).ThenBy(p => p.Made).ToList();
            int n = ordered.Count;
            // Indices sorted by proportions, so only near ones are compared.
            int[] byAspect = Enumerable.Range(0, n).OrderBy(i => ordered[i].Aspect).ToArray();
            double[] aspects = byAspect.Select(i => ordered[i].Aspect).ToArray();
            bool[] used = new bool[n];
            List<List<Pic>> groups = new List<List<Pic>>();
            for (int i = 0; i < n; i++)
            {
                if (used[i]) continue;
                // Cancellation is polled once every 256 pictures.
                if ((i & 255) == 0 && cancel()) break;
                Pic a = ordered[i];
                // An Aspect of 1.5 with tol 0.03 searches 1.455 to 1.545.
                double lo = a.Aspect * (1 - tol), hi = a.Aspect * (1 + tol);
                // Among equal aspects, BinarySearch may land on any of them, and ~start is the
                // insertion point when none equals lo. The loop steps back to the first entry not
                // below lo.
                int start = Array.BinarySearch(aspects, lo);
                if (start < 0) start = ~start;
                while (start > 0 && aspects[start - 1] >= lo) start--;
                List<Pic> g = null;
                for (int r = start; r < n && aspects[r] <= hi; r++)
                {
                    int j = byAspect[r];
                    // Earlier pictures have already gathered theirs, and j == i is the picture
                    // itself.
                    if (j <= i || used[j]) continue;
                    Pic b = ordered[j];
                    // Each picture is compared with the group's first only, never with the others
                    // in the group.
                    if (Bits(a.P ^ b.P) <= maxP && Bits(a.D ^ b.D) <= maxD)
                    {
                        if (g == null) g = new List<Pic> { a };
                        g.Add(b);
                        used[j] = true;
                    }
                }
                used[i] = true;
                // A picture with no match forms no group.
                if (g != null) groups.Add(g);
            }
            return groups;
        }

        // Where a photo comes from, read off the way it is named and kept. The
        // phone and the chat apps write their names for all to see, and a copy
        // found under one of their folders says where it too has come from.
        public static string Source(string path)
        {
            // The path is lower-cased once, so every test below ignores case.
            string p = path.ToLowerInvariant();
            string f = Path.GetFileName(p);
            // The first test that matches wins, so a WhatsApp-named file under DCIM counts as
            // WhatsApp.
            if (p.Contains("whatsapp") || System.Text.RegularExpressions.Regex.IsMatch(
                    f, @"^(img|vid)-\d{8}-wa\d+")) return "WhatsApp";
            if (p.Contains("telegram") || f.StartsWith("photo_20")) return "Telegram";
            if (p.Contains("screenshot") || f.StartsWith("screen shot") ||
                f.StartsWith("screenshot")) return "Screenshot";
            // Backslashes mean only Windows paths match.
            if (p.Contains("\\camera") || p.Contains("\\dcim\\") ||
                System.Text.RegularExpressions.Regex.IsMatch(
                    f, @"^(img_\d|dsc|pxl_|dji_|gopr|p\d{7})")) return "Camera";
            if (p.Contains("\\downloads\\")) return "Download";
            // An empty string means no source was recognised.
            return "";
        }

        // A small JPEG of the picture, the right way up, as a data URL.
        // Returns "" for anything it could not read.
        public static string Thumb(string path, int orient)
        {
            try
            {
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete))
                {
                    BitmapImage m = new BitmapImage();
                    m.BeginInit();
                    m.StreamSource = fs;
                    m.CacheOption = BitmapCacheOption.OnLoad;
                    m.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                    // Narrower for pictures that will be turned on their side.
                    m.DecodePixelWidth = orient >= 5 ? 240 : 360;
                    m.EndInit();
                    m.Freeze();
                    BitmapSource final = m;
                    if (orient > 1)
                    {
                        TransformGroup tg = new TransformGroup();
                        if (orient == 2 || orient == 4 || orient == 5 || orient == 7)
                            tg.Children.Add(new ScaleTransform(orient == 4 ? 1 : -1, orient == 4 ? -1 : 1));
                        int angle = (orient == 3 || orient == 4) ? 180
                                  : (orient == 5 || orient == 8) ? 270
                                  : (orient == 6 || orient == 7) ? 90 : 0;
                        // 4 needs the vertical flip and nothing more, since a half turn on top
                        // would leave a left-right mirror.
                        if (orient == 4) angle = 0;   // the vertical flip alone
                        if (angle != 0) tg.Children.Add(new RotateTransform(angle));
                        TransformedBitmap tb = new TransformedBitmap(m, tg);
                        tb.Freeze();
                        final = tb;
                    }
                    JpegBitmapEncoder enc = new JpegBitmapEncoder { QualityLevel = 80 };
                    enc.Frames.Add(BitmapFrame.Create(final));
                    using (MemoryStream ms = new MemoryStream())
                    {
                        enc.Save(ms);
                        // The JPEG bytes are written in Base64 behind the media-type prefix.
                        return "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
            }
            catch { return ""; }
        }

        // Reads every picture for its fingerprint. The work is split over the
        // machine's cores, leaving one free, and runs at low priority so the
        // window stays usable for the whole pass.
        public static List<Pic> LookAll(List<Dupes.Hit> files, Action<int> done, Func<bool> cancel)
        {
            var bag = new System.Collections.Concurrent.ConcurrentBag<Pic>();
            int n = 0;
            ParallelOptions po = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Math.Min(4, Environment.ProcessorCount - 1))
            };
            Parallel.ForEach(files, po, (h, st) =>
            {
                // Stop lets running iterations finish but starts no new ones.
                if (cancel()) { st.Stop(); return; }
                // Everything else in the app still comes first.
                ThreadPriority prev = Thread.CurrentThread.Priority;
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                try
                {
                    Pic one = Look(h.Path, h.Size, h.Made, h.Changed);
                    if (one != null) bag.Add(one);
                }
                finally { Thread.CurrentThread.Priority = prev; }
                // Called on worker threads. Each call gets a distinct count, but calls may arrive
                // out of order.
                done(Interlocked.Increment(ref n));
            });
            // The bag does not keep the order of files, and Group sorts for itself.
            return bag.ToList();
        }

        public class Pic
        {
            public string Path;
            public long Size;
            public DateTime Made;
            public DateTime Changed;
            public int W;
            public int H;
            public ulong P;
            public ulong D;
            public double Aspect;
            public int Orient = 1;
        }
    }
}
