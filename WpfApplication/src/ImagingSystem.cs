namespace Azure.ImagingSystem
{
    /// <summary>
    /// The UV transilluminator's wavelength (Config.xml's UVType).
    /// </summary>
    public enum UVTransType
    {
        UV302,
        UV365
    }

    /// <summary>
    /// A filter wheel position (Config.xml's FilterWheel/Filter).
    /// </summary>
    public class FilterWheelType
    {
        public int Position { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A light source (Config.xml's Lights/Light): its ribbon position and the code sent to the
    /// controller board.
    /// </summary>
    public class LightingType
    {
        public int Position { get; set; }
        public int LightCode { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// An aperture position (Config.xml's ApertureTypes/Aperture).
    /// </summary>
    public class ApertureType
    {
        public int Position { get; set; }
        public double FStop { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// An imaging application (Config.xml's Applications/Application): its exposure range in
    /// seconds, aperture and dynamic flat setting.
    /// </summary>
    public class SystemApplication
    {
        public string Name { get; set; }
        public double MinExposure { get; set; }
        public double MaxExposure { get; set; }
        public int ApertureType { get; set; }
        public bool IsApplyDynamicTransWhiteFlat { get; set; }
    }
}
