using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Azure.Image.Processing;

namespace Azure.Application
{
    /// <summary>
    /// The master dark and the master flats (one per light code), kept as TIFF files in the
    /// Masters folder under the given path and listed in its MasterLibrary.xml:
    /// &lt;MasterLibrary&gt;&lt;Dark File="..."/&gt;&lt;Flat LightCode="1" File="..."/&gt;&lt;/MasterLibrary&gt;.
    /// </summary>
    public class MasterLibrary
    {
        private const string InfoFileName = "MasterLibrary.xml";
        private readonly string _LibraryPath;
        private readonly Dictionary<int, string> _Flats = new Dictionary<int, string>();
        private string _Dark;

        public MasterLibrary(string path)
        {
            _LibraryPath = Path.Combine(path, "Masters");
        }

        /// <summary>
        /// Reads the info file; a library without one is empty.
        /// </summary>
        public void LoadLibraryInfo()
        {
            _Flats.Clear();
            _Dark = null;
            string infoFile = Path.Combine(_LibraryPath, InfoFileName);
            if (!File.Exists(infoFile))
            {
                return;
            }
            XElement root = XDocument.Load(infoFile).Root;
            foreach (XElement flat in root.Elements("Flat"))
            {
                _Flats[(int)flat.Attribute("LightCode")] = (string)flat.Attribute("File");
            }
            XElement dark = root.Element("Dark");
            _Dark = dark == null ? null : (string)dark.Attribute("File");
        }

        public WriteableBitmap GetDark()
        {
            return Load(_Dark);
        }

        public WriteableBitmap GetFlat(int lightCode)
        {
            string file;
            return _Flats.TryGetValue(lightCode, out file) ? Load(file) : null;
        }

        public void SetDark(WriteableBitmap image)
        {
            _Dark = Store("MasterDark.tif", image);
            SaveLibraryInfo();
        }

        public void SetFlat(int lightCode, WriteableBitmap image)
        {
            _Flats[lightCode] = Store(string.Format("MasterFlat_{0}.tif", lightCode), image);
            SaveLibraryInfo();
        }

        private WriteableBitmap Load(string file)
        {
            string path = file == null ? null : Path.Combine(_LibraryPath, file);
            return path != null && File.Exists(path) ? MVImage.Load(path) : null;
        }

        private string Store(string file, WriteableBitmap image)
        {
            Directory.CreateDirectory(_LibraryPath);
            MVImage.Save(Path.Combine(_LibraryPath, file), image, new ImageInfo(), MVImage.TIFF_FILE, false);
            return file;
        }

        private void SaveLibraryInfo()
        {
            XElement root = new XElement("MasterLibrary");
            if (_Dark != null)
            {
                root.Add(new XElement("Dark", new XAttribute("File", _Dark)));
            }
            root.Add(_Flats.Select(f => new XElement("Flat", new XAttribute("LightCode", f.Key), new XAttribute("File", f.Value))));
            new XDocument(root).Save(Path.Combine(_LibraryPath, InfoFileName));
        }
    }
}
