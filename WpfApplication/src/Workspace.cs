using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Azure.Application;
using Azure.CameraLib;
using Azure.Controller;
using Azure.Image.Processing;
using Azure.ImagingSystem;
using ImagingSystem.ImageController;
using Microsoft.Win32;
using Utilities;
using WpfApplication;

namespace Azure
{
    /// <summary>
    /// The section that the settings panel shows; None hides the panel.
    /// </summary>
    internal enum SettingsSection
    {
        None,
        CreateFlats,
        EmailSettings,
        ChangePassword
    }

    /// <summary>
    /// The program's state, shared by every view: the open documents, the hardware and what the
    /// ribbon chooses.
    /// </summary>
    internal class Workspace : ViewModelBase
    {
        #region Private Members

        /// <summary>
        /// Built once, eagerly; the constructor is private, so every view shares this instance.
        /// </summary>
        private static readonly Workspace _This = new Workspace();

        private FileViewModel _ActiveDocument;
        private bool _IsControlBoardConnected;
        private bool _IsCameraConnected;
        private bool _IsLiveMode;
        private bool _IsShowSendMail;
        private bool _IsShowImageInfo;
        private bool _IsShowGrid;
        private bool _IsCropMode;
        private bool _IsTransWhiteEnabled;
        private int _TransWhiteAutoThreshold = 50000;
        private SettingsSection _SettingsSection = SettingsSection.None;
        private LightType _SelectedLight = LightType.None;
        private LineWidthType _SelectedLineWidth;
        private Color? _AnnotationColor;
        private string _SoftwareVersion;
        private string _CameraFirmware;
        private string _ControlBoardFirmware;
        private string _FlatStatus = string.Empty;
        private int _CaptureCount;

        #endregion

        private Workspace()
        {
            Documents = new ObservableCollection<FileViewModel>();
            Camera = new Camera();
            // The child view models get this instance directly, because Workspace.This is still
            // null until the constructor returns.
            ImageCapture = new ImageCaptureViewModel(this);
            SendMail = new SendMailViewModel(this);
            LineWidthOptions = new List<LineWidthType>
            {
                new LineWidthType(0, "1 px", 1),
                new LineWidthType(1, "2 px", 2),
                new LineWidthType(2, "4 px", 4),
                new LineWidthType(3, "8 px", 8)
            };
            // The field is set directly, so no document canvas is touched before one exists.
            _SelectedLineWidth = LineWidthOptions[0];
            SoftwareVersion = typeof(Workspace).Assembly.GetName().Version.ToString();

            SaveCommand = new RelayCommand(param => SaveDocument(ActiveDocument, false), param => ActiveDocument != null);
            SaveAsCommand = new RelayCommand(param => SaveDocument(ActiveDocument, true), param => ActiveDocument != null);
            PrintCommand = new RelayCommand(param => PrintActiveDocument(), param => ActiveDocument != null);
            ResizeCommand = new RelayCommand(param => ResizeActiveDocument(), param => ActiveDocument != null);
            // The parameter is the operation name that RotateActiveDocument switches on.
            RotateCommand = new RelayCommand(param => RotateActiveDocument((string)param), param => ActiveDocument != null);
            // Create Flats needs a LightingType parameter and is disabled while live mode is on.
            CreateFlatCommand = new RelayCommand(param => CreateFlat((LightingType)param), param => param is LightingType && !IsLiveMode);
            CloseSettingsCommand = new RelayCommand(param => SettingsSection = SettingsSection.None);
        }

        public static Workspace This
        {
            get { return _This; }
        }

        #region Application

        public MasterLibrary MasterLibrary { get; set; }

        public Window Owner { get; set; }

        public Action CloseAction { get; set; }

        public string SoftwareVersion
        {
            get { return _SoftwareVersion; }
            set
            {
                if (_SoftwareVersion != value)
                {
                    _SoftwareVersion = value;
                    RaisePropertyChanged("SoftwareVersion");
                }
            }
        }

