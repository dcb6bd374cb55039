// Stand-in for the chip maker's managed wrapper of SLABHIDtoUART.dll (CP2110 HID-to-UART bridge).
// Written from the calls HidConnection makes; only those members are declared. On this machine
// the native library is the stand-in built from stubs/ralvorix_devices.c (libSLABHIDtoUART.so).
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace SLAB_HID_TO_UART
{
    public static class CP2110_DLL
    {
        public const int HID_UART_SUCCESS = 0x00;

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_GetLibraryVersion(ref byte major, ref byte minor, ref int release);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_GetNumDevices(ref uint numDevices, ushort vid, ushort pid);

        [DllImport("SLABHIDtoUART.dll", CharSet = CharSet.Ansi)]
        public static extern int HidUart_GetString(uint deviceNum, ushort vid, ushort pid, StringBuilder deviceString, uint options);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_Open(ref IntPtr device, uint deviceNum, ushort vid, ushort pid);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_Close(IntPtr device);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_GetUartConfig(IntPtr device, ref uint baudRate, ref byte dataBits, ref byte parity, ref byte stopBits, ref byte flowControl);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_SetUartConfig(IntPtr device, uint baudRate, byte dataBits, byte parity, byte stopBits, byte flowControl);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_GetTimeouts(IntPtr device, ref uint readTimeout, ref uint writeTimeout);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_SetTimeouts(IntPtr device, uint readTimeout, uint writeTimeout);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_Read(IntPtr device, byte[] buffer, uint numBytesToRead, ref uint numBytesRead);

        [DllImport("SLABHIDtoUART.dll")]
        public static extern int HidUart_Write(IntPtr device, byte[] buffer, uint numBytesToWrite, ref uint numBytesWritten);
    }
}
