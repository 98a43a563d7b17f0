// Stand-in for the AvalonDockMVVM docking host: a tab strip over the workspace's documents. Each tab
// shows one document through DocumentTemplate, with a close button that raises DocumentClosing;
// the active document follows the selected tab. RestoreLayout reads a layout of the form
// <Layout><DocumentPane TabStripPlacement="Top"/></Layout>.
using System;
using System.Collections;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace AvalonDockMVVM
{
    public class DocumentClosingEventArgs : EventArgs
    {
        public DocumentClosingEventArgs(object document)
        {
            Document = document;
        }

        public object Document { get; private set; }
        public bool Cancel { get; set; }
    }

    public class DockingManager
    {
        private readonly TabControl _Tabs;

        internal DockingManager(TabControl tabs)
        {
            _Tabs = tabs;
        }

        public void RestoreLayout(string fileName)
        {
            using (Stream stream = File.OpenRead(fileName))
            {
                RestoreLayout(stream);
            }
        }

        public void RestoreLayout(Stream stream)
        {
            XElement pane = XDocument.Load(stream).Root.Element("DocumentPane");
            string placement = pane == null ? null : (string)pane.Attribute("TabStripPlacement");
            if (placement != null)
            {
                _Tabs.TabStripPlacement = (Dock)Enum.Parse(typeof(Dock), placement);
            }
        }
    }

    public class AvalonDockHost : ContentControl
    {
        public static readonly DependencyProperty DocumentsProperty = DependencyProperty.Register(
            "Documents", typeof(IEnumerable), typeof(AvalonDockHost),
            new PropertyMetadata(null, (d, e) => ((AvalonDockHost)d)._Tabs.ItemsSource = (IEnumerable)e.NewValue));

        public static readonly DependencyProperty ActiveDocumentProperty = DependencyProperty.Register(
            "ActiveDocument", typeof(object), typeof(AvalonDockHost),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((AvalonDockHost)d)._Tabs.SelectedItem = e.NewValue));

        public static readonly DependencyProperty DocumentTemplateProperty = DependencyProperty.Register(
            "DocumentTemplate", typeof(DataTemplate), typeof(AvalonDockHost),
            new PropertyMetadata(null, (d, e) => ((AvalonDockHost)d)._Tabs.ContentTemplate = (DataTemplate)e.NewValue));

        private const string CloseTag = "CloseDocument";
        private readonly TabControl _Tabs = new TabControl();

        public AvalonDockHost()
        {
            DockingManager = new DockingManager(_Tabs);
            _Tabs.ItemContainerStyle = new Style(typeof(TabItem));
            _Tabs.ItemContainerStyle.Setters.Add(new Setter(HeaderedContentControl.HeaderTemplateProperty, HeaderTemplate()));
            _Tabs.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource == _Tabs)
                    ActiveDocument = _Tabs.SelectedItem;
            };
            _Tabs.AddHandler(Button.ClickEvent, new RoutedEventHandler(CloseButton_Click));
            Content = _Tabs;
            Loaded += (s, e) => AvalonDockLoaded?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler AvalonDockLoaded;
        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public DockingManager DockingManager { get; private set; }

        public IEnumerable Documents
        {
            get { return (IEnumerable)GetValue(DocumentsProperty); }
            set { SetValue(DocumentsProperty, value); }
        }

        public object ActiveDocument
        {
            get { return GetValue(ActiveDocumentProperty); }
            set { SetValue(ActiveDocumentProperty, value); }
        }

        public DataTemplate DocumentTemplate
        {
            get { return (DataTemplate)GetValue(DocumentTemplateProperty); }
            set { SetValue(DocumentTemplateProperty, value); }
        }

        /// <summary>
        /// The tab header: the document's Title and a close button.
        /// </summary>
        private static DataTemplate HeaderTemplate()
        {
            FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            FrameworkElementFactory title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title"));
            FrameworkElementFactory close = new FrameworkElementFactory(typeof(Button));
            close.SetValue(ContentProperty, "x");
            close.SetValue(TagProperty, CloseTag);
            close.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));
            close.SetValue(PaddingProperty, new Thickness(3, 0, 3, 0));
            panel.AppendChild(title);
            panel.AppendChild(close);
            return new DataTemplate { VisualTree = panel };
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            if (button == null || !CloseTag.Equals(button.Tag))
                return;

            e.Handled = true;
            DocumentClosingEventArgs args = new DocumentClosingEventArgs(button.DataContext);
            DocumentClosing?.Invoke(this, args);
            IList documents = Documents as IList;
            if (!args.Cancel && documents != null && documents.Contains(args.Document))
            {
                documents.Remove(args.Document);
            }
        }
    }
}