        public string CameraFirmware
        {
            get { return _CameraFirmware; }
            set
            {
                if (_CameraFirmware != value)
                {
                    _CameraFirmware = value;
                    RaisePropertyChanged("CameraFirmware");
                }
            }
        }

        public string ControlBoardFirmware
        {
            get { return _ControlBoardFirmware; }
            set
            {
                if (_ControlBoardFirmware != value)
                {
                    _ControlBoardFirmware = value;
                    RaisePropertyChanged("ControlBoardFirmware");
                }
            }
        }

        public bool IsSimulationMode
        {
            // The value lives in ApplicationSettings, not in a field. IsCameraReady and
            // IsControllerActive read it on every call.
            get { return SettingsManager.ApplicationSettings.IsSimulationMode; }
            set
            {
                if (SettingsManager.ApplicationSettings.IsSimulationMode != value)
                {
                    SettingsManager.ApplicationSettings.IsSimulationMode = value;
                    RaisePropertyChanged("IsSimulationMode");
                }
            }
        }

        #endregion

        #region Hardware

        public MVController Controller { get; private set; }

        public Camera Camera { get; private set; }

        public bool IsControlBoardConnected
        {
            get { return _IsControlBoardConnected; }
            set
            {
                if (_IsControlBoardConnected != value)
                {
                    _IsControlBoardConnected = value;
                    RaisePropertyChanged("IsControlBoardConnected");
                }
            }
        }

        public bool IsCameraConnected
        {
            get { return _IsCameraConnected; }
            set
            {
                if (_IsCameraConnected != value)
                {
                    _IsCameraConnected = value;
                    RaisePropertyChanged("IsCameraConnected");
                }
            }
        }

