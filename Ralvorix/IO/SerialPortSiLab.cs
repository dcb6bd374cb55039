using System;
using System.Runtime.InteropServices;

namespace Ralvorix.IO
{
   /// <summary>
   /// P/Invoke declarations for SiUSBXp.dll. The DLL must be found on the native search path at the
   /// first call, otherwise that call throws DllNotFoundException. Timeouts are set and read
   /// without a handle, while every other device call takes the handle from SI_Open.
   /// </summary>
   public static class SiUSBXp
   {
      #region Constants
      // Error codes
      public const int SI_SUCCESS                     = 0x00;
      /// <summary>
      /// Stands apart from the run 0x01 to 0x0F below, so code that maps status codes must not
      /// treat them as one contiguous range.
      /// </summary>
      public const int SI_DEVICE_NOT_FOUND            = 0xFF;
      /// <summary>
      /// Every entry point in this class returns one of these codes. Anything other than SI_SUCCESS
      /// means the call did not complete as requested.
      /// </summary>
      public const int SI_INVALID_HANDLE              = 0x01;
      public const int SI_READ_ERROR                  = 0x02;
      public const int SI_RX_QUEUE_NOT_READY          = 0x03;
      public const int SI_WRITE_ERROR                 = 0x04;
      public const int SI_RESET_ERROR                 = 0x05;
      public const int SI_INVALID_PARAMETER           = 0x06;
      public const int SI_INVALID_REQUEST_LENGTH      = 0x07;
      public const int SI_DEVICE_IO_FAILED            = 0x08;
      public const int SI_INVALID_BAUDRATE            = 0x09;
      public const int SI_FUNCTION_NOT_SUPPORTED      = 0x0A;
      public const int SI_GLOBAL_DATA_ERROR           = 0x0B;
      public const int SI_SYSTEM_ERROR_CODE           = 0x0C;
      public const int SI_READ_TIMED_OUT              = 0x0D;
      public const int SI_WRITE_TIMED_OUT             = 0x0E;
      public const int SI_IO_PENDING                  = 0x0F;

      // Options
      public const int SI_RETURN_SERIAL_NUMBER        = 0x00;
      /// <summary>
      /// Selectors for SI_GetProductString, passed one at a time, not combined as flags. That call
      /// takes no buffer length, so the byte array given to it should be SI_MAX_DEVICE_STRLEN bytes
      /// long.
      /// </summary>
      public const int SI_RETURN_DESCRIPTION          = 0x01;
      /// <summary>
      /// Asks for the device path rather than a readable text.
      /// </summary>
      public const int SI_RETURN_FULL_PATH            = 0x02;
      /// <summary>
      /// VID and PID are returned as strings into the same byte buffer as the other options.
      /// </summary>
      public const int SI_RETURN_VID                  = 0x03;
      public const int SI_RETURN_PID                  = 0x04;

      // SI_CheckRXQueue Return Status
      public const int SI_RX_NO_OVERRUN               = 0x00;
      /// <summary>
      /// Same value as SI_RX_NO_OVERRUN. A QueueStatus of zero means both no overrun and nothing
      /// ready, so an equality test against either name cannot tell which was meant. SI_RX_OVERRUN
      /// and SI_RX_READY are separate bits and can be tested with a mask.
      /// </summary>
      public const int SI_RX_EMPTY                    = 0x00;
      /// <summary>
      /// Set when received data was lost because the queue overflowed.
      /// </summary>
      public const int SI_RX_OVERRUN                  = 0x01;
      /// <summary>
      /// Set when the receive queue holds data that can be read.
      /// </summary>
      public const int SI_RX_READY                    = 0x02;

      // String Lengths
      public const int SI_MAX_DEVICE_STRLEN           = 256;

      // Read/Write Sizes
      public const int SI_MAX_READ_SIZE               = 0x10000;   // 64k
      /// <summary>
      /// Sixteen times smaller than the read limit. A 10000-byte payload kept within this size
      /// needs three writes of 4096, 4096 and 1808 bytes.
      /// </summary>
      public const int SI_MAX_WRITE_SIZE              = 0x1000;    // 4k

