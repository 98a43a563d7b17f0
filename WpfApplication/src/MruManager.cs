using System;
using System.Collections.Generic;
using System.Windows.Controls.Ribbon;

namespace WpfApplication
{
    internal class MruFileOpenEventArgs : EventArgs
    {
        public MruFileOpenEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; private set; }
    }

    /// <summary>
    /// The recent files: kept in a list (Settings' RecentFiles, newest first), shown as the items
    /// of a menu; choosing one raises FileSelected.
    /// </summary>
    internal class MruManager
    {
        private const int MaxFiles = 10;
        private readonly List<string> _Files;
        private readonly RibbonApplicationMenuItem _Menu;

        public MruManager(List<string> files, RibbonApplicationMenuItem menu)
        {
            _Files = files;
            _Menu = menu;
            Refresh();
        }

        public event EventHandler<MruFileOpenEventArgs> FileSelected;

        /// <summary>
        /// Puts the file first in the list.
        /// </summary>
        public void Add(string fileName)
        {
            _Files.RemoveAll(f => string.Equals(f, fileName, StringComparison.OrdinalIgnoreCase));
            _Files.Insert(0, fileName);
            if (_Files.Count > MaxFiles)
            {
                _Files.RemoveRange(MaxFiles, _Files.Count - MaxFiles);
            }
            Refresh();
        }

        private void Refresh()
        {
            _Menu.Items.Clear();
            foreach (string file in _Files)
            {
                RibbonApplicationMenuItem item = new RibbonApplicationMenuItem { Header = file };
                string fileName = file;
                item.Click += (sender, e) => FileSelected?.Invoke(this, new MruFileOpenEventArgs(fileName));
                _Menu.Items.Add(item);
            }
            _Menu.IsEnabled = _Files.Count > 0;
        }
    }
}