        /// <summary>
        /// Connects the controller board on Config.xml's port and the camera, and reads their
        /// firmware versions. In simulation mode nothing is connected and both count as connected.
        /// </summary>
        public void InitializeHW(bool isSimulationMode)
        {
            if (isSimulationMode)
            {
                // Nothing is connected here, so Controller stays null.
                IsControlBoardConnected = true;
                IsCameraConnected = true;
                return;
            }

            // Controller is kept even when Initialize fails; IsControllerActive then guards each
            // use through IsControlBoardConnected.
            Controller = MVController.CreateInstance();
            try
            {
                IsControlBoardConnected = Controller.Initialize(SettingsManager.ImagingSystemSettings.ComPort);
            }
            catch (Exception ex)
            {
                IsControlBoardConnected = false;
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
            if (IsControlBoardConnected)
            {
                ControlBoardFirmware = Controller.GetDeviceFirmwareVersion().ToString();
            }

            // The camera is tried whether or not the board connected.
            IsCameraConnected = Camera.Connect();
            if (IsCameraConnected)
            {
                CameraFirmware = Camera.FirmwareVersion;
            }
        }

        /// <summary>
        /// The controller is called only outside simulation mode, once it is connected.
        /// </summary>
        private bool IsControllerActive
        {
            get { return !IsSimulationMode && IsControlBoardConnected && Controller != null; }
        }

        /// <summary>
        /// The camera gives frames once connected; in simulation mode its stand-in always does.
        /// </summary>
        public bool IsCameraReady
        {
            get { return IsSimulationMode || (IsCameraConnected && Camera.IsConnected); }
        }

        #endregion

        #region Light source

        /// <summary>
        /// One light is on at a time; choosing one turns the others off, None turns all off. Each set
        /// switches the lights, even to the same light, so Create Flats can be sure they are off.
        /// </summary>
        public LightType SelectedLight
        {
            get { return _SelectedLight; }
            set
            {
                // There is deliberately no equality check. The lights are switched before
                // listeners are told.
                _SelectedLight = value;
                SwitchLights();
                RaisePropertyChanged("SelectedLight");
            }
        }

        /// <summary>
        /// Config.xml's light at the ribbon position of the selected light, or null for None.
        /// </summary>
        public LightingType SelectedLighting
        {
            get
            {
                // Position is the LightType value plus one, so the value 2 looks up Position 3.
                // When no configured light has that position, the result is null, the same as for
                // None.
                return SelectedLight == LightType.None ? null :
                    SettingsManager.ImagingSystemSettings.LightingTypeOptions.FirstOrDefault(l => l.Position == (int)SelectedLight + 1);
            }
        }

        public ObservableCollection<LightingType> LightOptions
        {
            get { return SettingsManager.ImagingSystemSettings.LightingTypeOptions; }
        }

        private void SwitchLights()
        {
            // The selection is still recorded when there is no active controller; only the
            // hardware calls are skipped.
            if (!IsControllerActive)
            {
                return;
            }
            LightingType selected = SelectedLighting;
            // Every other light is switched off before the selected one goes on, so two lights are
            // never on together. With no selected light, all are off.
            foreach (LightingType light in SettingsManager.ImagingSystemSettings.LightingTypeOptions)
            {
                if (light != selected)
                {
                    Controller.SetLightOff((uint)light.LightCode);
                }
            }
            if (selected != null)
            {
                Controller.SetLightOn((uint)selected.LightCode);
            }
        }

        public bool IsTransWhiteEnabled
        {
            get { return _IsTransWhiteEnabled; }
            set
            {
                if (_IsTransWhiteEnabled != value)
                {
                    _IsTransWhiteEnabled = value;
                    RaisePropertyChanged("IsTransWhiteEnabled");
                }
            }
        }

        public int TransWhiteAutoThreshold
        {
            get { return _TransWhiteAutoThreshold; }
            set
            {
                if (_TransWhiteAutoThreshold != value)
                {
                    _TransWhiteAutoThreshold = value;
                    RaisePropertyChanged("TransWhiteAutoThreshold");
                }
            }
        }

        #endregion

        #region Capture

        public ImageCaptureViewModel ImageCapture { get; private set; }

        /// <summary>
        /// The live viewer shows camera frames while this is on; turning it on closes the other panels.
        /// </summary>
        public bool IsLiveMode
        {
            get { return _IsLiveMode; }
            set
            {
                // Turning live mode off is always allowed; only turning it on needs a ready
                // camera.
                if (value && !IsCameraReady)
                {
                    MessageBox.Show("The camera is not connected.", "Capture");
                    // The Capture button goes back off.
                    RaisePropertyChanged("IsLiveMode");
                    return;
                }
                if (_IsLiveMode != value)
                {
                    // The field is set before the other panels are closed, so a nested set of
                    // IsLiveMode finds no change and returns.
                    _IsLiveMode = value;
                    if (value)
                    {
                        IsShowSendMail = false;
                        SettingsSection = SettingsSection.None;
                        ImageCapture.StartLive();
                    }
                    else
                    {
                        ImageCapture.StopLive();
                    }
                    RaisePropertyChanged("IsLiveMode");
                    // IsShowDocuments depends on this value.
                    RaisePropertyChanged("IsShowDocuments");
                }
            }
        }

        public void TurnOffLiveMode()
        {
            IsLiveMode = false;
        }

        /// <summary>
        /// Adds a captured image as a new, modified document.
        /// </summary>
        public void AddCapturedDocument(WriteableBitmap image, ImageInfo info)
        {
            // The counter increments first, so the first capture is "Capture 1". Numbers are not
            // reused during the run, even after a capture is closed.
            FileViewModel document = new FileViewModel(image, info, null, string.Format("Capture {0}", ++_CaptureCount));
            // Marked modified so that closing it asks to save.
            document.IsModified = true;
            AddDocument(document);
        }

        public string FlatStatus
        {
            get { return _FlatStatus; }
            set
            {
                if (_FlatStatus != value)
                {
                    _FlatStatus = value;
                    RaisePropertyChanged("FlatStatus");
                }
            }
        }

        public ICommand CreateFlatCommand { get; private set; }

        /// <summary>
        /// Captures a dark (all lights off, shortest exposure) and a flat under the light, at the
        /// exposure that brings it to half the pixel range, into the master library.
        /// </summary>
        private void CreateFlat(LightingType light)
        {
            // Failures go to FlatStatus rather than to a message box.
            if (!IsCameraReady)
            {
                FlatStatus = "The camera is not connected.";
                return;
            }
            // The light chosen before is restored in the finally block, even when a capture fails.
            LightType previous = SelectedLight;
            try
            {
                // Setting None switches every light off, because the setter always switches.
                SelectedLight = LightType.None;
                WriteableBitmap dark = ImageCapture.CaptureFrame(ImageCapture.ExposureMinimum / 1000.0);
                // This is the inverse of the SelectedLighting mapping: Position 3 becomes the
                // value 2.
                SelectedLight = (LightType)(light.Position - 1);
                // The exposure is searched only after the light is on, so it matches the flat.
                WriteableBitmap flat = ImageCapture.CaptureFrame(ImageCapture.FindExposure(ImageCaptureViewModel.FlatTarget));
                // The library changes only after both frames exist, so a failed capture leaves it
                // as it was.
                MasterLibrary.SetDark(dark);
                MasterLibrary.SetFlat(light.LightCode, flat);
                FlatStatus = string.Format("Flat for {0} created.", light.DisplayName);
            }
            catch (Exception ex)
            {
                FlatStatus = ex.Message;
            }
            finally
            {
                SelectedLight = previous;
            }
        }

        #endregion

        #region Documents

        public ObservableCollection<FileViewModel> Documents { get; private set; }

        public FileViewModel ActiveDocument
        {
            get { return _ActiveDocument; }
            set
            {
                if (_ActiveDocument != value)
                {
                    _ActiveDocument = value;
                    if (_ActiveDocument != null)
                    {
                        // A newly active document takes on the current line width, and the
                        // annotation colour only if one was chosen.
                        _ActiveDocument.DrawingCanvas.LineWidth = SelectedLineWidth.Pixel;
                        if (AnnotationColor != null)
                            _ActiveDocument.DrawingCanvas.ObjectColor = AnnotationColor.Value;
                    }
                    RaisePropertyChanged("ActiveDocument");
                    RaisePropertyChanged("IsDocumentActive");
                    // The attachment name and size depend on the active document.
                    SendMail.Refresh();
                }
            }
        }

        public bool IsDocumentActive
        {
            get { return _ActiveDocument != null; }
        }

        private void AddDocument(FileViewModel document)
        {
            Documents.Add(document);
            // The new document becomes active, and then the other panels close so the documents
            // show.
            ActiveDocument = document;
            IsLiveMode = false;
            IsShowSendMail = false;
            SettingsSection = SettingsSection.None;
        }

        /// <summary>
        /// Opens an image file (with the ImageInfo stored in it, if any) as the active document.
        /// </summary>
        public bool OpenFile(string fileName)
        {
            try
            {
                WriteableBitmap image = MVImage.Load(fileName);
                ImageInfo info = null;
                // Unreadable metadata does not stop the image from opening; info stays null.
                try
                {
                    info = MVImage.ReadMetadata(fileName);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex.Message);
                }
                AddDocument(new FileViewModel(image, info, fileName, Path.GetFileName(fileName)));
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Open");
                return false;
            }
        }

