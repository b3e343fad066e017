/*
 * Reads, resizes, recolours, rotates and re-saves image files with System.Drawing and raw GDI
 * calls, and turns images into data URIs and back. Size limits travel as MAX_SIZE_X and MAX_SIZE_Y
 * directive text: GetImageDirs and GetImagePathDirs read them, and ProcessImageDirs applies them
 * through ConvertImageFile. ConvertImageFile decodes the source and hands each frame to
 * SaveBitmap, which scales it, recolours it through ConvertBitmap (ConvertToGrayScale or the
 * GDI-based CopyToBpp) and writes it. Multipage TIFFs must be written in a set order: the first
 * frame opens the file, later frames are appended to that same first image, and the last one
 * flushes it. A small extension for FilterOperatorsEnum sits alongside.
 */
using SyviRo.Loader.CommunicationCore.Cryptography;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using Encoder = System.Drawing.Imaging.Encoder;
using System.Drawing.Drawing2D;
using System.Security.Cryptography;
using SyviRo.Loader.CommunicationCore;
using System.Diagnostics.CodeAnalysis;

namespace SyviRo.Utils
{
    public static class ImageUtils
    {
        /// <summary>
        /// EXIF Orientation tag id, removed from an image once its pixels have been turned, so
        /// viewers do not rotate the result a second time.
        /// </summary>
        private const int ExifOrientationId = 0x0112;

