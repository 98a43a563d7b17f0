/*
 * Adds three ImageSource dependency properties to the XAML-defined ImageButton. Each one is
 * registered once in the static constructor with a null default. Instance wrappers then read and
 * write the value stored on the control. The runtime runs the static constructor before any
 * instance exists, so the identifiers are set before InitializeComponent applies XAML values.
 */
using System.Windows;
using System.Windows.Media;

namespace Azure.Resources
{
    /// <summary>
    /// ImageButton
    /// </summary>
    public partial class ImageButton
    {
        #region 依赖属性

        /// <summary>
        /// These are assigned only in the static constructor below, and every wrapper and
        /// registration goes through them.
        /// </summary>
        public static readonly DependencyProperty NormalBtnSourceProperty;
        public static readonly DependencyProperty PressBtnSourceProperty;
        public static readonly DependencyProperty DisableBtnSourceProperty;
        #endregion

        #region 属性
        public ImageSource NormalBtnSource
        {
            // GetValue returns the effective value, so bindings, styles and the null default all
            // arrive here; casting null to ImageSource succeeds.
            get { return (ImageSource)GetValue(NormalBtnSourceProperty); }
            set { SetValue(NormalBtnSourceProperty, value); }
        }

        public ImageSource PressBtnSource
        {
            get { return (ImageSource)GetValue(PressBtnSourceProperty); }
            set { SetValue(PressBtnSourceProperty, value); }
        }

        public ImageSource DisableBtnSource
        {
            get { return (ImageSource)GetValue(DisableBtnSourceProperty); }
            set { SetValue(DisableBtnSourceProperty, value); }
        }
        #endregion

        #region 构造函数
        public ImageButton()
        {
            // Builds the XAML-declared content of this partial class; property values set in that
            // XAML use the identifiers already registered.
            InitializeComponent();
        }
        #endregion

        #region 静态构造
        static ImageButton()
        {
            #region NormalBtnSourceProperty
            // With a null default there is no image until one is set, and no change callback or
            // options are supplied.
            FrameworkPropertyMetadata NormalImgSourceMetadata = new FrameworkPropertyMetadata(null);
            // The registered name matches the wrapper property, and registering that name again
            // for this owner would throw.
            NormalBtnSourceProperty = DependencyProperty.RegisterAttached(
              "NormalBtnSource",
              typeof(ImageSource),
              typeof(ImageButton),
              NormalImgSourceMetadata);
            #endregion

            #region PressBtnSourceProperty
            FrameworkPropertyMetadata CheckedImgSourceMetadata = new FrameworkPropertyMetadata(null);
            PressBtnSourceProperty = DependencyProperty.RegisterAttached(
              "PressBtnSource",
              typeof(ImageSource),
              typeof(ImageButton),
              CheckedImgSourceMetadata);
            #endregion

            #region DisableBtnSourceProperty
            FrameworkPropertyMetadata DisableImgSourceMetadata = new FrameworkPropertyMetadata(null);
            DisableBtnSourceProperty = DependencyProperty.RegisterAttached(
              "DisableBtnSource",
              typeof(ImageSource),
              typeof(ImageButton),
              DisableImgSourceMetadata);
            #endregion
        }
        #endregion
    }
}
