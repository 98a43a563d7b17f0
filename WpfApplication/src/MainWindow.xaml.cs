/*
 * The main ribbon window makes sure config.xml and camera.xml exist in the common application-data
 * folder, copying any that are missing from the install folder. It then loads settings and the
 * master library and binds itself to the shared Workspace.This object, which does the real work.
 * Loading starts the hardware unless simulation mode is on. Closing closes the documents, stops
 * live mode, finishes the controller and disconnects the camera, then saves settings. The other
 * handlers pass recent-file picks, the settings password, crop drags, font choices, exposure and
 * threshold input and the dock layout to the workspace or the application settings. Two enums, a
 * glyph typeface set from a path, and a pane view model with change notices sit beside the window.
 */
using Azure;
using Azure.Application;
using Azure.CameraLib;
using Azure.Controller;
using Azure.ImagingSystem;
using Azure.Settings;
using DrawToolsLib;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Utilities;
using AvalonDockMVVM;
using Azure.Image.Processing;

namespace WpfApplication
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Each name is looked up in two folders: the install folder holds the master copy and
        /// CommonAppDataPath holds the working copy that settings are loaded from.
        /// </summary>
        private const string _ConfigFile = "config.xml";
        private const string _CameraFile = "camera.xml";

        public string CompanyName { get; set; }
        public string ProductName { get; set; }
        /// <summary>
        /// The versions that VersionInfo shows, kept by the workspace.
        /// </summary>
        public string ProductVersion
        {
            get { return Workspace.This.SoftwareVersion; }
            set { Workspace.This.SoftwareVersion = value; }
        }
        /// <summary>
        /// Like ProductVersion, this has no storage of its own, so reading it straight after a
        /// workspace update already gives the new value.
        /// </summary>
        public string CameraFirmwareVersion
        {
            get { return Workspace.This.CameraFirmware; }
            set { Workspace.This.CameraFirmware = value; }
        }
        public string ControlBoardFWVersion
        {
            get { return Workspace.This.ControlBoardFirmware; }
            set { Workspace.This.ControlBoardFirmware = value; }
        }
        /// <summary>
        /// Folder for the working config and camera files and the master library; on closing it is
        /// also written to SettingsManager.ApplicationDataPath.
        /// </summary>
        public string CommonAppDataPath { get; set; }

        private WindowStateManager _WindowStateManager = null;
        private MruManager _MruManager = null;
        /// <summary>
        /// True from the slider's DragStarted to its DragCompleted; while it is set, ValueChanged
        /// writes nothing to the camera settings.
        /// </summary>
        private bool _IsDragStarted = false;
        /// <summary>
        /// Canvas position where the crop drag began; it is the fixed corner of the rectangle until
        /// the button is released.
        /// </summary>
        private Point _CropStart;

        /// <summary>
        /// Embedded default dock layout, used only when no saved layout file is found.
        /// </summary>
        private static readonly string AdDefaultLayoutResourceName =
                "WpfApplication.Resources.AdDefaultLayoutFile.xml";
        /// <summary>
        /// Static readonly, so the path is fixed from the current directory when the class is first
        /// used, which need not be the executable's folder.
        /// </summary>
        private static readonly string AdLayoutFileName =
            System.IO.Path.Combine(Environment.CurrentDirectory, "AdLayoutFile.xml");

        /// <summary>
        /// The order matters: files are copied, settings and the library are loaded, and only then
        /// are the XAML elements created. InitializeMruList needs _RecentFilesMenu, which exists
        /// only after InitializeComponent.
        /// </summary>
        public MainWindow(string commonAppDataPath, string companyName, string productName)
        {
            CommonAppDataPath = commonAppDataPath;
            CompanyName = companyName;
            ProductName = productName;

            _WindowStateManager = new WindowStateManager(SettingsManager.ApplicationSettings.MainWindowStateInfo, this);

            string masterConfigFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
               _ConfigFile);

            string configFile = System.IO.Path.Combine(CommonAppDataPath,
                _ConfigFile);

            // It throws only when neither copy exists. On a fresh install only the master exists,
            // so it is copied over once.
            if (!File.Exists(masterConfigFile) && !File.Exists(configFile))
            {
                throw new Exception("Missing system configuration file.");
            }

            if (!File.Exists(configFile) && File.Exists(masterConfigFile))
            {
                // The copy runs only while the working file is absent, so a working copy edited
                // later is never overwritten by the master.
                File.Copy(masterConfigFile, configFile);
            }

            string masterCameraFile = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
               _CameraFile);

            string cameraFile = System.IO.Path.Combine(CommonAppDataPath,
                _CameraFile);

            // The camera file follows the same rule as the config file and fails with the same
            // message.
            if (!File.Exists(masterCameraFile) && !File.Exists(cameraFile))
            {
                throw new Exception("Missing system configuration file.");
            }

            if (!File.Exists(cameraFile) && File.Exists(masterCameraFile))
            {
                File.Copy(masterCameraFile, cameraFile);
            }

            // Runs only after both working files are known to exist in the app-data folder.
            SettingsManager.LoadConfigFiles();

            // Create master library
            Workspace.This.MasterLibrary = new MasterLibrary(CommonAppDataPath);
            Workspace.This.MasterLibrary.LoadLibraryInfo();

            InitializeComponent();

            Workspace.This.Owner = this;

            // All XAML bindings resolve against the workspace, not the window.
            DataContext = Workspace.This;

            // An existing close action is kept; only a missing one is set to close this window.
            if (Workspace.This.CloseAction == null)
            {
                Workspace.This.CloseAction = new Action(this.Close);
            }
            Loaded += MainWindow_Loaded;
            Unloaded += MainWindow_Unloaded;
            this.Closing += MainWindow_Closing;
            InitializeMruList();
        }

        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // In simulation mode no hardware is touched; both connection flags are set so the UI
            // behaves as if connected.
            if (!SettingsManager.ApplicationSettings.IsSimulationMode)
            {
                Workspace.This.InitializeHW(false);
            }
            else
            {
                Workspace.This.IsControlBoardConnected = true;
                Workspace.This.IsCameraConnected = true;
            }
        }

        void MainWindow_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Closing runs for every close request, including ones the user cancels in the document
        /// prompts.
        /// </summary>
        void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Close all documents first, return false if abort operation
            if (!Workspace.This.CloseAll())
            {
                // Cancelling keeps the window open with the hardware as it is. The settings are
                // still saved below.
                e.Cancel = true;
            }

            // When the close goes ahead, live mode is stopped before the controller is finished and
            // the camera disconnected. In simulation mode the hardware steps are skipped.
            if (!e.Cancel && Workspace.This.IsLiveMode)
            {
                Workspace.This.TurnOffLiveMode();
            }

            if (!e.Cancel && !SettingsManager.ApplicationSettings.IsSimulationMode)
            {
                if (Workspace.This.Controller != null)
                {
                    Workspace.This.Controller.Finish();
                }

                if (Workspace.This.IsCameraConnected && Workspace.This.Camera != null)
                {
                    Workspace.This.Camera.Disconnect();
                }
            }

            //Store current application data path
            SettingsManager.ApplicationDataPath = CommonAppDataPath;

            // ApplicationDataPath is assigned before OnExit runs, and both run whether or not the
            // close was cancelled.
            SettingsManager.OnExit();
        }

        #region Mru list methods

        /// <summary>
        /// Initializes the mru list.
        /// </summary>
        private void InitializeMruList()
        {
            // The manager works on the settings' RecentFiles list and fills the given menu, so
            // picks from that menu come back through FileSelected.
            _MruManager = new MruManager(SettingsManager.ApplicationSettings.RecentFiles, _RecentFilesMenu);
            _MruManager.FileSelected += mruManager_FileSelected;
        }

        /// <summary>
        /// Event handler for Mru file selection.
        /// </summary>
        /// <param name="sender">Mru file manager.</param>
        /// <param name="e">File open event arguments.</param>
        private void mruManager_FileSelected(object sender, MruFileOpenEventArgs e)
        {
            OpenFile(e.FileName);
        }

        /// <summary>
        /// Opens the file as a new document and puts it first in the recent files.
        /// </summary>
        private void OpenFile(string fileName)
        {
            // A file enters the recent list only when the workspace reports that it opened, so
            // failed opens leave the list as it was.
            if (Workspace.This.OpenFile(fileName))
            {
                _MruManager.Add(fileName);
            }
        }

        #endregion Mru list methods

        #region UI Events

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            string safeFileName = string.Empty;
            // A null or empty result means no file was chosen, and nothing opens.
            string fileName = MVImage.SelectImage(ref safeFileName);
            if (!string.IsNullOrEmpty(fileName))
            {
                OpenFile(fileName);
            }
        }

        /// <summary>
        /// Each settings section opens behind the password prompt; a refused prompt leaves the
        /// buttons as the workspace says.
        /// </summary>
        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag must be a string naming a SettingsSection member; any other text
            // makes Enum.Parse throw.
            RibbonRadioButton button = (RibbonRadioButton)sender;
            PasswordPrompt prompt = new PasswordPrompt { Owner = this };
            if (prompt.ShowDialog() == true)
            {
                Workspace.This.SettingsSection = (SettingsSection)Enum.Parse(typeof(SettingsSection), (string)button.Tag);
            }
            else
            {
                // By now the clicked radio button has already changed its own IsChecked, so each
                // binding is re-read to put back the workspace's state. Each of the three buttons
                // must have an IsChecked binding, since the expression is used without a null
                // check.
                foreach (RibbonRadioButton settingsButton in new[] { CreateFlatsButton, EmailSettingsButton, ChangePasswordButton })
                {
                    BindingOperations.GetBindingExpression(settingsButton, RibbonRadioButton.IsCheckedProperty).UpdateTarget();
                }
            }
        }

        #region Crop
        /// <summary>
        /// The overlay's first child must be the Rectangle. Capturing the mouse keeps the move and
        /// up events coming even when the pointer leaves the canvas.
        /// </summary>
        private void CropOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Canvas overlay = (Canvas)sender;
            _CropStart = e.GetPosition(overlay);
            overlay.Children[0].Visibility = Visibility.Visible;
            UpdateCropRectangle(overlay, _CropStart);
            overlay.CaptureMouse();
        }

        /// <summary>
        /// Without the capture the pointer is only hovering, so nothing is drawn.
        /// </summary>
        private void CropOverlay_MouseMove(object sender, MouseEventArgs e)
        {
            Canvas overlay = (Canvas)sender;
            if (overlay.IsMouseCaptured)
            {
                UpdateCropRectangle(overlay, e.GetPosition(overlay));
            }
        }

        /// <summary>
        /// An up event with no capture came from no drag on this overlay and is ignored.
        /// </summary>
        private void CropOverlay_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Canvas overlay = (Canvas)sender;
            if (!overlay.IsMouseCaptured)
            {
                return;
            }
            overlay.ReleaseMouseCapture();
            overlay.Children[0].Visibility = Visibility.Collapsed;
            // The document shows one image pixel per unit, so the rectangle is in image pixels.
            Workspace.This.CropActiveDocument(new Rect(_CropStart, e.GetPosition(overlay)));
        }

        private void UpdateCropRectangle(Canvas overlay, Point end)
        {
            // Rect built from two points takes the smaller coordinates as its corner and uses
            // absolute sizes. A drag from (100,80) to (40,20) gives X=40, Y=20, Width=60,
            // Height=60, so dragging up and left works too.
            Rect rect = new Rect(_CropStart, end);
            Rectangle rectangle = (Rectangle)overlay.Children[0];
            Canvas.SetLeft(rectangle, rect.X);
            Canvas.SetTop(rectangle, rect.Y);
            rectangle.Width = rect.Width;
            rectangle.Height = rect.Height;
        }
        #endregion

        /// <summary>
        /// Lets the user choose the annotation text font
        /// </summary>
        private void PropertiesFont_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts from the active document's text font, so there must be an active
            // document.
            Petzold.ChooseFont.FontDialog fontDialog = new Petzold.ChooseFont.FontDialog();
            fontDialog.Owner = this;
            fontDialog.Background = SystemColors.ControlBrush;
            fontDialog.Title = "Select Font";
            fontDialog.FaceSize = Workspace.This.ActiveDocument.DrawingCanvas.TextFontSize;
            fontDialog.Typeface = new Typeface(new FontFamily(Workspace.This.ActiveDocument.DrawingCanvas.TextFontFamilyName),
                                               Workspace.This.ActiveDocument.DrawingCanvas.TextFontStyle,
                                               Workspace.This.ActiveDocument.DrawingCanvas.TextFontWeight,
                                               Workspace.This.ActiveDocument.DrawingCanvas.TextFontStretch);

            if (fontDialog.ShowDialog() == true)
            {
                // The choice goes to the active document's canvas first and then to the
                // application settings, where style, weight and stretch are kept as strings
                // through FontConversions.
                Workspace.This.ActiveDocument.DrawingCanvas.TextFontSize = fontDialog.FaceSize;
                Workspace.This.ActiveDocument.DrawingCanvas.TextFontFamilyName = fontDialog.Typeface.FontFamily.ToString();
                Workspace.This.ActiveDocument.DrawingCanvas.TextFontStyle = fontDialog.Typeface.Style;
                Workspace.This.ActiveDocument.DrawingCanvas.TextFontWeight = fontDialog.Typeface.Weight;
                Workspace.This.ActiveDocument.DrawingCanvas.TextFontStretch = fontDialog.Typeface.Stretch;


                SettingsManager.ApplicationSettings.TextFontSize = fontDialog.FaceSize;
                SettingsManager.ApplicationSettings.TextFontFamilyName = fontDialog.Typeface.FontFamily.ToString();
                SettingsManager.ApplicationSettings.TextFontStyle = FontConversions.FontStyleToString(fontDialog.Typeface.Style);
                SettingsManager.ApplicationSettings.TextFontWeight = FontConversions.FontWeightToString(fontDialog.Typeface.Weight);
                SettingsManager.ApplicationSettings.TextFontStretch = FontConversions.FontStretchToString(fontDialog.Typeface.Stretch);
            }
        }

        #region TextBox Verification

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled drops the typed characters before they reach the box.
            e.Handled = !IsTextAllowed(e.Text);
        }

        /// <summary>
        /// The pattern matches any run of characters other than digits, '.' and '-'; the text is
        /// allowed only when there is no match. "12.5" and "-3" pass, "1e3" fails.
        /// </summary>
        private static bool IsTextAllowed(string text)
        {
            // numbers
            Regex regex = new Regex("[^0-9.-]+"); //regex that matches disallowed text
            return !regex.IsMatch(text);
        }

        #endregion TextBox Verification

        /// <summary>
        /// Return pushes the box's text to its bound source at once rather than waiting for the
        /// binding's own trigger; a box with no binding is left alone.
        /// </summary>
        private void _TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (e.Key == Key.Return)
            {
                BindingExpression be = BindingOperations.GetBindingExpression(textBox, TextBox.TextProperty);
                if (be != null)
                {
                    be.UpdateSource();
                }
            }
        }

        private void _SliderExposure_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Values arriving during a thumb drag are ignored; DragCompleted applies the final
            // value once. Only a value that differs from the current exposure turns auto exposure
            // off, so a slider update that repeats the current value leaves it on. Values from before
            // the slider is loaded (its Minimum binding coercing it at start) are ignored too.
            if (_IsDragStarted == false && _SliderExposure.IsLoaded)
            {
                // The cast truncates, so a slider value of 120.7 compares as 120; if the exposure
                // is already 120, auto exposure stays as it is.
                if (Workspace.This.ImageCapture.ExposureTime != (int)_SliderExposure.Value)
                {
                    Workspace.This.ImageCapture.IsAutoExposure = false;
                    Workspace.This.ImageCapture.ExposureTime = (int)_SliderExposure.Value;
                }
            }
        }

        private void _SliderExposure_DragStarted(object sender, DragStartedEventArgs e)
        {
            _IsDragStarted = true;
        }

        /// <summary>
        /// Unlike ValueChanged, this always turns auto exposure off and writes the value, even when
        /// the value is unchanged.
        /// </summary>
        private void _SliderExposure_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            Workspace.This.ImageCapture.IsAutoExposure = false;
            Workspace.This.ImageCapture.ExposureTime = (int)_SliderExposure.Value;
            _IsDragStarted = false;
        }

        /// <summary>
        /// Return commits the box's text the same way TextBox_LostFocus does.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                TextBox theTextBox = (TextBox)sender;

                int textValue = 0;

                if (theTextBox == this._ExposureMsecTextBox)
                {
                    // TryParse sets its out value to 0 on failure, so empty or non-numeric text
                    // sets the exposure to 0.
                    Int32.TryParse(_ExposureMsecTextBox.Text, out textValue);

                    Workspace.This.ImageCapture.ExposureTimeMsec = textValue;
                }
                else if (theTextBox == _ExposureSecTextBox)
                {
                    Int32.TryParse(_ExposureSecTextBox.Text, out textValue);
                    Workspace.This.ImageCapture.ExposureTimeSec = textValue;
                }
                else if (theTextBox == _TransWhiteAutoThreshold)
                {
                    // The starting 50000 is overwritten by TryParse, which gives 0 on failure; the
                    // check below then restores it. "abc" becomes 0 and then 50000, "70000" is
                    // clamped to 65535, and "-5" becomes 50000.
                    int intValue = 50000;

                    Int32.TryParse(_TransWhiteAutoThreshold.Text, out intValue);

                    if (intValue > UInt16.MaxValue)
                    {
                        intValue = UInt16.MaxValue;
                    }
                    else if (intValue <= 0)
                    {
                        intValue = 50000;
                    }

                    Workspace.This.TransWhiteAutoThreshold = intValue;
                }
            }
        }

        /// <summary>
        /// Leaving the box commits its text with the same parsing and clamping as pressing Return.
        /// </summary>
        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox theTextBox = (TextBox)sender;

            int textValue = 0;

            if (theTextBox == this._ExposureMsecTextBox)
            {
                Int32.TryParse(_ExposureMsecTextBox.Text, out textValue);

                Workspace.This.ImageCapture.ExposureTimeMsec = textValue;
            }
            else if (theTextBox == _ExposureSecTextBox)
            {
                Int32.TryParse(_ExposureSecTextBox.Text, out textValue);
                Workspace.This.ImageCapture.ExposureTimeSec = textValue;
            }
            else if (theTextBox == _TransWhiteAutoThreshold)
            {
                int intValue = 50000;

                Int32.TryParse(_TransWhiteAutoThreshold.Text, out intValue);

                if (intValue > UInt16.MaxValue)
                {
                    intValue = UInt16.MaxValue;
                }
                else if (intValue <= 0)
                {
                    intValue = 50000;
                }

                Workspace.This.TransWhiteAutoThreshold = intValue;
            }
        }

        /// <summary>
        /// Displays the about box to the user.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            WPFAboutBox aboutBox = new WPFAboutBox(this);

            aboutBox.ShowDialog();
        }

        private void avalonDockHost_AvalonDockLoaded(object sender, EventArgs e)
        {
            // A saved layout in the current directory comes first; otherwise the embedded default
            // is used, and if that resource is also missing the layout is left as it is.
            if (File.Exists(AdLayoutFileName))
            {
                avalonDockHost.DockingManager.RestoreLayout(AdLayoutFileName);
            }
            else
            {
                using (System.IO.Stream layoutFileStream = Assembly.GetExecutingAssembly().
                            GetManifestResourceStream(AdDefaultLayoutResourceName))
                {
                    if (layoutFileStream != null)
                    {
                        avalonDockHost.DockingManager.RestoreLayout(layoutFileStream);
                    }
                }
            }
        }

        /// <summary>
        /// Event handler for the AvalonDock's DocumentClosing event
        /// Prompt to save active document
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void avalonDockHost_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            // The document must be a FileViewModel; any other type makes the cast throw.
            FileViewModel document = (FileViewModel)e.Document;

            // A false result from the workspace means the user stopped the close, so the document
            // stays open.
            if (!Workspace.This.Close(document))
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Only a change to disabled commits the threshold, using the same clamping as typed input;
        /// becoming enabled does nothing.
        /// </summary>
        private void _TransWhiteAutoThreshold_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender as TextBox == _TransWhiteAutoThreshold)
            {
                if (_TransWhiteAutoThreshold.IsEnabled == false)
                {
                    int intValue = 50000;

                    Int32.TryParse(_TransWhiteAutoThreshold.Text, out intValue);

                    if (intValue > UInt16.MaxValue)
                    {
                        intValue = UInt16.MaxValue;
                    }
                    else if (intValue <= 0)
                    {
                        intValue = 50000;
                    }

                    Workspace.This.TransWhiteAutoThreshold = intValue;
                }
            }
        }

        #endregion UI Events
    }

    public enum LightType { UV302, UV365, Blue, EpiWhite, TransWhite, None };
    public enum GainType { Normal, BrightBands, FaintBands };

    public class MyGlyphTypeface : GlyphTypeface
    {
        private string fontPath;

        public string FontPath
        {
            get
            {
                return fontPath;
            }
            set
            {
                fontPath = value;
                // The expanded path must form an absolute URI, or the Uri constructor throws; a
                // relative file name is not enough.
                this.FontUri = new Uri(Environment.ExpandEnvironmentVariables(fontPath));
            }
        }
    }
    /// <summary>
    /// Each settable property raises its change notice only when the new value differs, so setting
    /// the same value twice gives one notice.
    /// </summary>
    class PaneViewModel : ViewModelBase
    {
        public PaneViewModel()
        {
        }

        private string _title;
        public string Title
        {
            get { return _title; }
            set
            {
                if (_title != value)
                {
                    _title = value;
                    RaisePropertyChanged("Title");
                }
            }
        }

        /// <summary>
        /// Raises no change notice, so bindings see only the value present when they read it.
        /// </summary>
        public ImageSource IconSource { get; protected set; }

        private string _contentId;
        public string ContentId
        {
            get { return _contentId; }
            set
            {
                if (_contentId != value)
                {
                    _contentId = value;
                    RaisePropertyChanged("ContentId");
                }
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    RaisePropertyChanged("IsSelected");
                }
            }
        }

        private bool _isActive;
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    RaisePropertyChanged("IsActive");
                }
            }
        }
    }
}
