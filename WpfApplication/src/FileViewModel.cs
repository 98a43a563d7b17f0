/*
 * Holds one open image document and keeps its 8-bit display view in step with it. The constructor
 * and the Image setter size the annotation canvas to the image and rebuild DisplayImage. The
 * channel, auto, invert and saturation setters write the ImageInfo fields of whichever channel is
 * selected, raise all four flag notifications and rebuild the view. UpdateDisplayImage reads the
 * selected channel's black, white and gamma values, and in auto mode writes the range it used
 * back, so switching to manual starts from it. Save writes the file and clears the modified flag,
 * which updates the title.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Azure.Image.Processing;
using DrawToolsLib;

namespace WpfApplication
{
    /// <summary>
    /// A document of the dock host: an image with its ImageInfo, its file, a modified flag, its
    /// annotation canvas, and the 8-bit view of the image that the contrast and channel settings
    /// of its ImageInfo make.
    /// </summary>
    internal class FileViewModel : PaneViewModel
    {
        /// <summary>
        /// The source image at its own bit depth; DisplayImage is always derived from it, never the
        /// other way round.
        /// </summary>
        private WriteableBitmap _Image;
        private BitmapSource _DisplayImage;
        private string _FileName;
        private string _Name;
        private bool _IsModified;

        /// <summary>
        /// imageInfo may be null, which gives a default ImageInfo; image must not be null because
        /// its size is read at once. The font style, weight and stretch settings are strings parsed
        /// by the WPF converters, which throw on text they cannot read.
        /// </summary>
        public FileViewModel(WriteableBitmap image, ImageInfo imageInfo, string fileName, string name)
        {
            _Image = image;
            ImageInfo = imageInfo ?? new ImageInfo();
            _FileName = fileName;
            _Name = name;
            // A new GUID string per document gives each document its own content id.
            ContentId = Guid.NewGuid().ToString();

            Settings settings = SettingsManager.ApplicationSettings;
            DrawingCanvas = new DrawingCanvas
            {
                Width = image.PixelWidth,
                Height = image.PixelHeight,
                TextFontSize = settings.TextFontSize,
                TextFontFamilyName = settings.TextFontFamilyName,
                TextFontStyle = (FontStyle)new FontStyleConverter().ConvertFromInvariantString(settings.TextFontStyle),
                TextFontWeight = (FontWeight)new FontWeightConverter().ConvertFromInvariantString(settings.TextFontWeight),
                TextFontStretch = (FontStretch)new FontStretchConverter().ConvertFromInvariantString(settings.TextFontStretch)
            };
            // Title and view come last because UpdateDisplayImage reads ImageInfo, which must
            // already be set.
            UpdateTitle();
            UpdateDisplayImage();
        }

        #region Properties

        public WriteableBitmap Image
        {
            get { return _Image; }
            // A new image resizes the canvas to match before the view is rebuilt; a null value
            // throws at the size read.
            set
            {
                _Image = value;
                DrawingCanvas.Width = value.PixelWidth;
                DrawingCanvas.Height = value.PixelHeight;
                RaisePropertyChanged("Image");
                UpdateDisplayImage();
            }
        }

        /// <summary>
        /// What the document shows: the image (or its selected channel) scaled to 8-bit RGB.
        /// </summary>
        public BitmapSource DisplayImage
        {
            get { return _DisplayImage; }
            private set
            {
                // Only a different reference raises the change, so assigning the same bitmap again
                // does not notify.
                if (_DisplayImage != value)
                {
                    _DisplayImage = value;
                    RaisePropertyChanged("DisplayImage");
                }
            }
        }

        public ImageInfo ImageInfo { get; private set; }

        public DrawingCanvas DrawingCanvas { get; private set; }

        /// <summary>
        /// The file it was opened from or saved to; null for a new capture.
        /// </summary>
        public string FileName
        {
            get { return _FileName; }
        }

        public bool IsModified
        {
            get { return _IsModified; }
            // Raises the change even when the value is unchanged, and refreshes the title, so a
            // modified document named scan.tif shows as "scan.tif *".
            set
            {
                _IsModified = value;
                RaisePropertyChanged("IsModified");
                UpdateTitle();
            }
        }

        private void UpdateTitle()
        {
            Title = _IsModified ? _Name + " *" : _Name;
        }

        #endregion

        #region Save

        /// <summary>
        /// Writes the image with its ImageInfo, as TIFF, JPEG or BMP by the extension, and clears
        /// the modified flag.
        /// </summary>
        public void Save(string fileName)
        {
            // The extension picks the format regardless of case: .jpg and .jpeg give JPEG, .bmp
            // gives BMP, and anything else, including no extension, gives TIFF.
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            int fileType = (extension == ".jpg" || extension == ".jpeg") ? MVImage.JPG_FILE :
                           extension == ".bmp" ? MVImage.BMP_FILE : MVImage.TIFF_FILE;
            MVImage.Save(fileName, _Image, ImageInfo, fileType, false);
            // The file name, title and modified flag change only after MVImage.Save returns, so a
            // save that throws leaves them as they were.
            _FileName = fileName;
            _Name = Path.GetFileName(fileName);
            IsModified = false;
        }

        #endregion

        #region Contrast and channel

        public bool IsRgb
        {
            // Only these three 24- and 48-bit colour formats count as RGB; any other format is
            // shown whole, whatever channel is selected.
            get { return _Image.Format == PixelFormats.Bgr24 || _Image.Format == PixelFormats.Rgb48 || _Image.Format == PixelFormats.Rgb24; }
        }

        public ImageChannelType SelectedChannel
        {
            get { return ImageInfo.SelectedChannel; }
            // The channel decides which stored flags and levels the other properties read, so all
            // four flag notifications go out before the view is rebuilt.
            set
            {
                ImageInfo.SelectedChannel = value;
                RaisePropertyChanged("SelectedChannel");
                RaiseContrastChanged();
                UpdateDisplayImage();
            }
        }

        /// <summary>
        /// Auto contrast of the selected channel; Manual is its opposite, with the stored black,
        /// white and gamma values.
        /// </summary>
        public bool IsAutoContrast
        {
            get { return ChannelFlag(ImageInfo.IsAutoChecked_Mix, ImageInfo.IsAutoChecked_RChannel, ImageInfo.IsAutoChecked_GChannel, ImageInfo.IsAutoChecked_BChannel); }
            // Only the selected channel's flag is written; ChannelMix, and any value outside R, G
            // and B, writes the Mix flag.
            set
            {
                switch (SelectedChannel)
                {
                    case ImageChannelType.ChannelR: ImageInfo.IsAutoChecked_RChannel = value; break;
                    case ImageChannelType.ChannelG: ImageInfo.IsAutoChecked_GChannel = value; break;
                    case ImageChannelType.ChannelB: ImageInfo.IsAutoChecked_BChannel = value; break;
                    default: ImageInfo.IsAutoChecked_Mix = value; break;
                }
                ChangeContrast();
            }
        }

        public bool IsManualContrast
        {
            get { return !IsAutoContrast; }
            set
            {
                // Manual is not stored on its own: setting it false turns auto on, and setting it
                // true turns auto off.
                IsAutoContrast = !value;
            }
        }

        public bool IsInvert
        {
            get { return ChannelFlag(ImageInfo.IsInvertChecked_Mix, ImageInfo.IsInvertChecked_RChannel, ImageInfo.IsInvertChecked_GChannel, ImageInfo.IsInvertChecked_BChannel); }
            set
            {
                switch (SelectedChannel)
                {
                    case ImageChannelType.ChannelR: ImageInfo.IsInvertChecked_RChannel = value; break;
                    case ImageChannelType.ChannelG: ImageInfo.IsInvertChecked_GChannel = value; break;
                    case ImageChannelType.ChannelB: ImageInfo.IsInvertChecked_BChannel = value; break;
                    default: ImageInfo.IsInvertChecked_Mix = value; break;
                }
                ChangeContrast();
            }
        }

        /// <summary>
        /// Marks the pixels at or past ImageInfo.SaturationThreshold.
        /// </summary>
        public bool IsSaturation
        {
            get { return ChannelFlag(ImageInfo.IsSaturationChecked_Mix, ImageInfo.IsSaturationChecked_RChannel, ImageInfo.IsSaturationChecked_GChannel, ImageInfo.IsSaturationChecked_BChannel); }
            set
            {
                switch (SelectedChannel)
                {
                    case ImageChannelType.ChannelR: ImageInfo.IsSaturationChecked_RChannel = value; break;
                    case ImageChannelType.ChannelG: ImageInfo.IsSaturationChecked_GChannel = value; break;
                    case ImageChannelType.ChannelB: ImageInfo.IsSaturationChecked_BChannel = value; break;
                    default: ImageInfo.IsSaturationChecked_Mix = value; break;
                }
                ChangeContrast();
            }
        }

        private bool ChannelFlag(bool mix, bool red, bool green, bool blue)
        {
            switch (SelectedChannel)
            {
                case ImageChannelType.ChannelR: return red;
                case ImageChannelType.ChannelG: return green;
                case ImageChannelType.ChannelB: return blue;
                default: return mix;
            }
        }

        /// <summary>
        /// All four notifications are raised, not only the changed one, because IsManualContrast is
        /// derived from IsAutoContrast.
        /// </summary>
        private void ChangeContrast()
        {
            RaiseContrastChanged();
            UpdateDisplayImage();
        }

        private void RaiseContrastChanged()
        {
            RaisePropertyChanged("IsAutoContrast");
            RaisePropertyChanged("IsManualContrast");
            RaisePropertyChanged("IsInvert");
            RaisePropertyChanged("IsSaturation");
        }

        /// <summary>
        /// The selected channel's stored black, white and gamma values.
        /// </summary>
        private void GetLevels(out int black, out int white, out double gamma)
        {
            ImageInfo i = ImageInfo;
            switch (SelectedChannel)
            {
                case ImageChannelType.ChannelR: black = i.BlackValue_RChannel; white = i.WhiteValue_RChannel; gamma = i.GammaValue_RChannel; break;
                case ImageChannelType.ChannelG: black = i.BlackValue_GChannel; white = i.WhiteValue_GChannel; gamma = i.GammaValue_GChannel; break;
                case ImageChannelType.ChannelB: black = i.BlackValue_BChannel; white = i.WhiteValue_BChannel; gamma = i.GammaValue_BChannel; break;
                default: black = i.BlackValue_Mix; white = i.WhiteValue_Mix; gamma = i.GammaValue_Mix; break;
            }
        }

        /// <summary>
        /// Gamma is not written here; auto mode draws with gamma 1 but leaves the stored gamma as
        /// it was.
        /// </summary>
        private void SetLevels(int black, int white)
        {
            ImageInfo i = ImageInfo;
            switch (SelectedChannel)
            {
                case ImageChannelType.ChannelR: i.BlackValue_RChannel = black; i.WhiteValue_RChannel = white; break;
                case ImageChannelType.ChannelG: i.BlackValue_GChannel = black; i.WhiteValue_GChannel = white; break;
                case ImageChannelType.ChannelB: i.BlackValue_BChannel = black; i.WhiteValue_BChannel = white; break;
                default: i.BlackValue_Mix = black; i.WhiteValue_Mix = white; break;
            }
        }

        /// <summary>
        /// Shows the selected channel (MVImage.RGBExtract) of an RGB image, scaled with
        /// MVImage.AutoScale or MVImage.Scale as the flags say. Auto stores the range it chose as
        /// the channel's black and white values, where Manual starts from.
        /// </summary>
        public void UpdateDisplayImage()
        {
            WriteableBitmap source = _Image;
            if (IsRgb && SelectedChannel != ImageChannelType.ChannelMix)
            {
                WriteableBitmap[] channels = MVImage.RGBExtract(_Image);
                if (channels != null)
                {
                    // The enum order maps the channel to the array: ChannelR (1) takes
                    // channels[0], ChannelG channels[1], ChannelB channels[2]. When extraction
                    // gives null the whole image is shown.
                    source = channels[(int)SelectedChannel - 1];
                }
            }

            int pixelType = MVImage.GetPixelType(source.Format);
            bool is16Bit = pixelType == MVImage.P16uC1 || pixelType == MVImage.P16uC3;
            // The threshold is held on the 16-bit scale and is scaled down for 8-bit sources with
            // integer division, e.g. 60000 * 255 / 65535 = 233.
            int saturation = is16Bit ? ImageInfo.SaturationThreshold : ImageInfo.SaturationThreshold * 255 / 65535;
            int black, white;
            double gamma;
            GetLevels(out black, out white, out gamma);

            // For a 16-bit source AutoScale both picks the range and returns the finished view,
            // which is used at once only when not inverted and not null. Otherwise, and for every
            // 8-bit source, the range is stored and drawn below through Scale with gamma 1.
            if (IsAutoContrast)
            {
                if (is16Bit)
                {
                    BitmapSource scaled = MVImage.AutoScale(source, ref white, ref black, source, IsSaturation, saturation, 256);
                    if (!IsInvert && scaled != null)
                    {
                        SetLevels(black, white);
                        DisplayImage = scaled;
                        return;
                    }
                }
                else
                {
                    // For 8-bit sources only the range is computed here; drawing is left to Scale.
                    MVImage.GetAutoScaleValues(source, ref white, ref black);
                }
                SetLevels(black, white);
                gamma = 1.0;
            }
            else if (white <= black)
            {
                // nothing stored yet: the full range
                black = 0;
                // The full range is used for this view only and is not stored, so the manual
                // levels stay as they were; a white below black also lands here.
                white = is16Bit ? 65535 : 255;
            }
            // Every path except the uninverted 16-bit auto one ends here, so inversion is only
            // ever applied by Scale.
            DisplayImage = MVImage.Scale(white, black, gamma, source, source, IsSaturation, saturation, 256, IsInvert);
        }

        #endregion
    }
}
