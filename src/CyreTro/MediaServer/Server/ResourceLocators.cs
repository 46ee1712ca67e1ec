/*
 * Serves media-server content over HTTP through locators that resolve the first path segment. The
 * audio and album-artwork locators look that segment up as a hash in the database. They then
 * return the item's file, or pass the stored artwork filename on to an image locator. The
 * container-artwork locator parses the first segment as a tag id, picks the year or weight locator
 * registered for that tag, and forwards the remaining segments. Those two locators paint a 320 by
 * 320 box from shaded four-sided faces with GDI+ and return it as an in-memory PNG. Each locator
 * returns null for an empty path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using CyreTro.Http;
using CyreTro.Os.App;

namespace CyreTro.MediaServer.Server
{
    /// <summary>
    /// Resolves album artwork. The first segment is matched against the Album tag, and the artwork
    /// filename stored on that item is passed with the query to the injected image locator, whose
    /// result is returned unchanged.
    /// </summary>
    public class ResourceLocatorArtwork : IHttpResourceLocator
    {
        private IDatabase iDatabase;
        private ITagManager iTagManager;
        private IImageResourceLocator iResourceLocator;

        public ResourceLocatorArtwork(IDatabase aDatabase, ITagManager aTagManager, IImageResourceLocator aImageResourceLocator)
        {
            iDatabase = aDatabase;
            iTagManager = aTagManager;
            iResourceLocator = aImageResourceLocator;
        }

        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            if (aPath.Any())
            {
                // Only the first segment is used; any further segments are ignored.
                string hashAlbum = aPath.First();
                IItem itemAlbum = iDatabase.FindItem(iTagManager.Audio.Album, hashAlbum);
                if (itemAlbum != null)
                {
                    string filenameArtwork = iDatabase.FindValue(itemAlbum, iTagManager.Audio.AlbumArtworkFilename);
                    // An unknown album and an album with no artwork filename both fall through to
                    // null.
                    if (filenameArtwork != null)
                    {
                        return iResourceLocator.Find(filenameArtwork, aQuery);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the codecs jpg and png to MIME strings; any other value, matched case-sensitively,
        /// gives null.
        /// </summary>
        private string GetArtworkMimeType(string aCodec)
        {
            switch (aCodec)
            {
                case "jpg":
                    return "image/x-jpg";
                case "png":
                    return "image/x-png";
                default:
                    break;
            }

            return null;
        }
    }

    /// <summary>
    /// Resolves an audio file from the hash in the first segment. It serves the item's System.Path
    /// value with a MIME type derived from its Audio.Codec value.
    /// </summary>
    public class ResourceLocatorAudio : IHttpResourceLocator
    {
        private IDatabase iDatabase;
        private ITagManager iTagManager;

        public ResourceLocatorAudio(IDatabase aDatabase, ITagManager aTagManager)
        {
            iDatabase = aDatabase;
            iTagManager = aTagManager;
        }

        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            if (aPath.Any())
            {
                string hash = aPath.First();
                IItem item = iDatabase.FindItem(iTagManager.Global.Hash, hash);
                if (item != null)
                {
                    string filename = iDatabase.FindValue(item, iTagManager.System.Path);
                    string codec = iDatabase.FindValue(item, iTagManager.Audio.Codec);
                    string mimetype = null;
                    // A missing codec leaves the MIME type null rather than failing; an
                    // unrecognised codec also yields null through GetAudioMimeType.
                    if (codec != null) 
                    {
                        mimetype = GetAudioMimeType(codec);
                    }
                    return new HttpResourceFile(mimetype, filename);
                }
            }
            return null;
        }

        /// <summary>
        /// Static, so it needs no locator instance. Only flac and mp3 are recognised, matched
        /// case-sensitively; anything else returns null.
        /// </summary>
        internal static string GetAudioMimeType(string aCodec)
        {
            switch (aCodec)
            {
                case "flac":
                    return "audio/x-flac";
                case "mp3":
                    return "audio/x-mpeg";
                default:
                    break;
            }

            return null;
        }
    }

    /// <summary>
    /// Forward-only cursor over a byte array: iPosition advances on every Discard and Read, and
    /// iBytes holds the array length captured at construction.
    /// </summary>
    class HttpResourceStreamBuffer : IHttpResourceStream
    {
        private byte[] iBuffer;
        private uint iBytes;
        private uint iPosition;

        public HttpResourceStreamBuffer(byte[] aBuffer)
        {
            iBuffer = aBuffer;
            iBytes = (uint)iBuffer.Length;
            iPosition = 0;
        }

        public void Discard(uint aBytes)
        {
            iPosition += aBytes;
        }
 
        /// <summary>
        /// Clamps the request to the bytes left, so reading past the end returns a shorter array.
        /// Example: on a 10-byte buffer at position 8, Read(5) gives an amount of 2 and leaves the
        /// position at 10, and a further Read returns an empty array.
        /// </summary>
        public byte[] Read(uint aBytes)
        {
            uint amount = aBytes;
            if (iPosition + amount > iBytes)
            {
                amount = iBytes - iPosition;
            }
            byte[] data = new byte[amount];
            Array.Copy(iBuffer, iPosition, data, 0, amount);
            iPosition += amount;
            return data;
        }

        /// <summary>
        /// Nothing to release, because the stream only wraps a managed array.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// In-memory resource whose MIME type goes to the HttpResource base. Bytes is the array length
    /// captured at construction. Each Open returns a new stream at position zero over the same
    /// array, so each reader keeps its own position.
    /// </summary>
    class HttpResourceBuffer : HttpResource, IHttpResource
    {
        private byte[] iBuffer;
        private uint iBytes;

        public HttpResourceBuffer(string aMimetype, byte[] aBuffer)
            : base(aMimetype)
        {
            iBuffer = aBuffer;
            iBytes = (uint)iBuffer.Length;
        }

        public uint Bytes
        {
            get
            {
                return iBytes;
            }
        }

        public IHttpResourceStream Open()
        {
            return new HttpResourceStreamBuffer(iBuffer);
        }
    }

    /// <summary>
    /// Immutable hue/saturation/luminance triple. The converters below use hue in degrees from 0 to
    /// 360, and saturation and luminance from 0 to 1.
    /// </summary>
    public struct HSL
    {
        private readonly double iHue;
        private readonly double iSaturation;
        private readonly double iLuminance;

        public HSL(double aHue, double aSaturation, double aLuminence)
        {
            iHue = aHue;
            iSaturation = aSaturation;
            iLuminance = aLuminence;
        }
        public double H { get { return iHue; } }
        public double S { get { return iSaturation; } }
        public double L { get { return iLuminance; } }
    }

    /// <summary>
    /// Paints box artwork for a weight. The first segment must be Gold, Silver or Bronze, and the
    /// PNG of that name under the app root is drawn skewed onto one face of the box.
    /// </summary>
    public class ResourceLocatorContainerArtworkAudioWeight : IHttpResourceLocator
    {
        /// <summary>
        /// Face corners are written on a small grid and multiplied by this value. For example, the
        /// grid's 8-by-10 extent becomes 256 by 320 pixels.
        /// </summary>
        private const int kScaleFactor = 32;

        private string iPathGold;
        private string iPathSilver;
        private string iPathBronze;

        public ResourceLocatorContainerArtworkAudioWeight(string aAppRoot)
        {
            iPathGold = Path.Combine(aAppRoot, "gold.png");
            iPathSilver = Path.Combine(aAppRoot, "silver.png");
            iPathBronze = Path.Combine(aAppRoot, "bronze.png");
        }

        /// <summary>
        /// Fills any closed four-point polygon. Three lines join the scaled corners in order, and
        /// CloseFigure adds the edge from the last corner back to the first. Example: corner (4,
        /// 10) becomes pixel (128, 320).
        /// </summary>
        private void FillTrapezoid(Graphics aGraphics, Color aColor, int aX1, int aY1, int aX2, int aY2, int aX3, int aY3, int aX4, int aY4)
        {
            using (SolidBrush brush = new SolidBrush(aColor))
            {
                using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    path.AddLine(new Point((aX1 * kScaleFactor), (aY1 * kScaleFactor)), new Point((aX2 * kScaleFactor), (aY2 * kScaleFactor)));
                    path.AddLine(new Point((aX2 * kScaleFactor), (aY2 * kScaleFactor)), new Point((aX3 * kScaleFactor), (aY3 * kScaleFactor)));
                    path.AddLine(new Point((aX3 * kScaleFactor), (aY3 * kScaleFactor)), new Point((aX4 * kScaleFactor), (aY4 * kScaleFactor)));

                    path.CloseFigure();

                    aGraphics.FillPath(brush, path);
                }
            }
        }

        /// <summary>
        /// Converts RGB to HSL. Channels are scaled to 0..1, hue comes from whichever channel is
        /// largest, luminance is the mean of max and min, and saturation uses the formula for the
        /// half of the luminance range it falls in. Example: (255, 128, 0) gives hue about 30,
        /// luminance 0.5 and saturation 1.
        /// </summary>
        public static HSL ColorToHSL(Color aColor)
        {
            double hue = 0;
            double saturation = 0;
            double luminance = 0;

            double var_R = ((double)aColor.R / 255);
            double var_G = ((double)aColor.G / 255);
            double var_B = ((double)aColor.B / 255);

            double var_Min = Math.Min(var_R, Math.Min(var_G, var_B));
            double var_Max = Math.Max(var_R, Math.Max(var_G, var_B));

            // Greys have no hue, and this branch also keeps the hue formulas below from dividing
            // by zero.
            if (var_Max == var_Min)
            {
                hue = 0;
            }
            else if (var_Max == var_R && var_G >= var_B)
            {
                hue = 60 * (var_G - var_B) / (var_Max - var_Min);
            }
            else if (var_Max == var_R && var_G < var_B)
            {
                // Adding 360 keeps hue non-negative when red is largest and blue exceeds green.
                hue = 60 * (var_G - var_B) / (var_Max - var_Min) + 360;
            }
            else if (var_Max == var_G)
            {
                hue = 60 * (var_B - var_R) / (var_Max - var_Min) + 120;
            }
            else if (var_Max == var_B)
            {
                hue = 60 * (var_R - var_G) / (var_Max - var_Min) + 240;
            }

            luminance = (var_Max + var_Min) / 2;

            // Zero luminance is black. Splitting the rest at 0.5 keeps each saturation denominator
            // positive, because white is caught by the equal max and min test.
            if (luminance == 0 || var_Max == var_Min)
            {
                saturation = 0;
            }
            else if ((0 < luminance) && (luminance <= 0.5))
            {
                saturation = (var_Max - var_Min) / (var_Max + var_Min);
            }
            else if (luminance > 0.5)
            {
                saturation = (var_Max - var_Min) / (2 - (var_Max + var_Min));
            }

            return new HSL(hue, saturation, luminance);
        }

        /// <summary>
        /// Converts HSL back to RGB. When saturation is zero, a grey is returned directly.
        /// Otherwise temp1 and temp2 bound each channel. Each channel's hue, offset by a third for
        /// red and blue, is wrapped into 0..1 and mapped through a piecewise-linear ramp.
        /// </summary>
        public static Color HSLtoColor(HSL aColor)
        {
            int grey;
            if (aColor.S == 0)                       //HSL values = From 0 to 1
            {
                // Math.Min caps the grey at 255, since CreateBox scales luminance by up to 1.2.
                grey = Math.Min(255, (int)(aColor.L * 255));      //RGB results = From 0 to 255
                return Color.FromArgb(grey, grey, grey);
            }

            double temp1 = 0;
            if (aColor.L < 0.5)
            {
                temp1 = aColor.L * (1.0 + aColor.S);
            }
            else
            {
                temp1 = aColor.L + aColor.S - aColor.L * aColor.S;
            }
            double temp2 = 2 * aColor.L - temp1;

            double normHue = aColor.H / 360;

            double[] tempIntArray = new double[3];
            tempIntArray[0] = normHue + 1.0 / 3;
            tempIntArray[1] = normHue;
            tempIntArray[2] = normHue - 1.0 / 3;

            // Example: hue 30, S 1, L 0.5 gives temp1 = 1 and temp2 = 0. Red's 0.417 is below one
            // half, so it becomes 1. Green's 0.083 ramps to 0.5. Blue's wrapped 0.75 falls to 0.
            // The truncating casts then give (255, 127, 0).
            for (int ii = 0; ii < 3; ii++)
            {
                if (tempIntArray[ii] < 0)                     //RGB Channels(tempIntArray[0 - 2])
                {
                    tempIntArray[ii] += 1;
                }
                if (tempIntArray[ii] > 1)
                {
                    tempIntArray[ii] -= 1;
                }
                if (6 * tempIntArray[ii] < 1)                 // normalized RGB
                {
                    tempIntArray[ii] = temp2 + (temp1 - temp2) * 6 * tempIntArray[ii];
                }
                else if (2 * tempIntArray[ii] < 1)
                {
                    tempIntArray[ii] = temp1;
                }
                else if (3 * tempIntArray[ii] < 2)
                {
                    tempIntArray[ii] = temp2 + (temp1 - temp2) * (2.0 / 3 - tempIntArray[ii]) * 6;
                }
                else
                {
                    tempIntArray[ii] = temp2;
                }
            }
            int red = (int)(tempIntArray[0] * 255);            //RGB pushed back to 255 range
            int green = (int)(tempIntArray[1] * 255);
            int blue = (int)(tempIntArray[2] * 255);
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Derives four shades by scaling luminance by 1.1, 1.2, 0.9 and 0.8, and paints five faces
        /// on a 320 by 320 bitmap. It then installs an affine transform and draws the supplied
        /// image at 96 by 96 through it, so the image appears skewed onto the box. The caller
        /// disposes the returned bitmap.
        /// </summary>
        private Image CreateBox(Color aColor, Image aImage)
        {
            HSL hslBackColor = ColorToHSL(aColor);
            HSL hslBackColorLight = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 1.1);
            HSL hslBackColorLight2 = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 1.2);
            HSL hslBackColorDark = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 0.9);
            HSL hslBackColorDark2 = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 0.8);

            Color backColor = aColor;
            Color backColorLight = HSLtoColor(hslBackColorLight);
            Color backColorLight2 = HSLtoColor(hslBackColorLight2);
            Color backColorDark = HSLtoColor(hslBackColorDark);
            Color backColorDark2 = HSLtoColor(hslBackColorDark2);

            Bitmap bitmap = new Bitmap(320, 320); // kScaleFactor
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // background
                FillTrapezoid(graphics, backColor, 0, 3, 4, 0, 4, 4, 0, 7);
                FillTrapezoid(graphics, backColorLight, 4, 0, 4, 4, 8, 7, 8, 3);
                FillTrapezoid(graphics, backColorLight2, 0, 7, 4, 4, 8, 7, 4, 10);
                FillTrapezoid(graphics, backColorDark, 0, 3, 4, 6, 4, 10, 0, 7);
                FillTrapezoid(graphics, backColorDark2, 4, 6, 4, 10, 8, 7, 8, 3);

                PointF[] transformation = { new PointF(128, 192), new PointF(256, 96), new PointF(128, 320) };
                // Maps the rectangle (0, 0, 160, 128) onto the parallelogram with top-left (128,
                // 192), top-right (256, 96) and bottom-left (128, 320). For example, the
                // rectangle's top-right (160, 0) lands at (256, 96).
                using (Matrix matrix = new Matrix(new Rectangle(0, 0, 160, 128), transformation)) // kScaleFactor
                {
                    graphics.Transform = matrix;
                    graphics.DrawImage(aImage, 32, 16, 96, 96); // kScaleFactor
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Gold, Silver and Bronze are matched case-sensitively, and any other first segment
        /// returns null before any file is opened. The loaded image, the generated box and the
        /// stream are all disposed, and only the PNG bytes survive in the returned resource.
        /// </summary>
        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            if (aPath.Any())
            {
                Image imageForBack = null;

                switch (aPath.First())
                {
                    case "Gold": imageForBack = Image.FromFile(iPathGold); break;
                    case "Silver": imageForBack = Image.FromFile(iPathSilver); break;
                    case "Bronze": imageForBack = Image.FromFile(iPathBronze); break;
                    default:
                        return null;
                }

                Color backColor = Color.FromArgb(59, 103, 206);

                using (imageForBack)
                {
                    using (Image image = CreateBox(backColor, imageForBack))
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            image.Save(stream, ImageFormat.Png);
                            // ToArray copies the stream's contents, so the buffer resource stays
                            // valid after the stream is disposed.
                            return new HttpResourceBuffer("image/png", stream.ToArray());
                        }
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Paints box artwork for a year: the first segment is parsed as a year, its decade picks the
    /// face colour, and the year is written in white on the box.
    /// </summary>
    public class ResourceLocatorContainerArtworkAudioYear : IHttpResourceLocator
    {
        private const int kScaleFactor = 32;

        private Color[] iDecadeColors;

        public ResourceLocatorContainerArtworkAudioYear()
        {
            // Indexed by decade counted from 1940; GetDecadeColor caps the index at 9.
            iDecadeColors = new Color[10]
            {
                Color.Olive,
                Color.Gold,
                Color.HotPink,
                Color.Orange,
                Color.Cyan,
                Color.Green,
                Color.Chocolate,
                Color.Crimson,
                Color.Violet,
                Color.Teal
            };
        }

        private void FillTrapezoid(Graphics aGraphics, Color aColor, int aX1, int aY1, int aX2, int aY2, int aX3, int aY3, int aX4, int aY4)
        {
            using (SolidBrush brush = new SolidBrush(aColor))
            {
                using (System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath())
                {
                    path.AddLine(new Point((aX1 * kScaleFactor), (aY1 * kScaleFactor)), new Point((aX2 * kScaleFactor), (aY2 * kScaleFactor)));
                    path.AddLine(new Point((aX2 * kScaleFactor), (aY2 * kScaleFactor)), new Point((aX3 * kScaleFactor), (aY3 * kScaleFactor)));
                    path.AddLine(new Point((aX3 * kScaleFactor), (aY3 * kScaleFactor)), new Point((aX4 * kScaleFactor), (aY4 * kScaleFactor)));

                    path.CloseFigure();

                    aGraphics.FillPath(brush, path);
                }
            }
        }

        public static HSL ColorToHSL(Color aColor)
        {
            double hue = 0;
            double saturation = 0;
            double luminance = 0;

            double var_R = ((double)aColor.R / 255);
            double var_G = ((double)aColor.G / 255);
            double var_B = ((double)aColor.B / 255);

            double var_Min = Math.Min(var_R, Math.Min(var_G, var_B));
            double var_Max = Math.Max(var_R, Math.Max(var_G, var_B));

            if (var_Max == var_Min)
            {
                hue = 0;
            }
            else if (var_Max == var_R && var_G >= var_B)
            {
                hue = 60 * (var_G - var_B) / (var_Max - var_Min);
            }
            else if (var_Max == var_R && var_G < var_B)
            {
                hue = 60 * (var_G - var_B) / (var_Max - var_Min) + 360;
            }
            else if (var_Max == var_G)
            {
                hue = 60 * (var_B - var_R) / (var_Max - var_Min) + 120;
            }
            else if (var_Max == var_B)
            {
                hue = 60 * (var_R - var_G) / (var_Max - var_Min) + 240;
            }

            luminance = (var_Max + var_Min) / 2;

            if (luminance == 0 || var_Max == var_Min)
            {
                saturation = 0;
            }
            else if ((0 < luminance) && (luminance <= 0.5))
            {
                saturation = (var_Max - var_Min) / (var_Max + var_Min);
            }
            else if (luminance > 0.5)
            {
                saturation = (var_Max - var_Min) / (2 - (var_Max + var_Min));
            }

            return new HSL(hue, saturation, luminance);
        }

        public static Color HSLtoColor(HSL aColor)
        {
            int grey;
            if (aColor.S == 0)                       //HSL values = From 0 to 1
            {
                grey = Math.Min(255, (int)(aColor.L * 255));      //RGB results = From 0 to 255
                return Color.FromArgb(grey, grey, grey);
            }

            double temp1 = 0;
            if (aColor.L < 0.5)
            {
                temp1 = aColor.L * (1.0 + aColor.S);
            }
            else
            {
                temp1 = aColor.L + aColor.S - aColor.L * aColor.S;
            }
            double temp2 = 2 * aColor.L - temp1;

            double normHue = aColor.H / 360;

            double[] tempIntArray = new double[3];
            tempIntArray[0] = normHue + 1.0 / 3;
            tempIntArray[1] = normHue;
            tempIntArray[2] = normHue - 1.0 / 3;

            for (int ii = 0; ii < 3; ii++)
            {
                if (tempIntArray[ii] < 0)                     //RGB Channels(tempIntArray[0 - 2])
                {
                    tempIntArray[ii] += 1;
                }
                if (tempIntArray[ii] > 1)
                {
                    tempIntArray[ii] -= 1;
                }
                if (6 * tempIntArray[ii] < 1)                 // normalized RGB
                {
                    tempIntArray[ii] = temp2 + (temp1 - temp2) * 6 * tempIntArray[ii];
                }
                else if (2 * tempIntArray[ii] < 1)
                {
                    tempIntArray[ii] = temp1;
                }
                else if (3 * tempIntArray[ii] < 2)
                {
                    tempIntArray[ii] = temp2 + (temp1 - temp2) * (2.0 / 3 - tempIntArray[ii]) * 6;
                }
                else
                {
                    tempIntArray[ii] = temp2;
                }
            }
            int red = (int)(tempIntArray[0] * 255);            //RGB pushed back to 255 range
            int green = (int)(tempIntArray[1] * 255);
            int blue = (int)(tempIntArray[2] * 255);
            return Color.FromArgb(red, green, blue);
        }

        /// <summary>
        /// Uses the same shading and transform as the weight box. Instead of an image, it writes
        /// the year in 32-point bold sans-serif at (16, 16) in the transformed space. A year of 0
        /// leaves the face blank.
        /// </summary>
        private Image CreateBox(Color aColor, uint aYear)
        {
            HSL hslBackColor = ColorToHSL(aColor);
            HSL hslBackColorLight = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 1.1);
            HSL hslBackColorLight2 = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 1.2);
            HSL hslBackColorDark = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 0.9);
            HSL hslBackColorDark2 = new HSL(hslBackColor.H, hslBackColor.S, hslBackColor.L * 0.8);

            Color backColor = aColor;
            Color backColorLight = HSLtoColor(hslBackColorLight);
            Color backColorLight2 = HSLtoColor(hslBackColorLight2);
            Color backColorDark = HSLtoColor(hslBackColorDark);
            Color backColorDark2 = HSLtoColor(hslBackColorDark2);

            Bitmap bitmap = new Bitmap(320, 320); // kScaleFactor
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                // background
                FillTrapezoid(graphics, backColor, 0, 3, 4, 0, 4, 4, 0, 7);
                FillTrapezoid(graphics, backColorLight, 4, 0, 4, 4, 8, 7, 8, 3);
                FillTrapezoid(graphics, backColorLight2, 0, 7, 4, 4, 8, 7, 4, 10);
                FillTrapezoid(graphics, backColorDark, 0, 3, 4, 6, 4, 10, 0, 7);
                FillTrapezoid(graphics, backColorDark2, 4, 6, 4, 10, 8, 7, 8, 3);

                PointF[] transformation = { new PointF(128, 192), new PointF(256, 96), new PointF(128, 320) };
                using (Matrix matrix = new Matrix(new Rectangle(0, 0, 160, 128), transformation)) // kScaleFactor
                {
                    graphics.Transform = matrix;
                    if (aYear != 0)
                    {
                        using (Font font = new Font(FontFamily.GenericSansSerif, 32, FontStyle.Bold))
                        {
                            string year = aYear.ToString();
                            graphics.DrawString(year, font, Brushes.White, new PointF(16, 16));
                        }
                    }
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Returns 0 when the segment is not a non-negative integer or exceeds 2029; TryParse
        /// already sets the out value to 0 on failure. Example: "1987" gives 1987, while "2031" and
        /// "abc" give 0.
        /// </summary>
        private uint GetYear(string aUri)
        {
            uint year = 0;
            UInt32.TryParse(aUri, out year);
            if (year > 2029)
            {
                year = 0;
            }
            return year;
        }
        
        /// <summary>
        /// Years before 1950, including the 0 used for unknown years, count as 1940 and get index
        /// 0. Clamping first also keeps the unsigned subtraction from wrapping. Example: 1987 gives
        /// (1987 - 1940) / 10 = 4, which is Color.Cyan.
        /// </summary>
        private Color GetDecadeColor(uint aYear)
        {
            uint year = aYear;
            if (year < 1950)
            {
                year = 1940;
            }
            uint index = ((year - 1940) / 10);
            if (index > 9)
            {
                index = 9;
            }
            return iDecadeColors[index];
        }
        
        /// <summary>
        /// Any first segment produces an image; a value GetYear rejects yields a blank box in the
        /// index-0 colour.
        /// </summary>
        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            if (aPath.Any())
            {

                uint year = GetYear(aPath.First());
                Color backColor = GetDecadeColor(year);
                using (Image image = CreateBox(backColor, year))
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        image.Save(stream, ImageFormat.Png);
                        return new HttpResourceBuffer("image/png", stream.ToArray());
                    }
                }
            }
            return null;
        }
    }

    public class ResourceLocatorContainerArtworkAudioArtist : IHttpResourceLocator
    {
        public ResourceLocatorContainerArtworkAudioArtist()
        {
        }

        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            return null;
        }
    }

    /// <summary>
    /// Routes container-artwork requests by tag and builds their URLs. The constructor registers
    /// one locator per supported tag. Find forwards "tagid/value" paths to that locator, and
    /// CreatePath produces that shape only for registered tags.
    /// </summary>
    public class ResourceLocatorContainerArtwork : IHttpResourceLocator, IContainerArtworkPathProvider
    {
        private ITagManager iTagManager;
        private Dictionary<ITag, IHttpResourceLocator> iLocators;

        public ResourceLocatorContainerArtwork(string aAppRoot, ITagManager aTagManager)
        {
            iTagManager = aTagManager;
            iLocators = new Dictionary<ITag, IHttpResourceLocator>();
            // Keys are the ITag objects from the tag manager, so lookups in Find and CreatePath
            // rely on iTagManager[id] returning the same or equal tags.
            iLocators.Add(aTagManager.Audio["year"], new ResourceLocatorContainerArtworkAudioYear());
            iLocators.Add(aTagManager.Audio["weight"], new ResourceLocatorContainerArtworkAudioWeight(aAppRoot));
        }

        public IHttpResource Find(IEnumerable<string> aPath, string aQuery)
        {
            uint tagid;
            if (aPath.Any())
            {
                // A non-numeric first segment returns null. Otherwise the registered locator
                // receives the path without its first segment. Example: with 5 as the year tag's
                // id, ["5", "1987"] reaches the year locator as ["1987"].
                if (UInt32.TryParse(aPath.First(), out tagid))
                {
                    ITag tag = iTagManager[tagid];
                    IHttpResourceLocator locator;
                    // TryGetValue leaves locator null for an unregistered tag, which then falls
                    // through to null.
                    iLocators.TryGetValue(tag, out locator);
                    if (locator != null)
                    {
                        return locator.Find(aPath.Skip(1), aQuery);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Example: the year tag with value "1987" gives "/container/&lt;id&gt;/1987", whose
        /// segments after "container" are the tag id and value that Find expects. An unregistered
        /// tag returns null.
        /// </summary>
        public string CreatePath(ITag aTag, string aValue)
        {
            if (iLocators.Keys.Contains(aTag))
            {
                return string.Format("/container/{0}/{1}", aTag.Id, aValue);
            }
            return null;
        }
    }
}
