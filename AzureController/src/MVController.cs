/*
 * Drives a serial-connected controller for lights, three motors and door and shelf sensors through
 * native entry points. SComInvoke declares the native calls, and LightCode and MotorCode supply
 * the numeric IDs passed as their first argument. MVController is one shared instance: Initialize
 * opens the port, finding it from a device caption when given 0, and sets a flag that Finish
 * clears after closing. The light, motor and sensor methods call the native functions directly,
 * without checking that flag or most return codes. Motor setters can poll the position until it
 * matches or a time limit runs out.
 */
using System;
using System.Runtime.InteropServices;   //for DLLImport attribute
using System.Text;                      //for StringBuilder class
using System.Management;                //for ManagementObject class 
using System.Text.RegularExpressions;   //for Regex

namespace Azure.Controller
{
    #region Unmanaged API function calls
    /// <summary>
    /// Static declarations of the native serial library calls plus two kernel32 ini-file helpers.
    /// Calls taking a ref argument write their reading into it, and each call returns an int status
    /// that the controller checks only when opening and closing.
    /// </summary>
    public class SComInvoke
    {
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_Open")]
        public static extern int SSCOM_Open(UInt32 ComID);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_Close")]
        public static extern int SSCOM_Close();
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_IsOpen")]
        public static extern bool SSCOM_IsOpen();

        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetMotor_AbsolutePos")]
        public static extern int SSCOM_GetMotor_AbsolutePos(UInt32 m_iMotorID, ref Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetMotor_RelativePos")]
        public static extern int SSCOM_GetMotor_RelativePos(UInt32 m_iMotorID, ref Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetMotor_MinStroke")]
        public static extern int SSCOM_GetMotor_MinStroke(UInt32 m_iMotorID, ref Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetMotor_MaxStroke")]
        public static extern int SSCOM_GetMotor_MaxStroke(UInt32 m_iMotorID, ref Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetMotor_Speed")]
        public static extern int SSCOM_GetMotor_Speed(UInt32 m_iMotorID, ref UInt32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetMotor_AbsolutePos")]
        public static extern int SSCOM_SetMotor_AbsolutePos(UInt32 m_iMotorID, Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetMotor_RelativePos")]
        public static extern int SSCOM_SetMotor_RelativePos(UInt32 m_iMotorID, Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetMotor_MinStroke")]
        public static extern int SSCOM_SetMotor_MinStroke(UInt32 m_iMotorID, Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetMotor_MaxStroke")]
        public static extern int SSCOM_SetMotor_MaxStroke(UInt32 m_iMotorID, Int32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetMotor_Speed")]
        public static extern int SSCOM_SetMotor_Speed(UInt32 m_iMotorID, UInt32 RetVal);

        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetLight_Status")]
        public static extern int SSCOM_GetLight_Status(UInt32 m_iLightID, ref UInt32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetLight_Brightness")]
        public static extern int SSCOM_GetLight_Brightness(UInt32 m_iLightID, ref UInt32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetLight_MaxLightTime")]
        public static extern int SSCOM_GetLight_MaxLightTime(UInt32 m_iLightID, ref UInt32 RetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetLight_Status")]
        public static extern int SSCOM_SetLight_Status(UInt32 m_iLightID, UInt32 SetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetLight_Brightness")]
        public static extern int SSCOM_SetLight_Brightness(UInt32 m_iLightID, UInt32 SetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetLight_MaxLightTime")]
        public static extern int SSCOM_SetLight_MaxLightTime(UInt32 m_iLightID, UInt32 SetVal);

        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetSensor_Status")]
        public static extern int SSCOM_GetSensor_Status(UInt32 m_iSensor, ref UInt32 DoorStatus, ref UInt32 ShelfStatus);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_ReadSensor_Status")]
        public static extern int SSCOM_ReadSensor_Status(UInt32 m_iSensor, ref UInt32 DoorStatus, ref UInt32 ShelfStatus);        

        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_ReadMotor_CurrentPos")]
        public static extern int SSCOM_ReadMotor_CurrentPos(UInt32 m_iMotorID, ref Int32 FCurrentPos, ref Int32 ACurrentPos, ref Int32 WCurrentPos);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_ReadMotor_Status")]
        public static extern int SSCOM_ReadMotor_Status(UInt32 m_iMotorID, ref UInt32 FMotorStatus, ref UInt32 AMotorStatus, ref UInt32 WMotorStatus);

        //Read and write from a .ini file
        [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
        public static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetLight_Time")]
        public static extern int SSCOM_SetLight_Time(UInt32 m_iLightID, UInt32 SetVal);

        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetIndicatedLight_Status")]
        public static extern int SSCOM_SetIndicatedLight_Status(uint m_iLightID, uint SetVal);
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_SetIndicatedLight_FlashTime")]
        public static extern int SSCOM_SetIndicatedLight_FlashTime(uint m_iLightID, uint SetVal);
        
        [DllImport("SerialComm.dll", EntryPoint = "SSCOM_GetDeviceInfo")]
        public static extern int SSCOM_GetDeviceInfo(UInt32 m_iInfoType, ref UInt32 RetVal);
    }

    /// <summary>
    /// Numeric light IDs starting at 1, so UV302 is 1 and None is 10. SetLightNone loops over IDs 1
    /// to 9, so a light added before None is covered by that loop automatically.
    /// </summary>
    public enum LightCode : uint
    {
        UV302 = 1,
        UV365,
        R,
        G,
        B,
        NIR700,
        NIR800,
        Blue,
        White,
        None
    };

    /// <summary>
    /// Motor IDs 1 to 3. Focus (1) is also used as the sensor module ID, and Filter (3) is also
    /// used as the device-info type.
    /// </summary>
    public enum MotorCode : uint
    {
        Focus = 1,
        Aperture,
        Filter
    };
    #endregion

    public class MVController
    {
        #region singleton
        /// <summary>
        /// Created lazily by CreateInstance and never reset, so every caller shares the same init
        /// flag.
        /// </summary>
        private static MVController _instance = null;
        private MVController()
        {
        }

        public static MVController CreateInstance()
        {
            if (_instance == null)
                _instance = new MVController();
            return _instance;
        }
        #endregion


        #region Initialize and Finish
        /// <summary>
        /// Set only after a successful open and cleared only after a successful close; it guards
        /// against opening or closing twice.
        /// </summary>
        bool mbInit = false;

        /// <summary>
        /// Returns false if already initialized rather than reopening. A port of 0 means
        /// auto-detect, and any detection result of 0 or less fails without calling the native
        /// open. A ManagementException from detection is thrown outside the try, so it reaches the
        /// caller instead of becoming false.
        /// </summary>
        public bool Initialize(int iComPort) 
        {
            if (mbInit)
                return false;

            int iCom = 0;

            if (iComPort == 0) {
                iCom = GetSerialPort("Silicon Labs");    
            } else {
                iCom = iComPort;
            }

            if (iCom > 0) {
                try {
                    // The native open reports success with 0; any other code leaves mbInit false,
                    // so Initialize can be called again.
                    if (SComInvoke.SSCOM_Open((UInt32)iCom) == 0) {                     
                        mbInit = true; 
                        return true;
                    }
                } catch (Exception) {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Scans Plug and Play devices for a caption containing "(COM" and the search text,
        /// returning the first port number found or 0 if no device matches.
        /// </summary>
        private int GetSerialPort(string strSearch) 
        {
            int iCom = 0;

            try {
                using (var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_PnPEntity")) {
                    foreach (ManagementObject obj in searcher.Get()) {       
                        if ((obj["Caption"] != null) && obj["Caption"].ToString().Contains(@"(COM")) {
                            string strCaption = obj["Caption"].ToString();
                            if (strCaption.Contains(strSearch)) {
                                //strCaption : Silicon Labs CP210x USB to UART Bridge(COM11)
                                var portlist = Regex.Split(Regex.Match(strCaption, @"COM\d+").ToString(), @"\D+");
                                foreach (string strInt in portlist) {
                                    if (!string.IsNullOrEmpty(strInt)) {
                                        iCom = int.Parse(strInt);
                                        return iCom;
                                    }
                                }
                            }
                        }
                    }
                }
            } catch (ManagementException error) {
                throw error;
            }

            return iCom;
        }

        /// <summary>
        /// Returns false when not initialized or when the native close returns nonzero. In both
        /// cases mbInit keeps its value, so a failed close can be retried.
        /// </summary>
        public bool Finish()
        {
            if (!mbInit)
                return false;

            try {
                if (SComInvoke.SSCOM_Close() != 0)
                    return false;
            } catch (Exception e) {
                // Native exceptions are wrapped with their source in the message instead of being
                // turned into a false result.
                throw new MVException
                    (string.Format("Error closing the serial port, Source is {0}.", e.Source));
            }

            mbInit = false;
            return true;     
        }
        #endregion

        #region Control of Light
        /// <summary>
        /// Passing the None ID does not send a command for that ID. It goes to SetLightNone
        /// instead, which switches every lit light off even through SetLightOn.
        /// </summary>
        public void SetLightOn(uint light) 
        {
            if (light == (uint)LightCode.None) {
                SetLightNone();
                return;
            }

            SComInvoke.SSCOM_SetLight_Status(light, 1);
        }

        public void SetLightOff(uint light) 
        {
            if (light == (uint)LightCode.None) {
                SetLightNone();
                return;
            }

            SComInvoke.SSCOM_SetLight_Status(light, 0);
        }

        /// <summary>
        /// Same None handling as the other setters. Otherwise the time value goes straight to the
        /// native light-time call with no range check.
        /// </summary>
        public void SetLightContinueOn(uint light, uint time) 
        {
            if (light == (uint)LightCode.None) {
                SetLightNone();
                return;
            }

            SComInvoke.SSCOM_SetLight_Time(light, time);
        }

        /// <summary>
        /// Reads each light from ID 1 up to but not including None (IDs 1 to 9) and sends an off
        /// command only to those reporting a nonzero status. curstatus is reused across iterations,
        /// so a failed read leaves the previous light's value in place.
        /// </summary>
        public void SetLightNone() 
        {
            uint curstatus = 0;

            for (uint i = 1; i < (uint)LightCode.None; i++ ) {
                SComInvoke.SSCOM_GetLight_Status(i, ref curstatus);
                if (curstatus != 0)
                    SComInvoke.SSCOM_SetLight_Status(i, 0);
            }
        }

        // Turn both UV 302 and UV 365 on/off (with a single command). 
        public void SetLightUV302andUV365(bool bOnOff) 
        {
            // Uses the None ID (10) as the channel for this combined command, so it bypasses the
            // None redirection in the other light methods.
            if (bOnOff) {
                SComInvoke.SSCOM_SetLight_Status((uint)LightCode.None, 1);
            } else {
                SComInvoke.SSCOM_SetLight_Status((uint)LightCode.None, 0);
            }
        }
        #endregion

        #region Control of Lens Focus
        /// <summary>
        /// If the motor already reports iPos, no command is sent. With bWait set, the loop polls up
        /// to 20 times at 100 ms, about 2 seconds, and then returns whether or not the position was
        /// reached; without bWait it returns right after sending.
        /// </summary>
        public void SetFocusAbsPos(int iPos, bool bWait)
        {
            if (iPos == GetFocusAbsPos()) return;

            SComInvoke.SSCOM_SetMotor_AbsolutePos((uint)MotorCode.Focus, iPos);
            int i = 0;
            while (bWait && iPos != GetFocusAbsPos() && i < 20) {
                i++;
                System.Threading.Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Returns 0 if the native call fails to write the value, since val starts at 0.
        /// </summary>
        public int GetFocusAbsPos() 
        {
            int val = 0;
            SComInvoke.SSCOM_GetMotor_AbsolutePos((uint)MotorCode.Focus, ref val);
            return val;
        }

        /// <summary>
        /// Stroke limits are read from the device on every call, not cached; callers can use them
        /// to bound SetFocusAbsPos.
        /// </summary>
        public int GetFocusMax()
        {
            int val = 0;
            SComInvoke.SSCOM_GetMotor_MaxStroke((uint)MotorCode.Focus, ref val);
            return val;
        }

        public int GetFocusMin()
        {
            int val = 0;
            SComInvoke.SSCOM_GetMotor_MinStroke((uint)MotorCode.Focus, ref val);
            return val;
        }
        #endregion

        #region Control the Lens Aperture 
        /// <summary>
        /// Same early return and 20 by 100 ms bounded wait as the focus setter, applied to motor ID
        /// 2.
        /// </summary>
        public void SetApertureAbsPos(int iPos, bool bWait)
        {
            if (iPos == GetApertureAbsPos()) return;

            SComInvoke.SSCOM_SetMotor_AbsolutePos((uint)MotorCode.Aperture, iPos);
            int i = 0;
            while ( bWait && iPos != GetApertureAbsPos() && i < 20) {
                i++;
                System.Threading.Thread.Sleep(100);
            }
        }

        public int GetApertureAbsPos() 
        {
            int val = 0;
            SComInvoke.SSCOM_GetMotor_AbsolutePos((uint)MotorCode.Aperture, ref val);
            return val;
        }

        /// <summary>
        /// Like the focus limits, read fresh from the device each time, with 0 returned if the call
        /// leaves the value unset.
        /// </summary>
        public int GetApertureMax()
        {
            int val = 0;
            SComInvoke.SSCOM_GetMotor_MaxStroke((uint)MotorCode.Aperture, ref val);
            return val;
        }

        public int GetApertureMin()
        {
            int val = 0;
            SComInvoke.SSCOM_GetMotor_MinStroke((uint)MotorCode.Aperture, ref val);
            return val;
        }
        #endregion
        
        #region Control the filter
        /// <summary>
        /// Same pattern for motor ID 3. The filter has no min/max readers here, so positions are
        /// passed through unchecked.
        /// </summary>
        public void SetFilterAbsPos(int iPos, bool bWait)
        {
            if (iPos == GetFilterAbsPos()) return;

            SComInvoke.SSCOM_SetMotor_AbsolutePos((uint)MotorCode.Filter, iPos);
            int i = 0;
            while (bWait && iPos != GetFilterAbsPos() && i < 20) {
                i++;
                System.Threading.Thread.Sleep(100);
            }
        }

        public int GetFilterAbsPos() 
        {
            int val = 0;
            SComInvoke.SSCOM_GetMotor_AbsolutePos((uint)MotorCode.Filter, ref val);
            return val;
        }

        #endregion

        #region Read Current Motor Position
        /// <summary>
        /// Passes the literal ID 1, and one native call fills all three positions through the
        /// caller's ref arguments.
        /// </summary>
        public void ReadMotorCurpos( ref int FocusMotorCurrentPos, ref int ApertureMotorCurrentPos, ref int FrontwheelCurrentPos) 
        {
            SComInvoke.SSCOM_ReadMotor_CurrentPos(1, ref FocusMotorCurrentPos, ref ApertureMotorCurrentPos, ref FrontwheelCurrentPos);
        }
        #endregion

        #region Check the door and shelf
        /// <summary>
        /// The second call writes into the same variables as the first, so the result is the
        /// ReadSensor reading when it sets them. Only an exact status of 1 counts as true.
        /// </summary>
        public bool CheckDoor() 
        {
            UInt32 doorStatus = 0, shelfStatus = 0;
            //MotorCode.Focus as ID is used for the ShelfStatus and door status check.
            //as it belongs to specific module
            SComInvoke.SSCOM_GetSensor_Status((uint)MotorCode.Focus, ref doorStatus, ref shelfStatus);
            SComInvoke.SSCOM_ReadSensor_Status((uint)MotorCode.Focus, ref doorStatus, ref shelfStatus);
            if (doorStatus != 1)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Same two-call sequence as CheckDoor, but tests the shelf value, again treating only 1 as
        /// true.
        /// </summary>
        public bool CheckShelf() 
        {
            UInt32 doorStatus = 0, shelfStatus = 0;
            //MotorCode.Focus as ID is used for the ShelfStatus and door status check.
            //as it belongs to specific module
            SComInvoke.SSCOM_GetSensor_Status((uint)MotorCode.Focus, ref doorStatus, ref shelfStatus);
            SComInvoke.SSCOM_ReadSensor_Status((uint)MotorCode.Focus, ref doorStatus, ref shelfStatus);
            if (shelfStatus != 1)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Both statuses are written straight into the caller's variables, so any field a native
        /// call leaves unset keeps the caller's previous value.
        /// </summary>
        public void CheckDoorAndShelf(ref uint doorStatus, ref uint shelfStatus) 
        {
            //MotorCode.Focus as ID is used for the ShelfStatus and door status check.
            //as it belongs to specific module
            SComInvoke.SSCOM_GetSensor_Status((uint)MotorCode.Focus, ref doorStatus, ref shelfStatus);
            SComInvoke.SSCOM_ReadSensor_Status((uint)MotorCode.Focus, ref doorStatus, ref shelfStatus);
        }

        /// <summary>
        /// bStatus holds the caller's last known shelf state and is updated only when the reading
        /// differs. For example, bStatus false with a sensor value of 1 sets bStatus to true and
        /// returns true, and the next call with the same reading returns false.
        /// </summary>
        public bool ShelfChanged(ref bool bStatus) 
        {
            UInt32 doorStatus = 0, shelfStatus = 0;
            SComInvoke.SSCOM_ReadSensor_Status((uint)MotorCode.Focus, ref doorStatus, ref shelfStatus);

            bool bshelf = shelfStatus == 1;

            if (bshelf == bStatus)
                return false;

            bStatus = bshelf;
            return true;
        }
        #endregion

        #region Device Status
        /// <summary>
        /// Requests device info with type 3 (MotorCode.Filter's value) and returns 0 if the call
        /// leaves the value unset.
        /// </summary>
        public int GetDeviceFirmwareVersion()
        {
            UInt32 ret = 0;
            SComInvoke.SSCOM_GetDeviceInfo((uint)MotorCode.Filter, ref ret);
            return (int)ret;
        }
        #endregion
    }
}