        public ICommand SaveCommand { get; private set; }
        public ICommand SaveAsCommand { get; private set; }

        /// <summary>
        /// Saves the document to its file, or to one the user picks; false when the user cancels.
        /// </summary>
        private bool SaveDocument(FileViewModel document, bool askForName)
        {
            string fileName = document.FileName;
            // A name is asked for on Save As, or when the document has no file yet.
            if (askForName || string.IsNullOrEmpty(fileName))
            {
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Filter = "TIF Files(.TIFF)|*.tif|JPG Files(.JPG)|*.jpg|BMP Files(.BMP)|*.bmp",
                    FileName = Path.GetFileNameWithoutExtension(document.Title.TrimEnd('*', ' '))
                };
                // A false or null dialog result both count as a cancel.
                if (dialog.ShowDialog() != true)
                {
                    return false;
                }
                fileName = dialog.FileName;
            }
            try
            {
                document.Save(fileName);
                // The e-mail panel rereads the attachment name and size after the save.
                SendMail.Refresh();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Save");
                return false;
            }
        }

        /// <summary>
        /// Closes a document; a modified one asks to be saved first. False when the user cancels.
        /// </summary>
        public bool Close(FileViewModel document)
        {
            if (document.IsModified)
            {
                MessageBoxResult answer = MessageBox.Show(string.Format("Save changes to {0}?", document.Title),
                                                          "Close", MessageBoxButton.YesNoCancel);
                // Cancel, or Yes followed by a failed or cancelled save, keeps the document open.
                // No closes it without saving.
                if (answer == MessageBoxResult.Cancel ||
                    (answer == MessageBoxResult.Yes && !SaveDocument(document, false)))
                {
                    return false;
                }
            }
            // The document is removed before a new active one is chosen. LastOrDefault gives null
            // when none are left.
            Documents.Remove(document);
            if (ActiveDocument == document)
            {
                ActiveDocument = Documents.LastOrDefault();
            }
            return true;
        }

