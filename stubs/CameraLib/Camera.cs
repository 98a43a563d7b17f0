// Stand-in for the camera library (Azure.CameraLib): the camera is a device that is not here. This
// class connects to nothing; it makes 16-bit grey frames from its inputs: a fixed scene of a bright
// field with darker bands, whose level grows with exposure and gain, plus a dark offset and a
// little noise, clipped at 65535.
using System;

namespace Azure.CameraLib
{
    public class Camera
    {
        private const int SensorWidth = 1920;
        private const int SensorHeight = 1440;
        private readonly Random _Random = new Random(1);

        public bool IsConnected { get; private set; }

        public string FirmwareVersion
        {
            get { return IsConnected ? "1.0.0 (stand-in)" : string.Empty; }
        }

        public bool Connect()
        {
            IsConnected = true;
            return true;
        }

        public void Disconnect()
        {
            IsConnected = false;
        }

        /// <summary>
        /// One width x height frame of the region at the offset, row after row: exposure in
        /// seconds, gain in steps of 1 dB.
        /// </summary>
        public ushort[] Capture(double exposureSec, int gain, int offsetX, int offsetY, int width, int height)
        {
            double scale = exposureSec * Math.Pow(10, gain / 20.0) * 20000;
            ushort[] frame = new ushort[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int sx = x + offsetX, sy = y + offsetY;
                    // a bright field, dimmer towards the edges, with six lanes of four bands
                    double field = 1.0 - 0.3 * (Math.Abs(sx - SensorWidth / 2.0) / SensorWidth + Math.Abs(sy - SensorHeight / 2.0) / SensorHeight);
                    bool band = (sx % 300) > 60 && (sx % 300) < 240 && (sy % 320) > 100 && (sy % 320) < 140;
                    double value = 100 + scale * (band ? 0.35 : field) + _Random.Next(0, 20);
                    frame[y * width + x] = (ushort)Math.Min(65535, value);
                }
            }
            return frame;
        }
    }
}
