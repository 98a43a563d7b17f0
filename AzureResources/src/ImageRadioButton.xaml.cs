/*
 * Defines the XAML-backed ImageRadioButton and gives it three image properties. Each is registered
 * as an ImageSource dependency property with a null default inside the static constructor. Each
 * CLR property is a thin wrapper over GetValue and SetValue on this instance. The static
 * constructor always completes before the first instance is built, so InitializeComponent can
 * safely set these properties from XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Azure.Resources
{
    /// <summary>
    /// ImageRadioButton
    /// </summary>
    public partial class ImageRadioButton
    {
        #region 依赖属性

        /// <summary>
        /// Set once in the static constructor; these identifiers are the keys the wrappers use to
        /// store values.
        /// </summary>
        public static readonly DependencyProperty NormalRdSourceProperty;
        public static readonly DependencyProperty CheckRdSourceProperty;
        public static readonly DependencyProperty DisableRdSourceProperty;
        #endregion

        #region 属性
        public ImageSource NormalRdSource
        {
            // This returns whatever the property system resolves, including bound or styled
            // values, or null when nothing is set.
            get { return (ImageSource)GetValue(NormalRdSourceProperty); }
            set { SetValue(NormalRdSourceProperty, value); }
        }

        public ImageSource CheckRdSource
        {
            get { return (ImageSource)GetValue(CheckRdSourceProperty); }
            set { SetValue(CheckRdSourceProperty, value); }
        }

        public ImageSource DisableRdSource
        {
            get { return (ImageSource)GetValue(DisableRdSourceProperty); }
            set { SetValue(DisableRdSourceProperty, value); }
        }
        #endregion

        #region 构造函数

        public ImageRadioButton()
        {
            // Loads the XAML part of the class, which may set these properties through the
            // registered identifiers.
            InitializeComponent();
        }
        #endregion

        #region 静态构造
        static ImageRadioButton()
        {
            #region NormalRdSourceProperty
            // A fresh metadata object is created per registration, because metadata is sealed once
            // used; null means no image by default.
            FrameworkPropertyMetadata NormalImgSourceMetadata = new FrameworkPropertyMetadata(null);
            // The owner is this type and the value type is ImageSource, so assigning a value of
            // another type fails.
            NormalRdSourceProperty = DependencyProperty.RegisterAttached(
              "NormalRdSource",
              typeof(ImageSource),
              typeof(ImageRadioButton),
              NormalImgSourceMetadata);
            #endregion

            #region CheckRdSourceProperty
            FrameworkPropertyMetadata CheckedImgSourceMetadata = new FrameworkPropertyMetadata(null);
            CheckRdSourceProperty = DependencyProperty.RegisterAttached(
              "CheckRdSource",
              typeof(ImageSource),
              typeof(ImageRadioButton),
              CheckedImgSourceMetadata);
            #endregion

            #region DisableRdSourceProperty
            FrameworkPropertyMetadata DisableImgSourceMetadata = new FrameworkPropertyMetadata(null);
            DisableRdSourceProperty = DependencyProperty.RegisterAttached(
              "DisableRdSource",
              typeof(ImageSource),
              typeof(ImageRadioButton),
              DisableImgSourceMetadata);
            #endregion
        }
        #endregion
    }
}