        // import functions for bitmap
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern int DeleteDC(IntPtr hdc);
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);
        [DllImport("gdi32.dll")]
        public static extern int BitBlt(IntPtr hdcDst, int xDst, int yDst, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);
        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFO bmi, uint Usage, out IntPtr bits, IntPtr hSection, uint dwOffset);
        const uint BI_RGB = 0;
        const uint DIB_RGB_COLORS = 0;
        const int SRCCOPY = 0x00CC0020;

        /// <summary>
        /// Marshals as a 40-byte BITMAPINFOHEADER followed by its colour table. CopyToBpp fills it
        /// to describe a palettized DIB section.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFO
        {
            public uint biSize;
            public int biWidth, biHeight;
            public short biPlanes, biBitCount;
            public uint biCompression, biSizeImage;
            public int biXPelsPerMeter, biYPelsPerMeter;
            public uint biClrUsed, biClrImportant;

            /// <summary>
            /// Fixed at 256 entries, so the colour table has room for the largest 8-bit palette
            /// whatever biClrUsed says.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)]
            public uint[] cols;
        }

        /// <summary>
        /// Reads both size directives from parm and rebuilds a string holding only the positive
        /// ones. If neither is positive, or parm is null or empty, the result is empty.
        /// </summary>
        public static string GetImageDirs(string parm)
        {
            if (string.IsNullOrEmpty(parm))
                return "";

            string imageFileDirs = "";

            int maxSizeX = StringExtensions.PBToInt(parm.GetDirective("MAX_SIZE_X"));
            int maxSizeY = StringExtensions.PBToInt(parm.GetDirective("MAX_SIZE_Y"));

            if (maxSizeX > 0)
                imageFileDirs += StringExtensions.ToDirective(maxSizeX.ToString(), "MAX_SIZE_X");
            if (maxSizeY > 0)
                imageFileDirs += StringExtensions.ToDirective(maxSizeY.ToString(), "MAX_SIZE_Y");

            return imageFileDirs;
        }

        /// <summary>
        /// Splits directive text off the end of fileName. fileName keeps only the text before the
        /// first "#MAX_SIZE_X" or "#MAX_SIZE_Y", and the directive text is returned. key gets each
        /// limit appended after a comma: for example ",800,0" when only X is 800. key stays empty
        /// when no directive is found.
        /// </summary>
        public static string GetImagePathDirs(ref string fileName, out string key)
        {
            key = "";

            if (string.IsNullOrEmpty(fileName))
                return "";

            string imageFileDir = "";

            int imageDirIndex = fileName.PBPosAny(new string[] { "#MAX_SIZE_X", "#MAX_SIZE_Y" }, 1);
            if (imageDirIndex > 0)
            {
                imageFileDir = fileName.PBMid(imageDirIndex);
                fileName = fileName.PBLeft(imageDirIndex - 1);

                key += "," + StringExtensions.PBToInt(imageFileDir.GetDirective("MAX_SIZE_X")).ToString();
                key += "," + StringExtensions.PBToInt(imageFileDir.GetDirective("MAX_SIZE_Y")).ToString();
            }

            return imageFileDir;
        }

        /// <summary>
        /// Returns destFileName when a resize was carried out and sourceFileName otherwise, so
        /// callers always get the path of the file to use. EXIF rotation is not applied on this
        /// path.
        /// </summary>
        public static string ProcessImageDirs(string sourceFileName, string destFileName, string dirs)
        {
            if (string.IsNullOrEmpty(sourceFileName) || string.IsNullOrEmpty(dirs))
                return sourceFileName;

            int maxSizeX = StringExtensions.PBToInt(dirs.GetDirective("MAX_SIZE_X"));
            int maxSizeY = StringExtensions.PBToInt(dirs.GetDirective("MAX_SIZE_Y"));

            if (maxSizeX > 0 || maxSizeY > 0)
            {
                ImageUtils.ConvertImageFile(sourceFileName, destFileName, null, ImageUtils.ConvertImageFileColorFormat.Original, false, maxSizeX, maxSizeY, rotateByExifOrientation: false);

                return destFileName;
            }

            return sourceFileName;
        }

        /// <summary>
        /// Converts into destFile and then compares byte lengths. destFile wins only if it is
        /// strictly smaller, so an equal size keeps the source. When the source wins and
        /// deleteDestFileIfIsLarger is set, the converted copy is removed.
        /// </summary>
        public static bool CompressImageFile(string sourceFile, string destFile, ImageUtils.ConvertImageFileColorFormat colorFormat, int maxWidth, int maxHeight, out string smallerFile, bool deleteDestFileIfIsLarger = false, bool rotateByExifOrientation = false)
        {
            ImageUtils.ConvertImageFile(sourceFile, destFile, null, colorFormat, false, maxWidth, maxHeight, rotateByExifOrientation);

            FileInfo iFileSource = new FileInfo(sourceFile);
            FileInfo iFileDest = new FileInfo(destFile);
            if (iFileDest.Length < iFileSource.Length)
            {
                smallerFile = destFile;
                return true;
            }

            smallerFile = sourceFile;
            if (deleteDestFileIfIsLarger)
            {
                PBFile.Delete(destFile, false, 10);
            }

            return false;
        }

        /// <summary>
        /// With format left null, the source's own encoded format is kept. Frame counting, rotation
        /// and colour conversion all happen on the decoded image, and the file on disk is only
        /// replaced at the end.
        /// </summary>
        public static void ConvertImageFile(
            string sourceFile,
            string destFile,
            System.Drawing.Imaging.ImageFormat format = null,
            ConvertImageFileColorFormat colorFormat = ConvertImageFileColorFormat.Original,
            bool deleteSource = false,
            int maxSizeX = 0,
            int maxSizeY = 0,
            bool rotateByExifOrientation = false)
        {
            // Writing straight over the file being read would break decoding, so output goes to
            // destFile plus ".tmp". Once the read stream is closed, that temporary file is moved
            // over the source.
            bool srcEqualsDest = sourceFile.EqualsOrdinal(destFile);
            if (srcEqualsDest)
                destFile += ".tmp";

            using (FileStream iStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                System.Drawing.Image f = System.Drawing.Image.FromStream(iStream);

                if (format == null)
                    format = f.RawFormat;

                int intFrames = f.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);

                // Only files with a .tif or .tiff extension take the per-frame path. Other
                // multi-frame images, such as animated GIFs, are saved as a single image through
                // the else branch.
                if (intFrames > 1 && ImageUtils.IsFileTiff(sourceFile))
                {
                    // we have multipages TIFF
                    System.Drawing.Image addImage = null;
                    for (int i = 0; i < intFrames; i++)
                    {
                        f.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, i);
                        if (i == 0)
                        {
                            // The first frame's saved image is kept, because later frames must be
                            // appended to that same object with SaveAdd.
                            addImage = SaveBitmap(f, maxSizeX, maxSizeY, destFile, null, format, colorFormat, true, true, false);
                        }
                        else if (i == intFrames - 1)
                        {
                            // With two frames, index 1 is both the second and the last frame, so
                            // it is appended and then the file is flushed in one call.
                            SaveBitmap(f, maxSizeX, maxSizeY, destFile, addImage, format, colorFormat, true, false, true);
                        }
                        else
                        {
                            SaveBitmap(f, maxSizeX, maxSizeY, destFile, addImage, format, colorFormat, true, false, false);
                        }
                    }
                }
                else
                {
                    // Rotation and the colour conversion below are applied only on the
                    // single-image path. The multipage branch does neither.
                    if (rotateByExifOrientation)
                    {
                        RotateImageByExif(sourceFile, f);
                    }

                    if (f is Bitmap b)
                    {
                        f = ConvertBitmap(b, colorFormat);
                    }

                    SaveBitmap(f, maxSizeX, maxSizeY, destFile, null, format, colorFormat);
                }

                iStream.Close();
            }

            // Runs after the using block so the source stream is released before its file is
            // deleted or replaced.
            if (srcEqualsDest)
            {
                PBFileHandler.FileDelete(sourceFile);
                PBFileHandler.FileMove(destFile, sourceFile, 30);
            }
            else if (deleteSource)
            {
                File.Delete(sourceFile);
            }
        }

        /// <summary>
        /// Returns b itself for Original. For the other formats the result comes from
        /// ConvertToGrayScale, which changes b in place and returns it, or from CopyToBpp, which
        /// returns a new bitmap. Bpp1 has no greyscale variant, as its palette is already black and
        /// white.
        /// </summary>
        public static Bitmap ConvertBitmap(Bitmap b, ConvertImageFileColorFormat colorFormat)
        {
            Bitmap r = b;
            switch (colorFormat)
            {
                case ImageUtils.ConvertImageFileColorFormat.Original:
                    break;
                case ImageUtils.ConvertImageFileColorFormat.GrayScale: r = ImageUtils.ConvertToGrayScale(b); break;
                case ImageUtils.ConvertImageFileColorFormat.Bpp8: r = CopyToBpp(b, 8, false); break;
                case ImageUtils.ConvertImageFileColorFormat.Bpp8GrayScale: r = CopyToBpp(b, 8, true); break;
                case ImageUtils.ConvertImageFileColorFormat.Bpp4: r = CopyToBpp(b, 4, false); break;
                case ImageUtils.ConvertImageFileColorFormat.Bpp4GrayScale: r = CopyToBpp(b, 4, true); break;
                case ImageUtils.ConvertImageFileColorFormat.Bpp1: r = CopyToBpp(b, 1, false); break;
            }

            return r;
        }

        /// <summary>
        /// Turns the given in-memory image according to the EXIF orientation read from sourceFile,
        /// and returns whether any turn was made. The file itself is left unchanged.
        /// </summary>
        public static bool RotateImageByExif(string sourceFile, System.Drawing.Image image)
        {
            RotateFlipType flipType = GetOrientationByExif(sourceFile);

            if (flipType != RotateFlipType.RotateNoneFlipNone)
            {
                image.RotateFlip(flipType);
                // As in RotateFileByExif, the orientation tag goes once the pixels are turned.
                if (Array.IndexOf(image.PropertyIdList, ExifOrientationId) >= 0)
                    image.RemovePropertyItem(ExifOrientationId);
                return true;
            }

            return false;
        }


        /// <summary>
        /// Only the plain rotation values are mapped: 3 to 180 degrees, 6 to 90 and 8 to 270.
        /// Mirrored values and anything unreadable leave RotateNoneFlipNone. Any exception while
        /// reading EXIF is swallowed and gives the same result.
        /// </summary>
        public static RotateFlipType GetOrientationByExif(string sourceFile)
        {
            RotateFlipType flipType = RotateFlipType.RotateNoneFlipNone;

            try
            {
                ExifExtractor iExif = new ExifExtractor(sourceFile, "sp", "msp");
                if (iExif != null)
                {
                    foreach (KeyValuePair<object, object> tmp in iExif)
                    {
                        if ((string)tmp.Key == "Orientation")
                        {
                            switch ((string)tmp.Value)
                            {
                                case "3":
                                    flipType = RotateFlipType.Rotate180FlipNone;
                                    break;
                                case "6":
                                    flipType = RotateFlipType.Rotate90FlipNone;
                                    break;
                                case "8":
                                    flipType = RotateFlipType.Rotate270FlipNone;
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return flipType;
        }

        /// <summary>
        /// Rewrites the file on disk, turned upright, in its original encoded format. The result
        /// goes to a ".rot.tmp" sibling first, because the source stream is still open while
        /// saving, and is moved into place only after the stream and image are disposed.
        /// </summary>
        public static void RotateFileByExif(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) return;

            var flipType = GetOrientationByExif(filePath);
            if (flipType == RotateFlipType.RotateNoneFlipNone) return;

            var tempFile = filePath + ".rot.tmp";

            try
            {
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var img = Image.FromStream(fs))
                {
                    var format = img.RawFormat;

                    img.RotateFlip(flipType);

                    if (Array.IndexOf(img.PropertyIdList, ExifOrientationId) >= 0)
                        img.RemovePropertyItem(ExifOrientationId);

                    img.Save(tempFile, format);
                }

                PBFileHandler.FileDelete(filePath);
                PBFileHandler.FileMove(tempFile, filePath, 30);
            }
            catch
            {
                try { if (PBFileHandler.FileExists(tempFile, 1)) PBFileHandler.FileDelete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// The file is opened and decoded before the extension check, so a missing or unreadable
        /// file throws even for non-TIFF names. A non-TIFF file returns null. A single-page TIFF
        /// still returns an array of one, and pages that do not decode as Bitmap are left out.
        /// </summary>
        public static Bitmap[] TryGetMultipageTiff(string fileName)
        {
            using (FileStream iStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                System.Drawing.Image f = System.Drawing.Image.FromStream(iStream);
                int pageCount = f.GetFrameCount(System.Drawing.Imaging.FrameDimension.Page);
                if (ImageUtils.IsFileTiff(fileName))
                {
                    // we have multipages TIFF
                    List<Bitmap> resultImages = new List<Bitmap>();
                    for (int i = 0; i < pageCount; i++)
                    {
                        f.SelectActiveFrame(System.Drawing.Imaging.FrameDimension.Page, i);

                        // Each page keeps its stream open, as its Bitmap reads from it for as long
                        // as it lives.
                        MemoryStream memStream = new MemoryStream();
                        // Re-encoding the active frame alone as TIFF yields a standalone
                        // single-page image, which does not depend on the file stream that closes
                        // when this method returns.
                        f.Save(memStream, System.Drawing.Imaging.ImageFormat.Tiff);

                        if (System.Drawing.Image.FromStream(memStream) is Bitmap b)
                        {
                            resultImages.Add(b);
                        }
                    }

                    return resultImages.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Judges by extension only, case-insensitively. For example "Scan.TIFF" and "a.tif" are
        /// true and "a.tiff.bak" is false. File contents are never examined.
        /// </summary>
        public static bool IsFileTiff(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            string ext = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(ext))
                return false;

            ext = ext.TrimStart('.').ToLowerInvariant();

            return ext == "tif" || ext == "tiff";
        }

        /// <summary>
        /// Returns null for a non-TIFF name or an index outside 0 to pageCount - 1. A valid index
        /// gives a copy of that page, decoded from a single-page TIFF in memory.
        /// </summary>
        public static Bitmap TryGetMultipageTiffPageBitmap(string fileName, int index)
        {
            if (!string.IsNullOrEmpty(fileName) &&
                IsFileTiff(fileName))
            {
                using (FileStream iStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    System.Drawing.Image f = System.Drawing.Image.FromStream(iStream);
                    int pageCount = f.GetFrameCount(FrameDimension.Page);

                    if (index >= 0 && index < pageCount)
                    {
                        f.SelectActiveFrame(FrameDimension.Page, index);

                        Bitmap result = null;

                        // The stream stays open, as the page Bitmap reads from it for as long as it
                        // lives.
                        var memStream = new MemoryStream();
                        f.Save(memStream, ImageFormat.Tiff);

                        result = System.Drawing.Image.FromStream(memStream) as Bitmap;

                        return result;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns -1 for names that are not TIFF, so callers can tell "not a TIFF" from a real
        /// page count.
        /// </summary>
        public static int TryGetMultipageTiffPagesCount(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName) &&
                IsFileTiff(fileName))
            {
                using (FileStream iStream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    System.Drawing.Image f = System.Drawing.Image.FromStream(iStream);

                    return f.GetFrameCount(FrameDimension.Page);
                }
            }

            return -1;
        }

        /// <summary>
        /// Scales f to fit the limits, recolours it, and then either writes it as a normal file or
        /// takes part in a multipage TIFF write, depending on the flag. Returns the image it saved,
        /// which the caller passes back as destImage for later frames.
        /// </summary>
        private static System.Drawing.Image SaveBitmap(
            System.Drawing.Image f,
            int maxSizeX,
            int maxSizeY,
            string destFile,
            System.Drawing.Image destImage,
            System.Drawing.Imaging.ImageFormat format,
            ImageUtils.ConvertImageFileColorFormat colorFormat = ImageUtils.ConvertImageFileColorFormat.Original,
            bool addFrame = false,
            bool firstFrame = false,
            bool lastFrame = false)
        {
            System.Drawing.Image resizedImage = null;
            // A limit of 0 or less means no limit on that axis. Scaling is considered only when at
            // least one limit is set and one side exceeds its limit.
            if ((maxSizeX > 0 || maxSizeY > 0) && (f.Size.Width > maxSizeX || f.Size.Height > maxSizeY))
            {
                double ratioX = (double)maxSizeX / f.Size.Width;
                double ratioY = (double)maxSizeY / f.Size.Height;
                // The smaller ratio keeps both sides within bounds while preserving aspect. For
                // example, 4000x3000 with limits 800 and 800 gives ratioX 0.2 and ratioY 0.2667,
                // so 0.2 is used and the result is 800x600. With one limit unset, the other axis's
                // ratio alone is used.
                double ratio = maxSizeX <= 0 ? ratioY : (maxSizeY <= 0 ? ratioX : (ratioX < ratioY ? ratioX : ratioY));

                Size size = new Size((int)(f.Size.Width * ratio), (int)(f.Size.Height * ratio));

                // Truncation can reach zero for very thin images, and a Bitmap cannot have a zero
                // side, so each side is held at 1 or more.
                if (size.Width <= 0) size.Width = 1;
                if (size.Height <= 0) size.Height = 1;

                Bitmap newBitmap = new Bitmap(f, size);

                resizedImage = newBitmap;
            }
            else
            {
                resizedImage = f;
            }
            if (resizedImage is Bitmap b)
            {
                resizedImage = ConvertBitmap(b, colorFormat);
            }

            if (addFrame)
            {
                if (firstFrame)
                {
                    // The first frame creates the file as a TIFF whatever format was passed,
                    // flagged MultiFrame so later pages can be appended.
                    Encoder enc = Encoder.SaveFlag;
                    ImageCodecInfo info = TiffEncoderInfo;
                    EncoderParameters ep = new EncoderParameters(1);

                    ep.Param[0] = new EncoderParameter(enc, (long)EncoderValue.MultiFrame);

                    resizedImage.Save(destFile, info, ep);
                }
                else
                {
                    Encoder enc = Encoder.SaveFlag;
                    EncoderParameters ep = new EncoderParameters(1);
                    // Each later frame is appended as a new page of the image that began the file,
                    // which is why destImage must be that first returned image.
                    ep.Param[0] = new EncoderParameter(enc, (long)EncoderValue.FrameDimensionPage);
                    destImage.SaveAdd(resizedImage, ep);
                }

                if (lastFrame)
                {
                    // The Flush save closes the multipage file. Without it the last pages are not
                    // finalised on disk.
                    Encoder enc = Encoder.SaveFlag;
                    EncoderParameters ep = new EncoderParameters(1);
                    ep.Param[0] = new EncoderParameter(enc, (long)EncoderValue.Flush);
                    destImage.SaveAdd(ep);
                }
            }
            else
            {
                resizedImage.Save(destFile, format);
            }

            return resizedImage;
        }

        /// <summary>
        /// Looked up again on every access. First throws if no installed encoder reports the TIFF
        /// MIME type.
        /// </summary>
        private static ImageCodecInfo TiffEncoderInfo
        {
            get
            {
                return ImageCodecInfo.GetImageEncoders().First(i => i.MimeType == "image/tiff");
            }
        }

        /// <summary>
        /// Encodes the image in the given format and returns the encoded bytes, for example PNG
        /// file bytes rather than raw pixels.
        /// </summary>
        public static byte[] ToByteArray(this Image image, ImageFormat format)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                image.Save(ms, format);
                return ms.ToArray();
            }
        }

        public static string GetMimeType(this Image image)
        {
            return GetMimeType(image.RawFormat);
        }

        /// <summary>
        /// Finds the installed encoder whose FormatID matches the format's Guid. Formats without an
        /// encoder make First throw InvalidOperationException.
        /// </summary>
        public static string GetMimeType(this ImageFormat imageFormat)
        {
            var imageEncoders = ImageCodecInfo.GetImageEncoders();
            var codec = imageEncoders.First(codec => codec.FormatID == imageFormat.Guid);
            return codec.MimeType;
        }

        /// <summary>
        /// Accepts either a data URI, decoding only the text after ";base64,", or a path that is
        /// first resolved through PBFile.CorrectPath. Image.FromFile keeps the file locked until
        /// the returned image is disposed.
        /// </summary>
        public static Image ImageFromStringDataOrFile(this string fileName)
        {
            if (fileName.StartsWithOrdinal("data:"))
            {
                var c = fileName.TextAfterText(";base64,").FromBase64ToArray();
                // The stream stays open, as the image reads from it for as long as it lives.
                MemoryStream ms = new MemoryStream(c);
                ms.Position = 0;
                return Image.FromStream(ms);
            }
            else
            {
                fileName = PBFile.CorrectPath(fileName, false, TaltatiaLayer.Application);
                Image image = Image.FromFile(fileName);
                return image;
            }
        }

        /// <summary>
        /// With no fileNameResult, returns a data URI of the form
        /// "data:&lt;mime&gt;;base64,&lt;payload&gt;", encoding as PNG by default. Otherwise the
        /// image is saved to the resolved path, which is returned. A null format there lets
        /// Image.Save choose the format.
        /// </summary>
        public static string ImageToStringDataOrFile(this Image image, ImageFormat format = null, string fileNameResult = null)
        {
            if (string.IsNullOrEmpty(fileNameResult))
            {
                // Convert Image to Base64 String
                using (MemoryStream outputFileStream = new MemoryStream())
                {
                    // encode image
                    if (format == null) format = ImageFormat.Png;
                    byte[] byteArray = Encoding.UTF8.GetBytes("data:" + format.GetMimeType() + ";base64,");
                    outputFileStream.Write(byteArray, 0, byteArray.Length);
                    // The base64 text is streamed straight after the prefix already written to
                    // outputFileStream, so the two join into one URI without building a separate
                    // string.
                    using (CryptoStream cryptoStream = new CryptoStream(outputFileStream, new ToBase64Transform(), CryptoStreamMode.Write))
                    {
                        using (MemoryStream inputStream = new MemoryStream())
                        {
                            image.Save(inputStream, format);
                            inputStream.Position = 0;
                            inputStream.CopyTo(cryptoStream);
                            // Without the final block, the last one or two bytes of the image and
                            // the '=' padding would never be written.
                            cryptoStream.FlushFinalBlock();
                        }
                    }
                    // Read while the CryptoStream is disposed but the MemoryStream is still open.
                    // ToArray works on a closed MemoryStream, so the encoded text is complete
                    // here.
                    fileNameResult = Encoding.UTF8.GetString(outputFileStream.ToArray());
                }
            }
            else
            {
                fileNameResult = PBFile.CorrectPath(fileNameResult, false, TaltatiaLayer.Application);
                if (format == null)
                    image.Save(fileNameResult);
                else
                    image.Save(fileNameResult, format);
            }
            return fileNameResult;
        }

        public static Bitmap[] SplitBitmapVertically(this Bitmap bitmap, int pageHeight)
        {
            // The page count is rounded up. For example, a height of 1000 with pageHeight 400 gives
            // 3 pages, a height of 800 gives 2. A pageHeight of 0 throws DivideByZeroException.
            int numberOfPages = (bitmap.Height + pageHeight - 1) / pageHeight;
            // One page is returned as the same bitmap instance, not a copy, so disposing the page
            // disposes the caller's bitmap.
            Bitmap[] resultingBitmaps = new Bitmap[numberOfPages];

            if (numberOfPages == 1)
            {
                resultingBitmaps[0] = bitmap;
            }
            else
            {
                for (int i = 0; i < numberOfPages; i++)
                {
                    // Every page, including the last, is pageHeight tall. For a 1000-pixel image
                    // split at 400, the third page's source rectangle starts at 800 and reaches
                    // 200 rows past the bitmap's bottom.
                    Bitmap currentPage = new Bitmap(bitmap.Width, pageHeight);

                    using (Graphics g = Graphics.FromImage(currentPage))
                    {
                        // Nearest-neighbour keeps source pixels unblended, since source and
                        // destination rectangles have the same size.
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        Rectangle destRect = new Rectangle(0, 0, currentPage.Width, currentPage.Height);
                        Rectangle srcRect = new Rectangle(0, i * currentPage.Height, currentPage.Width, currentPage.Height);
                        g.DrawImage(bitmap, destRect, srcRect, GraphicsUnit.Pixel);
                        resultingBitmaps[i] = currentPage;
                    }
                }
            }

            return resultingBitmaps;
        }

        /// <summary>
        /// Changes bmp in place and returns the same instance. The default weights sum to 1.0, so
        /// the weighted sum never passes 255. For example, pure red (B 0, G 0, R 255) becomes 255 ×
        /// 0.299 = 76.2, stored as 76 in all three channels.
        /// </summary>
        public static Bitmap ConvertToGrayScale(Bitmap bmp, double lumFactR = (double)0.299, double lumFactG = (double)0.587, double lumFactB = (double)0.114)
        {
            // locking the bitmap to "work" with the bytes directly
            Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
            // The whole image is locked in its own pixel format.
            BitmapData data = bmp.LockBits(rect, ImageLockMode.ReadWrite, bmp.PixelFormat);

            var scan0 = data.Scan0;
            // The absolute stride is used because a bottom-up bitmap reports a negative stride.
            // The buffer covers every row including padding.
            int length = Math.Abs(data.Stride) * bmp.Height;
            byte[] bytes = new byte[length];

            // copying, altering and writing...
            Marshal.Copy(scan0, bytes, 0, length);
            // Each row is walked one pixel at a time in the format's pixel size, so alpha and the
            // row padding stay as they are. A pixel is stored blue, green, red.
            int pixelSize = Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
            int stride = Math.Abs(data.Stride);
            for (int y = 0; y < bmp.Height; y++)
            for (int i = y * stride; i + 2 < y * stride + bmp.Width * pixelSize; i += pixelSize)
            {
                // Truncated to a byte rather than rounded. The same value is written to blue,
                // green and red.
                byte blue = (byte)(bytes[i] * lumFactB + bytes[i + 1] * lumFactG + bytes[i + 2] * lumFactR);

                bytes[i] = bytes[i + 1] = bytes[i + 2] = blue;
            }
            Marshal.Copy(bytes, 0, scan0, length);

            bmp.UnlockBits(data);

            return bmp;
        }

        #region Bpp copy

        /// <summary>
        /// Reduces b to an indexed 1, 4 or 8 bpp bitmap by letting GDI copy its pixels into a DIB
        /// section that has the chosen palette. BitBlt maps each source colour to a palette entry.
        /// b itself is not changed, and any other bpp throws ArgumentException.
        /// </summary>
        private static System.Drawing.Bitmap CopyToBpp(System.Drawing.Bitmap b, int bpp, bool greyscale)
        {
            if (bpp != 1 && bpp != 4 && bpp != 8) throw new System.ArgumentException("1, 4 or 8", "bpp");

            // Original bitmap
            int w = b.Width, h = b.Height;

            // GetHbitmap makes a separate GDI bitmap from b. This method owns that handle and
            // deletes it at the end.
            IntPtr hbm = b.GetHbitmap();
            // Colour-table size from the depth: bpp 1 gives 2 entries, 4 gives 16, 8 gives 256.
            uint paletteSize = (uint)(1 << bpp); // 2^bpp
            BITMAPINFO bi = new BITMAPINFO()
            {
                biSize = 40,
                biWidth = w,
                biHeight = h,
                biPlanes = 1,
                biBitCount = (short)bpp, // bits per pixel. 1, 4 or 8 => indexed palettized8 format.
                biCompression = BI_RGB,
                biSizeImage = (uint)((((w + 7) & 0xFFFFFFF8) >> 3) * h),
                biXPelsPerMeter = 1000000,
                biYPelsPerMeter = 1000000,
                biClrUsed = paletteSize,
                biClrImportant = paletteSize,
                cols = new uint[256]
            };

            if (bpp == 1)
            { // Special handling for one bit indexed systems. They use fore and background colors because some systems may not support indexed palettes.
                bi.cols[0] = MAKERGB(0, 0, 0);
                bi.cols[1] = MAKERGB(255, 255, 255);
            }
            else if (bpp == 4)
            {
                if (greyscale)
                {
                    for (int i = 0; i < 4; i++) // 4 grey
                        bi.cols[i] = MAKERGB(i * 64, i * 64, i * 64);
                }
                else
                {
                    // The colour 4-bit palette uses the 16 entries of TaltatiaOptimalPalette16.
                    bi.biClrUsed = 16;
                    bi.biClrImportant = 16;

                    for (int i = 0; i < TaltatiaOptimalPalette16.Colors.Count; i++)
                    {
                        bi.cols[i] = MAKERGB(TaltatiaOptimalPalette16.Colors[i].R, TaltatiaOptimalPalette16.Colors[i].G, TaltatiaOptimalPalette16.Colors[i].B);
                    }
                }
            }
            else if (bpp == 8)
            {
                if (greyscale)
                {
                    for (int i = 0; i < 16; i++) // 16 grey
                        bi.cols[i] = MAKERGB(i * 16, i * 16, i * 16);
                }
                else
                {
                    // The colour 8-bit palette uses as many entries as TaltatiaOptimalPalette256
                    // holds. The cols array has room for at most 256.
                    bi.biClrUsed = (uint)TaltatiaOptimalPalette256.Colors.Count;
                    bi.biClrImportant = bi.biClrUsed;

                    for (int i = 0; i < TaltatiaOptimalPalette256.Colors.Count; i++)
                    {
                        bi.cols[i] = MAKERGB(TaltatiaOptimalPalette256.Colors[i].R, TaltatiaOptimalPalette256.Colors[i].G, TaltatiaOptimalPalette256.Colors[i].B);
                    }
                }
            }

            //copy data to new image
            IntPtr bits0;
            // Creates a palettized bitmap whose pixel memory GDI allocates. The colour table comes
            // from bi.cols, read as RGB values because of DIB_RGB_COLORS.
            IntPtr hbm0 = CreateDIBSection(IntPtr.Zero, ref bi, DIB_RGB_COLORS, out bits0, IntPtr.Zero, 0);

            // get a DC compatible with the screen    
            IntPtr sdc = GetDC(IntPtr.Zero);

            // Each bitmap must be selected into its own memory DC before BitBlt can copy between
            // them. Both DCs are made compatible with the screen DC.
            IntPtr hdc = CreateCompatibleDC(sdc);
            SelectObject(hdc, hbm);


            IntPtr hdc2 = CreateCompatibleDC(sdc);
            SelectObject(hdc2, hbm0);

            // Copies the full w by h area unchanged with SRCCOPY. The colour reduction happens as
            // GDI writes into the palettized destination.
            BitBlt(hdc2, 0, 0, w, h, hdc, 0, 0, SRCCOPY);

            // create bitmap
            Bitmap bm1 = System.Drawing.Image.FromHbitmap(hbm0);

            // The DCs are deleted before the bitmaps selected into them, and the screen DC is
            // released, so none of these GDI handles outlives the call.
            DeleteDC(hdc);
            DeleteDC(hdc2);
            ReleaseDC(IntPtr.Zero, sdc);
            DeleteObject(hbm);
            DeleteObject(hbm0);

            return bm1;
        }

        /// <summary>
        /// Packs a colour in colour-table order with blue in the low byte. For example (255, 128,
        /// 0) gives 0x00FF8000. Each channel is masked to 8 bits.
        /// </summary>
        private static uint MAKERGB(int r, int g, int b)
        {
            return (((uint)((b) & 0xff)) | ((uint)((g) & 0xff) << 8) | ((uint)((r) & 0xff) << 16));
        }

        #endregion

        #region Convert image type

        /// <summary>
        /// Selects the colour conversion that ConvertBitmap applies. The names ending in GrayScale
        /// use grey palettes, and GrayScale alone keeps the pixel format while greying the pixels.
        /// </summary>
        public enum ConvertImageFileColorFormat
        {
            Original = 0,
            GrayScale = 1,
            Bpp8 = 2,
            Bpp4 = 3,
            Bpp1 = 4,
            Bpp8GrayScale = 5,
            Bpp4GrayScale = 6,
        }

        #endregion
    }

    public static class FilterOperatorsEnumExtension
    {
        /// <summary>
        /// True for exactly LevaZavorka, PravaZavorka, AZaroven and Nebo, and false for every other
        /// member.
        /// </summary>
        public static bool IsNonExpr(this FilterOperatorsEnum filterOperatorsEnum)
        {
            return filterOperatorsEnum == FilterOperatorsEnum.LevaZavorka || filterOperatorsEnum == FilterOperatorsEnum.PravaZavorka || filterOperatorsEnum == FilterOperatorsEnum.AZaroven || filterOperatorsEnum == FilterOperatorsEnum.Nebo;
        }
    }
}
