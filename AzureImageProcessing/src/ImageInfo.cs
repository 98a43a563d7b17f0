/*
 * Holds one image's capture metadata and its per-channel display settings: black, white and gamma
 * for the red, green, blue and mix channels, auto, invert and saturation flags, and a set of
 * "Prev" levels. Every member is an auto-property except the light-source name, which falls back
 * to a label derived from the channel-1 light-source code. The class is serializable and
 * cloneable, and every field is a value type or a string, so the shallow clone shares nothing
 * mutable.
 */
using System;
using System.Windows;

namespace Azure.Image.Processing
{
    /// <summary>
    /// image header information. 
    /// </summary>
    [Serializable]
    public class ImageInfo : ICloneable
    {
        #region constructor
        /// <summary>
        /// Gammas start at 1.0 and the Prev white levels at 65535, but the current BlackValue and
        /// WhiteValue properties keep their zero default until they are set.
        /// </summary>
        public ImageInfo()
        {
            GammaValue_RChannel = GammaValue_GChannel = GammaValue_BChannel = GammaValue_Mix = 1.0;
            SelectedChannel = ImageChannelType.ChannelMix;

            DateTime = string.Empty;
            CaptureType = string.Empty;
            Calibration = string.Empty;

            // A gain of -1 is the starting value, and it stays until a caller assigns one.
            GainValue = -1;
            SaturationThreshold = 62000;
            PhotometricInterpretation = 1;
           
            // The Prev levels start at the full 16-bit range of 0 to 65535 with gamma 1.0 for all
            // four channels.
            PrevBchBlackVal = PrevGchBlackVal = PrevRchBlackVal =
             PrevMixBlackVal = 0;
            PrevBchWhiteVal = PrevGchWhiteVal = PrevRchWhiteVal =
                PrevMixWhiteVal = 65535;

            PrevBchGammaVal = PrevGchGammaVal = PrevRchGammaVal =
                PrevMixGammaVal = 1.0;
        }
        #endregion
        #region properties

        public string SoftwareVersion
        {
            get;
            set;
        }
        public double ExposureChan1
        {
            get;
            set;
        }
        public double ExposureChan2
        {
            get;
            set;
        }
        public double ExposureChan3
        {
            get;
            set;
        }

        /// <summary>
        /// The backing field starts as an empty string rather than null, so the getter uses the
        /// derived label only after null has been assigned explicitly.
        /// </summary>
        private string _LightSource = string.Empty;
        public string LightSource
        {
            get
            {
                string tempStr = string.Empty;
                // A null name means that no explicit text was given, so the label comes from the
                // numeric channel-1 code instead.
                if (_LightSource == null)
                {
                    tempStr = LightSourceChan1.ToString();
                    // Codes 1, 2, 8, 9, 11 and 12 map to fixed labels; code 10 and any unlisted
                    // code keep the number's text, so a code of 5 returns "5".
                    switch (LightSourceChan1)
                    {
                        case 10:  //AIMF, EPI WHITE 
                            {
                                break;
                            }
                        case 1:  //"UV FLUORESCENCE (337-375nm)", "UV302" 
                            {
                                tempStr = "UV302";
                                break;
                            }

                        case 2:  //UV FLUORESCENCE (339-391nm) = "UV365"  
                            {
                                tempStr = "UV365";
                                break;
                            }
                        case 8:  //BLUE TRANSMITTED LIGHT 
                            {
                                tempStr = "Blue";
                                break;
                            }
                        // The default label sits in the middle of the switch, but the case order
                        // does not affect matching, so codes 11, 12 and 9 below still get their
                        // own labels.
                        default:  //other
                            {
                                break;
                            }
                        case 11:  //"WHITE LIGHT"
                        case 12:  //"WHITE LIGHT"
                            {
                                tempStr = "Trans White";
                                break;
                            }
                        case 9:  //EPI WHITE
                            {
                                tempStr = "Epi White";
                                break;
                            }
                    }
                }
                else
                {
                    tempStr = _LightSource;
                }
                return tempStr;
            }
            // Assigning null re-enables the derived label, while any other value, including an
            // empty string, is returned as given.
            set
            {
                if (_LightSource != value)
                {
                    _LightSource = value;
                }
            }
        }
        /// <summary>
        /// The getter reads only channel 1 to derive the light-source label, while channels 2 and 3
        /// are kept only as stored values.
        /// </summary>
        public int LightSourceChan1 { get; set; }
        public int LightSourceChan2 { get; set; }
        public int LightSourceChan3 { get; set; }
        public int FilterChan1 { get; set; }
        public int FilterChan2 { get; set; }
        public int FilterChan3 { get; set; }
        public int FocusChan1 { get; set; }
        public int FocusChan2 { get; set; }
        public int FocusChan3 { get; set; }
        public int Aperture { get; set; }
        public int BinFactor { get; set; }
        public string DateTime { get; set; }
        public string CaptureType { get; set; }
        public string Calibration { get; set; }

