/*
 * Holds the imaging-system configuration that SettingsManager reads from Config.xml and
 * Camera.xml: model, UV type, serial port, gains, correction switches, sensor region and the
 * option lists. The constructor values remain in effect for any element those files omit, because
 * the loader assigns only what it finds. The four lists are ObservableCollections, so anything
 * bound to them sees the Clear and Add calls made by the loader.
 */
using Azure.ImagingSystem;
using System.Collections.ObjectModel;

namespace WpfApplication
{
    class SystemSettings
    {
        protected ObservableCollection<LightingType> _LightingTypeOptions = new ObservableCollection<LightingType>();
        protected ObservableCollection<FilterWheelType> _FilterWheelTypeOptions = new ObservableCollection<FilterWheelType>();
        protected ObservableCollection<ApertureType> _ApertureTypeOptions = new ObservableCollection<ApertureType>();
        protected ObservableCollection<SystemApplication> _Applications = new ObservableCollection<SystemApplication>();

        /// <summary>
        /// Initialized at the field rather than in the constructor, but likewise kept unless
        /// Config.xml supplies a UVType element.
        /// </summary>
        protected UVTransType _UVType = UVTransType.UV302;


        public SystemSettings()
        {
            GelDocModel = "GDBL1000";
            IsStandAloneMode = false;
            ComPort = 0;
            GainNormal = 12;
            GainBrightBands = 0;
            GainFaintBands = 20;
            IsDarkCorrection = false;
            IsFlatCorrection = false;
            // OffsetX and OffsetY are not set here and start at 0 until Camera.xml provides them.
            Width = 1920;
            Height = 1440;
        }

        public string GelDocModel
        {
            get;
            set;
        }

        public UVTransType UVType
        {
            get { return _UVType; }
            set
            {
                _UVType = value;
            }
        }

        public bool IsStandAloneMode
        {
            get;
            set;
        }

        public int ComPort
        {
            get;
            set;
        }


        // Exposure Settings
        public int GainNormal
        {
            get;
            set;
        }

        public int GainBrightBands
        {
            get;
            set;
        }

        public int GainFaintBands
        {
            get;
            set;
        }


        public bool IsDarkCorrection
        {
            get;
            set;
        }

        public bool IsFlatCorrection
        {
            get;
            set;
        }


        // Camera Offsets
        public int OffsetX
        {
            get;
            set;
        }

        public int OffsetY
        {
            get;
            set;
        }

        public int Width
        {
            get;
            set;
        }

        public int Height
        {
            get;
            set;
        }

        public ObservableCollection<LightingType> LightingTypeOptions
        {
            get { return _LightingTypeOptions; }
            set
            {
                // Replacing a list instance detaches existing bindings from the old collection.
                // The loader avoids this by clearing and adding in place.
                _LightingTypeOptions = value;
            }
        }

        public ObservableCollection<FilterWheelType> FilterWheelTypeOptions
        {
            get { return _FilterWheelTypeOptions; }
            set
            {
                _FilterWheelTypeOptions = value;
            }
        }

        public ObservableCollection<ApertureType> ApertureTypeOptions
        {
            get { return _ApertureTypeOptions; }
            set
            {
                _ApertureTypeOptions = value;
            }
        }

        public ObservableCollection<SystemApplication> Applications
        {
            get { return _Applications; }
            set
            {
                _Applications = value;
            }
        }
    }
}
