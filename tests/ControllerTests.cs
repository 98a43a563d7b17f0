using System;
using System.Runtime.InteropServices;
using Azure.Controller;
using Xunit;

namespace Tests
{
    /// <summary>
    /// MVController against the board's stand-in. The controller is a singleton, so every test
    /// connects on a port and leaves it finished.
    /// </summary>
    public class ControllerTests : IDisposable
    {
        // The stand-in's test-only export that sets the door and shelf sensors.
        [DllImport("SerialComm.dll")]
        private static extern void SSCOM_Test_SetSensor(uint door, uint shelf);

        private readonly MVController _Controller = MVController.CreateInstance();

        public ControllerTests()
        {
            Assert.True(_Controller.Initialize(3));
        }

        public void Dispose()
        {
            _Controller.SetLightNone();
            SSCOM_Test_SetSensor(1, 1);
            _Controller.Finish();
        }

        private static uint LightStatus(LightCode light)
        {
            uint status = 0;
            SComInvoke.SSCOM_GetLight_Status((uint)light, ref status);
            return status;
        }

        [Fact]
        public void InitializeTwiceAndFinishWithoutInitialize()
        {
            Assert.Same(_Controller, MVController.CreateInstance());
            Assert.False(_Controller.Initialize(3));
            Assert.True(_Controller.Finish());
            Assert.False(_Controller.Finish());
            Assert.True(_Controller.Initialize(4));
        }

        [Fact]
        public void LightsOnOffAndNone()
        {
            _Controller.SetLightOn((uint)LightCode.R);
            _Controller.SetLightContinueOn((uint)LightCode.White, 60000);
            Assert.Equal(1u, LightStatus(LightCode.R));
            Assert.Equal(1u, LightStatus(LightCode.White));

            _Controller.SetLightOff((uint)LightCode.R);
            Assert.Equal(0u, LightStatus(LightCode.R));
            Assert.Equal(1u, LightStatus(LightCode.White));

            _Controller.SetLightOn((uint)LightCode.G);
            _Controller.SetLightOff((uint)LightCode.None);
            for (uint id = 1; id < (uint)LightCode.None; id++)
                Assert.Equal(0u, LightStatus((LightCode)id));
        }

        [Fact]
        public void TimedLightGoesOff()
        {
            _Controller.SetLightContinueOn((uint)LightCode.Blue, 50);
            Assert.Equal(1u, LightStatus(LightCode.Blue));
            System.Threading.Thread.Sleep(120);
            Assert.Equal(0u, LightStatus(LightCode.Blue));
        }

        [Fact]
        public void BothUVLightsTogether()
        {
            _Controller.SetLightUV302andUV365(true);
            Assert.Equal(1u, LightStatus(LightCode.UV302));
            Assert.Equal(1u, LightStatus(LightCode.UV365));
            Assert.Equal(0u, LightStatus(LightCode.R));
            _Controller.SetLightUV302andUV365(false);
            Assert.Equal(0u, LightStatus(LightCode.UV302));
            Assert.Equal(0u, LightStatus(LightCode.UV365));
        }

        [Fact]
        public void MotorsMoveWithinTheirStroke()
        {
            _Controller.SetFocusAbsPos(1234, true);
            Assert.Equal(1234, _Controller.GetFocusAbsPos());
            _Controller.SetFocusAbsPos(_Controller.GetFocusMax() + 10, true);
            Assert.Equal(_Controller.GetFocusMax(), _Controller.GetFocusAbsPos());

            _Controller.SetApertureAbsPos(-5, true);
            Assert.Equal(_Controller.GetApertureMin(), _Controller.GetApertureAbsPos());
            _Controller.SetApertureAbsPos(300, true);
            Assert.True(_Controller.GetApertureMax() > 300);

            _Controller.SetFilterAbsPos(45, true);
            Assert.Equal(45, _Controller.GetFilterAbsPos());

            int focus = 0, aperture = 0, filter = 0;
            _Controller.ReadMotorCurpos(ref focus, ref aperture, ref filter);
            Assert.Equal((_Controller.GetFocusMax(), 300, 45), (focus, aperture, filter));
        }

        [Fact]
        public void DoorAndShelfSensors()
        {
            SSCOM_Test_SetSensor(1, 0);
            Assert.True(_Controller.CheckDoor());
            Assert.False(_Controller.CheckShelf());
            uint door = 0, shelf = 9;
            _Controller.CheckDoorAndShelf(ref door, ref shelf);
            Assert.Equal((1u, 0u), (door, shelf));

            bool shelfIn = false;
            Assert.False(_Controller.ShelfChanged(ref shelfIn));
            SSCOM_Test_SetSensor(0, 1);
            Assert.False(_Controller.CheckDoor());
            Assert.True(_Controller.ShelfChanged(ref shelfIn));
            Assert.True(shelfIn);
            Assert.False(_Controller.ShelfChanged(ref shelfIn));
        }

        [Fact]
        public void FirmwareVersion()
        {
            Assert.Equal(105, _Controller.GetDeviceFirmwareVersion());
        }
    }
}
