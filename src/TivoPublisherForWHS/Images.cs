using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace TivoPublisherForWHS
{
    /// <summary>
    /// Reads a photo's details and makes the resized copies that a recorder asks for. Pictures are
    /// loaded through a stream. While PhotoCache is true, resized copies are kept in
    /// PhotoCacheFolder and reused until the photo changes.
    /// </summary>
    class Images
    {
        private EventWriter eventwriter = new EventWriter();

        private int _width = 0;
        private int _height = 0;
        private string _format = string.Empty;
        private int _rotate = 0;
        private string _pixelShape = string.Empty;
        private bool _widescreenCompensation = false;
        private string _title = string.Empty;
        private string _make = string.Empty;
        private string _model = string.Empty;
        private DateTime _captureDate = default(DateTime);

        /// <summary>
        /// The requested width before getResizedImage, the photo's own width after
        /// getImageMetadata.
        /// </summary>
        public int width
        {
            get { return _width; }
            set { _width = value; }
        }
        /// <summary>
        /// The requested height before getResizedImage, the photo's own height after
        /// getImageMetadata.
        /// </summary>
        public int height
        {
            get { return _height; }
            set { _height = value; }
        }
        /// <summary>
        /// The MIME type of the resized copy; anything but image/png, image/gif and image/bmp
        /// gives a JPEG.
        /// </summary>
        public string format
        {
            get { return _format; }
            set { _format = value; }
        }
        /// <summary>
        /// Clockwise rotation in degrees: 0, 90, 180 or 270.
        /// </summary>
        public int rotate
        {
            get { return _rotate; }
            set { _rotate = value; }
        }
        /// <summary>
        /// The recorder's pixel shape as "width:height", such as "10:11"; empty or "1:1" is
        /// square.
        /// </summary>
        public string PixelShape
        {
            get { return _pixelShape; }
            set { _pixelShape = value; }
        }
        /// <summary>
        /// The recorder shows a 4:3 picture stretched to 16:9, so the copy is narrowed by 3/4.
        /// </summary>
        public bool WidescreenCompensation
        {
            get { return _widescreenCompensation; }
            set { _widescreenCompensation = value; }
        }
        public string title
        {
            get { return _title; }
            set { _title = value; }
        }
        public DateTime CaptureDate
        {
            get { return _captureDate; }
            set { _captureDate = value; }
        }
        public string make
        {
            get { return _make; }
            set { _make = value; }
        }
        public string model
        {
            get { return _model; }
            set { _model = value; }
        }

        /// <summary>
        /// Reads the photo's pixel size, title and capture date (EXIF, else the file's last write
        /// time). A listing reads no camera make and model, which only item details show.
        /// </summary>
        public void getImageMetadata(string file, bool listing)
        {
            CaptureDate = File.GetLastWriteTime(file);
            try
            {
                TagLib.File tagFile = TagLib.File.Create(file, TagLib.ReadStyle.Average);
                try
                {
                    width = tagFile.Properties.PhotoWidth;
                    height = tagFile.Properties.PhotoHeight;
                    TagLib.Image.CombinedImageTag tag = tagFile.Tag as TagLib.Image.CombinedImageTag;
                    if (tag != null)
                    {
                        title = tag.Title != null ? tag.Title : string.Empty;
                        if (tag.DateTime.HasValue)
                        {
                            CaptureDate = tag.DateTime.Value;
                        }
                        if (!listing)
                        {
                            make = tag.Make != null ? tag.Make : string.Empty;
                            model = tag.Model != null ? tag.Model : string.Empty;
                        }
                    }
                }
                finally
                {
                    tagFile.Dispose();
                }
            }
            catch (Exception exp)
            {
                eventwriter.Write(String.Format("getImageMetadata failure for {0}: {1}", file, exp.ToString()), EventLogEntryType.Error, false, "", "");
            }
        }

        /// <summary>
        /// Returns the photo turned by rotate and fitted inside the requested width and height,
        /// keeping its aspect as the recorder will show it, encoded as format.
        /// </summary>
        public byte[] getResizedImage(string file)
        {
            Registry registry = new Registry();
            string cacheFolder = registry.GetRegistryValue("PhotoCacheFolder", "");
            string cacheFile = string.Empty;
            if (Convert.ToBoolean(registry.GetRegistryValue("PhotoCache", "false")) && cacheFolder.Length > 0)
            {
                string key = String.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}", file, File.GetLastWriteTimeUtc(file).Ticks, width, height, rotate, PixelShape, WidescreenCompensation, format);
                cacheFile = Path.Combine(cacheFolder, key.GetHashCode().ToString("X8") + "_" + Path.GetFileNameWithoutExtension(file) + ".img");
                if (File.Exists(cacheFile))
                {
                    return File.ReadAllBytes(cacheFile);
                }
            }

            byte[] result;
            using (MemoryStream source = new MemoryStream(File.ReadAllBytes(file)))
            using (Image original = Image.FromStream(source))
            {
                original.RotateFlip(GetRotation());

                // The box is measured in square pixels, then the width is turned back into the
                // recorder's pixels.
                double pixelAspect = GetPixelAspect();
                if (WidescreenCompensation)
                {
                    pixelAspect = pixelAspect * 4 / 3;
                }
                double boxWidth = width * pixelAspect;
                double scale = Math.Min(boxWidth / original.Width, (double)height / original.Height);
                int newWidth = Math.Max(1, Math.Min(width, (int)Math.Round(original.Width * scale / pixelAspect)));
                int newHeight = Math.Max(1, Math.Min(height, (int)Math.Round(original.Height * scale)));

                using (Bitmap resized = new Bitmap(newWidth, newHeight))
                {
                    using (Graphics graphics = Graphics.FromImage(resized))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.DrawImage(original, 0, 0, newWidth, newHeight);
                    }
                    using (MemoryStream output = new MemoryStream())
                    {
                        resized.Save(output, GetImageFormat());
                        result = output.ToArray();
                    }
                }
            }

            if (cacheFile.Length > 0)
            {
                Directory.CreateDirectory(cacheFolder);
                File.WriteAllBytes(cacheFile, result);
            }
            return result;
        }

        private RotateFlipType GetRotation()
        {
            switch (((rotate % 360) + 360) % 360)
            {
                case 90:
                    return RotateFlipType.Rotate90FlipNone;
                case 180:
                    return RotateFlipType.Rotate180FlipNone;
                case 270:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }

        private double GetPixelAspect()
        {
            string[] shape = PixelShape.Split(':');
            double shapeWidth;
            double shapeHeight;
            if (shape.Length == 2 && double.TryParse(shape[0], out shapeWidth) && double.TryParse(shape[1], out shapeHeight) && shapeWidth > 0 && shapeHeight > 0)
            {
                return shapeWidth / shapeHeight;
            }
            return 1;
        }

        private ImageFormat GetImageFormat()
        {
            switch (format.ToLower())
            {
                case "image/png":
                    return ImageFormat.Png;
                case "image/gif":
                    return ImageFormat.Gif;
                case "image/bmp":
                    return ImageFormat.Bmp;
                default:
                    return ImageFormat.Jpeg;
            }
        }
    }
}
