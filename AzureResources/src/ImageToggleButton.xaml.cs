/*
 * Equips the XAML-defined ImageToggleButton with three ImageSource dependency properties. The
 * static constructor registers each of them with a null default. The instance wrappers pass
 * straight through to GetValue and SetValue. Because static construction precedes any instance,
 * the identifiers exist before InitializeComponent loads the XAML. Any value set there or through
 * bindings is stored per control instance.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Azure.Resources
{
    /// <summary>
    /// ImageToggleButton
    /// </summary>
    public partial class ImageToggleButton
    {
        #region 依赖属性

        /// <summary>
        /// Readonly identifiers filled in by the static constructor, shared by all instances as
        /// keys into each control's own value store.
        /// </summary>
        public static readonly DependencyProperty NormalImgSourceProperty;
        public static readonly DependencyProperty CheckImgSourceProperty;
        public static readonly DependencyProperty DisableImgSourceProperty;
        #endregion

        #region 属性

        public ImageSource NormalImgSource
        {
            get { return (ImageSource)GetValue(NormalImgSourceProperty); }
            // SetValue stores a local value on this instance, which takes precedence over style
            // setters for the same property.
            set { SetValue(NormalImgSourceProperty, value); }
        }

        public ImageSource CheckImgSource
        {
            get { return (ImageSource)GetValue(CheckImgSourceProperty); }
            set { SetValue(CheckImgSourceProperty, value); }
        }

        public ImageSource DisableImgSource
        {
            get { return (ImageSource)GetValue(DisableImgSourceProperty); }
            set { SetValue(DisableImgSourceProperty, value); }
        }
        #endregion

        #region 构造函数
        public ImageToggleButton()
        {
            // Loads the XAML half of this partial class; XAML setting these properties depends on
            // the registration having already run.
            InitializeComponent();
        }
        #endregion

        #region 静态构造
        static ImageToggleButton()
        {
            #region NormalImgSourceProperty
            // The null default leaves the property empty until a value is assigned; no change
            // callback is supplied.
            FrameworkPropertyMetadata NormalImgSourceMetadata = new FrameworkPropertyMetadata(null);
            // Registered under this owner type with a name matching the wrapper, so XAML and
            // binding paths can resolve it.
            NormalImgSourceProperty = DependencyProperty.RegisterAttached(
              "NormalImgSource",
              typeof(ImageSource),
              typeof(ImageToggleButton),
              NormalImgSourceMetadata);
            #endregion

            #region CheckImgSourceProperty
            FrameworkPropertyMetadata CheckedImgSourceMetadata = new FrameworkPropertyMetadata(null);
            CheckImgSourceProperty = DependencyProperty.RegisterAttached(
              "CheckImgSource",
              typeof(ImageSource),
              typeof(ImageToggleButton),
              CheckedImgSourceMetadata);
            #endregion

            #region DisableImgSourceProperty
            FrameworkPropertyMetadata DisableImgSourceMetadata = new FrameworkPropertyMetadata(null);
            DisableImgSourceProperty = DependencyProperty.RegisterAttached(
              "DisableImgSource",
              typeof(ImageSource),
              typeof(ImageToggleButton),
              DisableImgSourceMetadata);
            #endregion
        }
        #endregion
    }
}
