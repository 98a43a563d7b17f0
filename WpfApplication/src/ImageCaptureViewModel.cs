/*
 * Drives a camera through Workspace. A 200 ms timer grabs frames at the current exposure and
 * auto-scales them for the live view. The capture command, enabled only in live mode, can first
 * pick an exposure from a short test frame, then grabs one frame. It subtracts a stored dark and
 * applies a stored flat from the master library when the settings ask, and hands the image and a
 * filled ImageInfo to the workspace as a new document. Exposure is held in whole milliseconds,
 * split into seconds and a remainder for the controls, and given to the camera in seconds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Azure.Image.Processing;
using Azure.ImagingSystem;
using Utilities;
using WpfApplication;

namespace Azure.Application
{
    /// <summary>
    /// The capture settings (exposure, auto exposure), the live view and the capture of one frame
    /// into a new document, behind Workspace.ImageCapture.
    /// </summary>
    internal class ImageCaptureViewModel : ViewModelBase
    {
        /// <summary>
        /// Auto exposure aims the brightest pixel here, Trans White at TransWhiteAutoThreshold
        /// when it is enabled, and a flat at FlatTarget.
        /// </summary>
        private const int AutoExposureTarget = 50000;
        public const int FlatTarget = 32768;
        /// <summary>
        /// Test maxima at or below this count as an unlit frame; otherwise it is taken off both the
        /// target and the maximum before their ratio in FindExposure.
        /// </summary>
        private const int DarkLevel = 100;
        /// <summary>
        /// The test frame for FindExposure is 10 ms long.
        /// </summary>
        private const double TestExposureSec = 0.01;

        private readonly Workspace _Workspace;
        private readonly DispatcherTimer _LiveTimer;
        private int _ExposureTime = 100;
        private bool _IsAutoExposure;
        private BitmapSource _LiveImage;

        public ImageCaptureViewModel(Workspace workspace)
        {
            _Workspace = workspace;
            // A DispatcherTimer ticks on the UI thread, so ticks never overlap; a frame that takes
            // longer than 200 ms only delays the next tick.
            _LiveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _LiveTimer.Tick += (s, e) => ShowLiveFrame();
            // The command can run only while Workspace.IsLiveMode is true.
            CaptureCommand = new RelayCommand(param => Capture(), param => _Workspace.IsLiveMode);
        }

        #region Exposure

        /// <summary>
        /// Exposure time in milliseconds.
        /// </summary>
        public int ExposureTime
        {
            get { return _ExposureTime; }
            set
            {
                // Negative values become 0; ExposureMaximum is not applied here.
                _ExposureTime = Math.Max(0, value);
                RaisePropertyChanged("ExposureTime");
                RaisePropertyChanged("ExposureTimeSec");
                RaisePropertyChanged("ExposureTimeMsec");
            }
        }

        /// <summary>
        /// The whole seconds of ExposureTime.
        /// </summary>
        public int ExposureTimeSec
        {
            get { return _ExposureTime / 1000; }
            set
            {
                // Keeps the millisecond remainder: from 2350 ms, setting 5 seconds gives 5350.
                ExposureTime = value * 1000 + ExposureTimeMsec;
            }
        }

        /// <summary>
        /// The milliseconds of ExposureTime beyond its whole seconds.
        /// </summary>
        public int ExposureTimeMsec
        {
            get { return _ExposureTime % 1000; }
            set
            {
                // Keeps the whole seconds, and values of 1000 or more carry over: from 2350 ms,
                // setting 1500 gives 3500.
                ExposureTime = ExposureTimeSec * 1000 + value;
            }
        }

        public bool IsAutoExposure
        {
            get { return _IsAutoExposure; }
            set
            {
                if (_IsAutoExposure != value)
                {
                    _IsAutoExposure = value;
                    RaisePropertyChanged("IsAutoExposure");
                }
            }
        }

        /// <summary>
        /// The shortest exposure, in milliseconds, of Config.xml's applications.
        /// </summary>
        public int ExposureMinimum
        {
            get
            {
                var applications = SettingsManager.ImagingSystemSettings.Applications;
                // Minimums are in seconds and are rounded up to whole milliseconds, e.g. 0.0004 s
                // gives 1; with no applications the range is 1 to 10000 ms.
                return applications.Count == 0 ? 1 : (int)Math.Ceiling(applications.Min(a => a.MinExposure) * 1000);
            }
        }

        /// <summary>
        /// The longest exposure, in milliseconds, of Config.xml's applications.
        /// </summary>
        public int ExposureMaximum
        {
            get
            {
                var applications = SettingsManager.ImagingSystemSettings.Applications;
                // Rounding down keeps the result within the configured maximum, e.g. 59.9995 s
                // gives 59999 ms.
                return applications.Count == 0 ? 10000 : (int)Math.Floor(applications.Max(a => a.MaxExposure) * 1000);
            }
        }

        #endregion

        #region Live view

        public BitmapSource LiveImage
        {
            get { return _LiveImage; }
            private set
            {
                if (_LiveImage != value)
                {
                    _LiveImage = value;
                    RaisePropertyChanged("LiveImage");
                }
            }
        }

        public void StartLive()
        {
            // The first frame is shown at once instead of after the first 200 ms interval.
            ShowLiveFrame();
            _LiveTimer.Start();
        }

        public void StopLive()
        {
            _LiveTimer.Stop();
            LiveImage = null;
        }

        private void ShowLiveFrame()
        {
            WriteableBitmap frame = CaptureFrame(ExposureTime / 1000.0);
            // max and min are fresh locals for each frame, so no range carries over between live
            // frames, and the range found is discarded.
            int max = 0, min = 0;
            LiveImage = MVImage.AutoScale(frame, ref max, ref min, frame, false, 0, 256);
        }

        #endregion

        #region Capture

        public ICommand CaptureCommand { get; private set; }

        /// <summary>
        /// One camera frame of Camera.xml's region at the normal gain (GainType.Normal: GainNormal),
        /// as a 16-bit grey image.
        /// </summary>
        public WriteableBitmap CaptureFrame(double exposureSec)
        {
            SystemSettings settings = SettingsManager.ImagingSystemSettings;
            int width = settings.Width, height = settings.Height;
            // The camera returns 16-bit samples for the configured region at its offsets;
            // WritePixels reads them packed, 2 bytes per pixel per row.
            ushort[] frame = _Workspace.Camera.Capture(exposureSec, settings.GainNormal, settings.OffsetX, settings.OffsetY, width, height);
            WriteableBitmap bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray16, null);
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), frame, width * 2, 0);
            return bitmap;
        }

        /// <summary>
        /// The exposure, in seconds within the applications' range, that brings a test frame's
        /// brightest pixel to the target.
        /// </summary>
        public double FindExposure(int target)
        {
            WriteableBitmap test = CaptureFrame(TestExposureSec);
            int max = MVImage.Max(test);
            // Brightness is taken as linear in time above the dark level: a test maximum of 5100
            // with target 50000 gives 0.01 * 49900 / 5000 = 0.0998 s. A test at or below 100 gives
            // the maximum exposure.
            double exposure = max <= DarkLevel ? ExposureMaximum / 1000.0 : TestExposureSec * (target - DarkLevel) / (max - DarkLevel);
            // The result is clamped to the applications' range in seconds, e.g. a 1 ms minimum
            // lifts 0.0004 s to 0.001 s.
            return Math.Max(ExposureMinimum / 1000.0, Math.Min(ExposureMaximum / 1000.0, exposure));
        }

        /// <summary>
        /// Takes one frame into a new document: dark subtracted and flat applied as Config.xml
        /// says, with its ImageInfo filled.
        /// </summary>
        private void Capture()
        {
            LightType light = _Workspace.SelectedLight;
            LightingType lighting = _Workspace.SelectedLighting;
            if (IsAutoExposure)
            {
                bool transWhite = light == LightType.TransWhite && _Workspace.IsTransWhiteEnabled;
                // The found time, rounded to whole milliseconds, replaces ExposureTime before the
                // frame, and stays for later captures.
                ExposureTime = (int)Math.Round(FindExposure(transWhite ? _Workspace.TransWhiteAutoThreshold : AutoExposureTarget) * 1000);
            }
            double exposureSec = ExposureTime / 1000.0;
            WriteableBitmap image = CaptureFrame(exposureSec);
            SystemSettings settings = SettingsManager.ImagingSystemSettings;

            MasterLibrary library = _Workspace.MasterLibrary;
            // Dark subtraction is skipped without notice when no dark is stored or its size
            // differs from the frame.
            if (settings.IsDarkCorrection && library != null)
            {
                WriteableBitmap dark = library.GetDark();
                if (dark != null && dark.PixelWidth == image.PixelWidth && dark.PixelHeight == image.PixelHeight)
                {
                    image = SubtractDark(image, dark);
                }
            }
            if (settings.IsFlatCorrection && library != null && lighting != null)
            {
                // The flat is looked up by the lighting's light code, so a capture without
                // lighting gets no flat; Apply takes the image by reference and can replace it.
                WriteableBitmap flat = library.GetFlat(lighting.LightCode);
                if (flat != null)
                {
                    FlatFieldCalibrate.Apply(ref image, ref flat, false);
                }
            }

            // With no lighting the capture is recorded as Chemi with light source None; white epi
            // or trans light gives Visible, and any other light Fluorescence.
            ImageInfo info = new ImageInfo
            {
                ExposureChan1 = exposureSec,
                LightSourceChan1 = lighting == null ? (int)Azure.Controller.LightCode.None : lighting.LightCode,
                LightSource = lighting == null ? "None" : lighting.DisplayName,
                GainValue = settings.GainNormal,
                DateTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                CaptureType = lighting == null ? "Chemi" : (light == LightType.EpiWhite || light == LightType.TransWhite ? "Visible" : "Fluorescence")
            };
            _Workspace.AddCapturedDocument(image, info);
        }

        private static WriteableBitmap SubtractDark(WriteableBitmap image, WriteableBitmap dark)
        {
            int width = image.PixelWidth, height = image.PixelHeight;
            // The dark is copied with rows padded to a 4-byte multiple: width 1000 gives 2000
            // bytes, width 1001 gives 2004.
            int darkStride = ((width * 16 + 31) / 32) * 4;
            byte[] darkData = new byte[darkStride * height];
            dark.CopyPixels(darkData, darkStride, 0);
            byte[] imageData = new byte[width * 2 * height];
            image.CopyPixels(imageData, width * 2, 0);
            // The difference is read back from imageData, the second buffer, into a new grey
            // image; the input bitmap was copied, so it stays as it was.
            MVImage.Sub16uTo16u(darkData, imageData, width, height);
            WriteableBitmap result = new WriteableBitmap(width, height, 96, 96, PixelFormats.Gray16, null);
            result.WritePixels(new Int32Rect(0, 0, width, height), imageData, width * 2, 0);
            return result;
        }

        #endregion
    }
}