        #region image calibration
        
        public int BlackValue_RChannel
        {
            get;
            set;
        }

        public int WhiteValue_RChannel
        {
            get;
            set;
        }

        public double GammaValue_RChannel
        {
            get;
            set;
        }

        public int BlackValue_GChannel
        {
            get;
            set;
        }

        public int WhiteValue_GChannel
        {
            get;
            set;
        }

        public double GammaValue_GChannel
        {
            get;
            set;
        }

        public int BlackValue_BChannel
        {
            get;
            set;
        }

        public int WhiteValue_BChannel
        {
            get;
            set;
        }

        public double GammaValue_BChannel
        {
            get;
            set;
        }

        public int BlackValue_Mix
        {
            get;
            set;
        }

        public int WhiteValue_Mix
        {
            get;
            set;
        }

        public double GammaValue_Mix
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor starts this at the mix channel, and Clone copies it across unchanged.
        /// </summary>
        public ImageChannelType SelectedChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Auto checked flag for red channel
        /// </summary>
        public bool IsAutoChecked_RChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Auto checked flag for green channel
        /// </summary>
        public bool IsAutoChecked_GChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Auto checked flag for blue channel
        /// </summary>
        public bool IsAutoChecked_BChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Auto checked flag for mix channel
        /// </summary>
        public bool IsAutoChecked_Mix
        {
            get;
            set;
        }

        /// <summary>
        /// Invert image checked flag for red channel
        /// </summary>
        public bool IsInvertChecked_RChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Invert image checked flag for green channel
        /// </summary>
        public bool IsInvertChecked_GChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Invert image checked flag for blue channel
        /// </summary>
        public bool IsInvertChecked_BChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Invert image checked flag for mix channel
        /// </summary>
        public bool IsInvertChecked_Mix
        {
            get;
            set;
        }

        /// <summary>
        /// Saturation image checked flag for red channel
        /// </summary>
        public bool IsSaturationChecked_RChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Saturation image checked flag for green channel
        /// </summary>
        public bool IsSaturationChecked_GChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Saturation image checked flag for blue channel
        /// </summary>
        public bool IsSaturationChecked_BChannel
        {
            get;
            set;
        }

        /// <summary>
        /// Saturation image checked flag for mix channel
        /// </summary>
        public bool IsSaturationChecked_Mix
        {
            get;
            set;
        }

        /// <summary>
        /// The constructor starts this at 62000, just under the 16-bit maximum of 65535.
        /// </summary>
        public int SaturationThreshold
        {
            get;
            set;
        }

        public int GainValue
        {
            get;
            set;
        }

        public ushort PhotometricInterpretation
        {
            get;
            set;
        }

        /// <summary>
        /// These values are independent of the current BlackValue, WhiteValue and GammaValue
        /// properties, and nothing in this class copies one set into the other.
        /// </summary>
        public int PrevRchBlackVal
        {
            get;
            set;
        }

        public int PrevRchWhiteVal
        {
            get;
            set;
        }

        public double PrevRchGammaVal
        {
            get;
            set;
        }

        public int PrevGchBlackVal
        {
            get;
            set;
        }

        public int PrevGchWhiteVal
        {
            get;
            set;
        }

        public double PrevGchGammaVal
        {
            get;
            set;
        }

        public int PrevBchBlackVal
        {
            get;
            set;
        }

        public int PrevBchWhiteVal
        {
            get;
            set;
        }

        public double PrevBchGammaVal
        {
            get;
            set;
        }

        public int PrevMixBlackVal
        {
            get;
            set;
        }

        public int PrevMixWhiteVal
        {
            get;
            set;
        }

        public double PrevMixGammaVal
        {
            get;
            set;
        }

        #endregion //image calibration
        #endregion //properties
        #region methods
        /// <summary>
        /// MemberwiseClone copies every property, and because they are all value types or immutable
        /// strings, changes to the copy do not reach the source.
        /// </summary>
        public object Clone()
        {
            ImageInfo info = (ImageInfo)this.MemberwiseClone();
            // The channel is first set to red and then overwritten with the source's channel, so
            // the clone ends up with the same selected channel as the source.
            info.SelectedChannel = ImageChannelType.ChannelR;
            info.SelectedChannel = this.SelectedChannel;
            return info;
        }
        #endregion //methods
    }
}
