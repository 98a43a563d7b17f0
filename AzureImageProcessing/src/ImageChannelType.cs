using System;

namespace Azure.Image.Processing
{
    /// <summary>
    /// The channel of an image that is shown and adjusted: all of them, or red, green or blue.
    /// </summary>
    [Serializable]
    public enum ImageChannelType
    {
        ChannelMix,
        ChannelR,
        ChannelG,
        ChannelB
    }
}