        /// <summary>
        /// Closes every document; false as soon as the user cancels one.
        /// </summary>
        public bool CloseAll()
        {
            // This iterates over a copy, because Close removes items from Documents. Documents
            // closed before a cancel stay closed.
            foreach (FileViewModel document in Documents.ToList())
            {
                if (!Close(document))
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region Image commands

        public ICommand PrintCommand { get; private set; }
        public ICommand ResizeCommand { get; private set; }
        public ICommand RotateCommand { get; private set; }

        private void PrintActiveDocument()
        {
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            // Uniform keeps the aspect ratio inside the printable area.
            System.Windows.Controls.Image page = new System.Windows.Controls.Image { Source = ActiveDocument.DisplayImage, Stretch = Stretch.Uniform };
            Size size = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
            // The element is outside any visual tree, so without Measure and Arrange it has no
            // size to print.
            page.Measure(size);
            page.Arrange(new Rect(size));
            dialog.PrintVisual(page, ActiveDocument.Title);
        }

        private void ResizeActiveDocument()
        {
            WriteableBitmap image = ActiveDocument.Image;
            // The dialog is owned by the main window.
            ResizeDialog dialog = new ResizeDialog(image.PixelWidth, image.PixelHeight) { Owner = Owner };
            if (dialog.ShowDialog() == true)
            {
                ActiveDocument.Image = MVImage.ImageResize(image, new System.Drawing.Size(dialog.NewWidth, dialog.NewHeight));
                ActiveDocument.IsModified = true;
            }
        }

        /// <summary>
        /// Left and Right turn by 90 degrees; FlipHorizontal and FlipVertical mirror.
        /// </summary>
        private void RotateActiveDocument(string operation)
        {
            WriteableBitmap image = ActiveDocument.Image;
            switch (operation)
            {
                case "Left":
                    // -90 turns left and 90 turns right.
                    image = MVImage.WpfRotate(image, -90);
                    break;
                case "Right":
                    image = MVImage.WpfRotate(image, 90);
                    break;
                case "FlipHorizontal":
                    image = MVImage.Flip(image, MVImage.FlipHorizontal);
                    break;
                case "FlipVertical":
                    image = MVImage.Flip(image, MVImage.FlipVertical);
                    break;
            }
            ActiveDocument.Image = image;
            ActiveDocument.IsModified = true;
        }

        /// <summary>
        /// Crop mode: a rectangle dragged over the active document crops it.
        /// </summary>
        public bool IsCropMode
        {
            get { return _IsCropMode; }
            set
            {
                if (_IsCropMode != value)
                {
                    _IsCropMode = value;
                    RaisePropertyChanged("IsCropMode");
                }
            }
        }

        /// <summary>
        /// Crops the active document to the rectangle (in image pixels, clipped to the image).
        /// </summary>
        public void CropActiveDocument(Rect rect)
        {
            WriteableBitmap image = ActiveDocument.Image;
            rect.Intersect(new Rect(0, 0, image.PixelWidth, image.PixelHeight));
            // Both the origin and the size are floored, so the rectangle stays inside the clipped
            // area. For example, X 10.7 and width 5.6 become X 10 and width 5, ending at 15, not
            // past 16.3.
            rect = new Rect(Math.Floor(rect.X), Math.Floor(rect.Y), Math.Floor(rect.Width), Math.Floor(rect.Height));
            // Under one pixel wide or high, nothing is cropped and crop mode stays on.
            if (rect.IsEmpty || rect.Width < 1 || rect.Height < 1)
            {
                return;
            }
            ActiveDocument.Image = MVImage.Crop(rect, image);
            ActiveDocument.IsModified = true;
            // Crop mode ends after one crop.
            IsCropMode = false;
        }

        public bool IsShowImageInfo
        {
            get { return _IsShowImageInfo; }
            set
            {
                if (_IsShowImageInfo != value)
                {
                    _IsShowImageInfo = value;
                    RaisePropertyChanged("IsShowImageInfo");
                }
            }
        }

        public bool IsShowGrid
        {
            get { return _IsShowGrid; }
            set
            {
                if (_IsShowGrid != value)
                {
                    _IsShowGrid = value;
                    RaisePropertyChanged("IsShowGrid");
                }
            }
        }

        #endregion

        #region Annotations

        public List<LineWidthType> LineWidthOptions { get; private set; }

        public LineWidthType SelectedLineWidth
        {
            get { return _SelectedLineWidth; }
            set
            {
                if (_SelectedLineWidth != value)
                {
                    _SelectedLineWidth = value;
                    // A null width is stored but not pushed to the canvas.
                    if (ActiveDocument != null && value != null)
                    {
                        ActiveDocument.DrawingCanvas.LineWidth = value.Pixel;
                    }
                    RaisePropertyChanged("SelectedLineWidth");
                }
            }
        }

        public Color? AnnotationColor
        {
            get { return _AnnotationColor; }
            set
            {
                if (_AnnotationColor != value)
                {
                    _AnnotationColor = value;
                    // Clearing the colour leaves the canvas's current colour in place.
                    if (ActiveDocument != null && value != null)
                    {
                        ActiveDocument.DrawingCanvas.ObjectColor = value.Value;
                    }
                    RaisePropertyChanged("AnnotationColor");
                }
            }
        }

        #endregion

        #region Panels

        public SendMailViewModel SendMail { get; private set; }

        /// <summary>
        /// Only one of the send-mail, settings and live-viewer panels shows at a time.
        /// </summary>
        public bool IsShowSendMail
        {
            get { return _IsShowSendMail; }
            set
            {
                if (_IsShowSendMail != value)
                {
                    _IsShowSendMail = value;
                    // Only showing the panel closes the others; hiding it changes nothing else.
                    if (value)
                    {
                        IsLiveMode = false;
                        SettingsSection = SettingsSection.None;
                    }
                    RaisePropertyChanged("IsShowSendMail");
                    RaisePropertyChanged("IsShowDocuments");
                }
            }
        }

        public SettingsSection SettingsSection
        {
            get { return _SettingsSection; }
            set
            {
                if (_SettingsSection != value)
                {
                    _SettingsSection = value;
                    // Opening a section closes live mode and the send-mail panel; None changes
                    // nothing else.
                    if (value != SettingsSection.None)
                    {
                        IsLiveMode = false;
                        IsShowSendMail = false;
                    }
                    RaisePropertyChanged("SettingsSection");
                    RaisePropertyChanged("IsShowSettings");
                    RaisePropertyChanged("IsShowDocuments");
                }
            }
        }

        public bool IsShowSettings
        {
            get { return _SettingsSection != SettingsSection.None; }
        }

        public ICommand CloseSettingsCommand { get; private set; }

        /// <summary>
        /// The documents show while no other panel does.
        /// </summary>
        public bool IsShowDocuments
        {
            get { return !IsShowSendMail && !IsShowSettings && !IsLiveMode; }
        }

        #endregion
    }
}