      // Control Signal Settings
      //    DTR, RTS, DSR, and DCD
      public const int SI_HELD_INACTIVE               = 0x00;
      /// <summary>
      /// Values for the DTR, RTS, DSR and DCD mask arguments of SI_SetFlowControl, each in the
      /// range 0 to 2.
      /// </summary>
      public const int SI_HELD_ACTIVE                 = 0x01;
      /// <summary>
      /// Shares the value 2 with SI_RECEIVE_FLOW_CONTROL. Which meaning applies depends on which
      /// mask argument of SI_SetFlowControl the value is passed in.
      /// </summary>
      public const int SI_FIRMWARE_CONTROLLED         = 0x02;

      // Receive Flow Control
      public const int SI_RECEIVE_FLOW_CONTROL        = 0x02;

      // Transmit Signal Settings
      public const int SI_TRANSMIT_ACTIVE_SIGNAL      = 0x03;

      // Latch modes
      public const int SI_STATUS_INPUT                = 0x00;
      /// <summary>
      /// Tells whether a latch pin is read as a status input or used as a handshake line.
      /// </summary>
      public const int SI_HANDSHAKE_LINE              = 0x01;

      // Latch Pins
      public const int SI_GPIO_0                      = 0x01;
      /// <summary>
      /// Each later pin doubles the previous bit: 0x02, 0x04, 0x08.
      /// </summary>
      public const int SI_GPIO_1                      = 0x02;
      public const int SI_GPIO_2                      = 0x04;
      public const int SI_GPIO_3                      = 0x08;

      /// <summary>
      /// Sequential identifiers, not bits, so compare them by equality, never with a mask.
      /// </summary>
      public const int SI_CP2101_VERSION              = 0x01;
      public const int SI_CP2102_VERSION              = 0x02;
      public const int SI_CP2103_VERSION              = 0x03;
      #endregion Constants
      #region Interface
      /// <summary>
      /// Takes a product ID buffer and updates with the number of connected
      /// device servers using the same product ID
      /// 
      /// Required to support SiUSBXp.DLL
      /// </summary>
      /// <param name="NumDevices">Pointer to Number of Devices</param>
      /// <returns></returns>
      [DllImport( @"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
           EntryPoint = "SI_GetNumDevices")]
      public static extern int SI_GetNumDevices(out UInt32 NumDevices);

      /// <summary>
      /// Takes a device number and updates DeviceString with the device's 
      /// description. The DeviceString can either be a product serial 
      /// number, product description string, or USB device device path based 
      /// on the specified Option.
      /// </summary>
      /// <param name="DeviceNum">device number of the device</param>
      /// <param name="DeviceString">update this buffer with the device 
      /// string</param>
      /// <param name="Options">
      /// SI_RETURN_SERIAL_NUMBER:returns serial number of device
      /// SI_RETURN_DESCRIPTION:  returns description of device
      /// SI_RETURN_FULL_PATH:    returns device path of device
      /// </param>
      /// <returns></returns>
      [DllImport( @"SiUSBXp.dll", SetLastError = false, CharSet = CharSet.Auto, 
           EntryPoint = "SI_GetProductString")]
      public static extern int SI_GetProductString(UInt32 DeviceNum,
                                                  byte[] DeviceString,
                                                  UInt32 Options);

      /// <summary>
      /// Takes a pointer to a handle and a number, and attempts to open
      /// the device with the specified device number. Only one device may be
      /// opened at a time
      /// </summary>
      /// <param name="DeviceNum"></param>
      /// <param name="Handle"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
           EntryPoint = "SI_Open")]
      public static extern int SI_Open(UInt32 DeviceNum, ref IntPtr Handle);

      /// <summary>
      /// Closes an open device
      /// </summary>
      /// <param name="Handle"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
           EntryPoint = "SI_Close")]
      public static extern int SI_Close(IntPtr Handle);

      /// <summary>
      /// Takes an handle, a byte array pointer, a number of bytes to read, and 
      /// the address of a bytes read variable and attempts to read the 
      /// requested number of bytes from the device into the supplied buffer
      /// 
      /// SiUSBXp.dll assumes that the associated byte array has at least as 
      /// many bytes allocated as are requested by NumBytesToRead
      /// 
      /// Make sure you recognize whether whether you are using a unsigned or 
      /// signed format. For signed formats, values will range from -128 to
      /// 127; whereas, unsigned range from 0 to 255. Change interface
      /// declarations as needed to handle value transfers properly
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="Buffer"></param>
      /// <param name="NumBytesToRead"></param>
      /// <param name="NumBytesRead"></param>
      /// <param name="lpOverlapped"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
        EntryPoint = "SI_Read", CallingConvention = CallingConvention.StdCall)]
      internal static extern int SI_Read(IntPtr Handle, byte[] Buffer, 
                UInt32 NumBytesToRead, ref UInt32 NumBytesRead, int lpOverlapped);

      /// <summary>
      /// Takes an handle, a byte array pointer, a number of bytes to read, and 
      /// the address of a bytes read variable and attempts to read the 
      /// requested number of bytes from the device into the supplied buffer
      /// 
      /// SiUSBXp.dll assumes that the associated byte array has at least as 
      /// many bytes allocated as are requested by NumBytesToRead
      /// 
      /// Make sure you recognize whether whether you are using a unsigned or 
      /// signed format. For signed formats, values will range from -128 to
      /// 127; whereas, unsigned range from 0 to 255. Change interface
      /// declarations as needed to handle value transfers properly
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="Buffer"></param>
      /// <param name="NumBytesToRead"></param>
      /// <param name="NumBytesRead"></param>
      /// <param name="lpOverlapped"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
        EntryPoint = "SI_Read", CallingConvention = CallingConvention.StdCall)]
      internal static extern int SI_Read(IntPtr Handle, ref Byte Buffer, 
                UInt32 NumBytesToRead, ref UInt32 NumBytesRead, int lpOverlapped);

      /// <summary>
      /// Takes an handle, a byte array pointer, a number of bytes to write, and 
      /// the address of a bytes written variable and attempts to write the 
      /// requested number of bytes from the supplied buffer to the device
      /// 
      /// SiUSBXp.dll assumes that the associated byte array has at least as 
      /// many bytes allocated as are requested by NumBytesToWrite
      /// 
      /// Make sure you recognize whether whether you are using a unsigned or 
      /// signed format. For signed formats, values will range from -128 to
      /// 127; whereas, unsigned range from 0 to 255. Change interface
      /// declarations as needed to handle value transfers properly
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="Buffer"></param>
      /// <param name="NumBytesToWrite"></param>
      /// <param name="NumBytesWritten"></param>
      /// <param name="lpOverlapped"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
        EntryPoint = "SI_Write", CallingConvention = CallingConvention.StdCall)]
      internal static extern int SI_Write(IntPtr Handle, ref Byte Buffer, 
                UInt32 NumBytesToWrite, ref UInt32 NumBytesWritten, int lpOverlapped);

      /// <summary>
      /// Takes an array of bytes and a desired buffer, and attempts to 
      /// write the array to the device. 
      /// 
      /// SiUSBXp.dll assumes that the array is large enough to write out the 
      /// requested number of bytes specified in NumBytesToWrite.
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="Buffer"></param>
      /// <param name="NumBytesToWrite"></param>
      /// <param name="NumBytesWritten"></param>
      /// <param name="lpOverlapped"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
        EntryPoint = "SI_Write", CallingConvention = CallingConvention.StdCall)]
      internal static extern int SI_Write(IntPtr Handle, byte[] Buffer, 
                UInt32 NumBytesToWrite, ref UInt32 NumBytesWritten, int lpOverlapped);

      /// <summary>
      /// Flushes device buffers
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="FlushTransmit"></param>
      /// <param name="FlushReceive"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
           EntryPoint = "SI_FlushBuffers")]
      public static extern int SI_FlushBuffers(IntPtr Handle,
                                              byte FlushTransmit,
                                              byte FlushReceive);

      /// <summary>
      /// Sets the read and write timeout values for device
      /// </summary>
      /// <param name="ReadTimeout">timeout in millisecond</param>
      /// <param name="WriteTimeout">timeout in millisecond</param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_SetTimeouts")]
      public static extern int SI_SetTimeouts(UInt32 ReadTimeout,
                                             UInt32 WriteTimeout);

      /// <summary>
      /// Updates the device read and write timeout variables. Takes two 
      /// timeout pointers and points them to the variables containing the 
      /// timeout values for the handle's device
      /// </summary>
      /// <param name="ReadTimeout">local pointer variable to read timeout</param>
      /// <param name="WriteTimeout">local pointer variable to write timeout</param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
       EntryPoint = "SI_GetTimeouts")]
      public static extern int SI_GetTimeouts(ref UInt32 ReadTimeout,
                                             ref UInt32 WriteTimeout);

      /// <summary>
      /// Returns the number of bytes in the buffer and the queue status
      /// </summary>
      /// <param name="Handle">handle associated with the device</param>
      /// <param name="NumBytesInQueue">
      /// pointer to variable to store the number of bytes received.</param>
      /// <param name="QueueStatus">
      /// pointer to variable for value indication queue overruns.
      /// A non-zero overrun status on the console window indicates 
      /// that at least one SI_RX_OVERRUN has occurred; a overrun
      /// may have been detected. SI_RX_NORMAL indicates if a overrun 
      /// has occurred.
      /// </param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", SetLastError = true, CharSet = CharSet.Auto, 
           EntryPoint = "SI_CheckRXQueue")]
      public static extern int SI_CheckRXQueue(IntPtr Handle,
                                              ref UInt32 NumBytesInQueue,
                                              ref UInt32 QueueStatus);

      /// <summary>
      /// Sets the device baud rate to the lowest possible rate to deliver the 
      /// given baud rate
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="dwBaudRate"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_SetBaudRate")]
      public static extern int SI_SetBaudRate(IntPtr Handle, UInt32 dwBaudRate);

      /// <summary>
      /// Sets the device baud rate to the closest possible rate to deliver the 
      /// given baud rate
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="wBaudDivisor"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_SetBaudDivisor")]
      public static extern int SI_SetBaudDivisor(IntPtr Handle,
                                                UInt16 wBaudDivisor);

      /// <summary>
      /// Configures device parity, stop bit, and data settings
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="wLineControl"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_SetLineControl")]
      public static extern int SI_SetLineControl(IntPtr Handle,
                                                UInt16 wLineControl);

      /// <summary>
      /// Configures device flow control settings
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="bCTS_MaskCode"></param>
      /// <param name="bRTS_MaskCode"></param>
      /// <param name="bDTR_MaskCode"></param>
      /// <param name="bDSRMaskCode"></param>
      /// <param name="bDCD_MaskCode"></param>
      /// <param name="bFlowXonXoff"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_SetFlowControl")]
      public static extern int SI_SetFlowControl(IntPtr Handle,
                                                Byte bCTS_MaskCode,
                                                Byte bRTS_MaskCode,
                                                Byte bDTR_MaskCode,
                                                Byte bDSRMaskCode,
                                                Byte bDCD_MaskCode,
                                                Byte bFlowXonXoff);

      /// <summary>
      /// Updates ModemStatus to reflect the CTS, DSR, RI, and DCD modem 
      /// control signal states
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="ModemStatus"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_GetModemStatus")]
      public static extern int SI_GetModemStatus(IntPtr Handle, ref byte ModemStatus);

      /// <summary>
      /// Sets uart on specified interface into break-signalling state
      /// </summary>
      /// <param name="cyHandle"></param>
      /// <param name="wBreakState"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true,
           EntryPoint = "SI_SetBreak")]
      public static extern int SI_SetBreak(IntPtr cyHandle, UInt16 wBreakState);

      /// <summary>
      /// Reads the state of the device's GPIO pins
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="Latch"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_ReadLatch")]
      public static extern int SI_ReadLatch(IntPtr Handle, IntPtr Latch);

      /// <summary>
      /// Writes to the device's GPIO pins
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="Mask"></param>
      /// <param name="Latch"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_WriteLatch")]
      public static extern int SI_WriteLatch(IntPtr Handle,
                                            byte Mask,
                                            byte Latch);

      /// <summary>
      /// Fetches device information, such as USB ID, firmware revision,
      /// and a hexadecimal value representing the device's manufacturing suffix.
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="PartNum"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_GetPartNumber")]
      public static extern int SI_GetPartNumber(IntPtr Handle, IntPtr PartNum);

      /// <summary>
      /// Directly modifies various hardware and control features of the device.
      /// </summary>
      /// <param name="Handle"></param>
      /// <param name="IOControlCode"></param>
      /// <param name="InBuffer"></param>
      /// <param name="BytesToRead"></param>
      /// <param name="OutBuffer"></param>
      /// <param name="BytesToWrite"></param>
      /// <param name="BytesSucceded"></param>
      /// <returns></returns>
      [DllImport(@"SiUSBXp.dll", CharSet = CharSet.Auto, SetLastError = true, 
           EntryPoint = "SI_DeviceIOControl")]
      public static extern int SI_DeviceIOControl(IntPtr Handle,
                                                 uint IOControlCode,
                                                 IntPtr InBuffer,
                                                 uint BytesToRead,
                                                 IntPtr OutBuffer,
                                                 uint BytesToWrite,
                                                 IntPtr BytesSucceded);
      #endregion

      /// <summary>
      /// Fixed at 100 bytes. The native read assumes the array holds as many bytes as requested, so
      /// a read into this buffer must ask for no more than 100.
      /// </summary>
      private static byte[] readBuffer = new byte[100];
   }

   /// <summary>
   /// Holds the properties of one installed serial port and builds display names from them. Every
   /// string stays null until the code that fills it sets it.
   /// </summary>
   public class PortDescription
   {
      /// <summary>
      /// All state comes from the field initializers below.
      /// </summary>
      public PortDescription()
      {
      }

      /// <summary>
      /// String concatenation treats null as empty. With Manufactor unset, "USB Serial Port (COM3)"
      /// becomes "USB Serial Port (COM3) - ", so this never throws on null fields.
      /// </summary>
      public string GetFriendlyPortName()
      {
         return FriendlyName + " - " + Manufactor;
      }

      /// <summary>
      /// Same as GetFriendlyPortName, but drops the "(COMn)" suffix from the name.
      /// </summary>
      public string GetFriendlyComName()
      {
         // Throws NullReferenceException while FriendlyName is still null. IndexOf(string) here is
         // culture-sensitive, not ordinal.
         int i    = FriendlyName.IndexOf("(COM");
      
         // Takes everything before "(COM" minus one more character, the space before the
         // parenthesis. For FriendlyName "USB Serial Port (COM3)", i is 16, the prefix is "USB
         // Serial Port" and the result is "USB Serial Port - Vendor". FriendlyName must contain
         // "(COM" after at least one character. If it is absent (i = -1) or comes first (i = 0),
         // the length passed to Substring is negative and it throws ArgumentOutOfRangeException.
         return FriendlyName.Substring(0, i - 1) + " - " + Manufactor;
      }

      /// <summary>
      /// Starts at 1 until the filling code sets it.
      /// </summary>
      public int Index = 1;
      /// <summary>
      /// Starts at -1, so an unset value can be told apart from any device number of zero or more.
      /// </summary>
      public int Device = -1; 
      /// <summary>
      /// Remains null until assigned. GetFriendlyComName needs FriendlyName set, while
      /// GetFriendlyPortName accepts nulls.
      /// </summary>
      public string ClassGuid = null;
      public string FriendlyName = null;
      /// <summary>
      /// Appended after " - " by both name builders.
      /// </summary>
      public string Manufactor = null;
      public string DevDesc = null;
      public string Description = null;
      public string Location = null;
      public string ClassName = null;
      public string InstanceId = null;
   }

}
