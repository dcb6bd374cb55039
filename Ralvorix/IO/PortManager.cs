/*
 * Enumerates every present device through setupapi, keeps one PortDescription per device in the
 * shared AvailablePorts list, and turns that list into rows of a binding source.
 * GetAllDeviceClasses has to run first: GetUsbDevice, GetFriendlyUsbName and GetDevices only read
 * AvailablePorts, so they see an empty or stale list otherwise. GetDevices adds the COM-port rows
 * itself and then passes the same binding source to UsbConnection and HidConnection, which add
 * their own rows.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ralvorix.IO
{
    /// <summary>
    /// Lists the present devices of all classes through Windows' device-installation API
    /// (setupapi.dll) and builds the rows of the device list from them.
    /// </summary>
    public static class PortManager
    {
        /// <summary>
        /// Sequential layout keeps the fields in the native order, and IntPtr makes Reserved
        /// pointer-sized, so the marshalled size matches the platform; cbSize must be set to that
        /// size before the first enumeration call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_DEVINFO_DATA
        {
            public UInt32 cbSize;
            public Guid ClassGuid;
            public UInt32 DevInst;
            public IntPtr Reserved;
        }

        /// <summary>
        /// DIGCF_ALLCLASSES makes the class GUID argument ignored, which is why IntPtr.Zero is
        /// passed; DIGCF_PRESENT drops devices that are not attached.
        /// </summary>
        const UInt32 DIGCF_PRESENT = 0x02;
        const UInt32 DIGCF_ALLCLASSES = 0x04;

        const UInt32 SPDRP_DEVICEDESC = 0x00;
        const UInt32 SPDRP_CLASS = 0x07;
        const UInt32 SPDRP_CLASSGUID = 0x08;
        const UInt32 SPDRP_MFG = 0x0B;
        const UInt32 SPDRP_FRIENDLYNAME = 0x0C;
        const UInt32 SPDRP_LOCATION_INFORMATION = 0x0D;

        /// <summary>
        /// The Unicode (W) entry points make property buffers UTF-16, which GetProperty decodes
        /// with Encoding.Unicode.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetClassDevsW")]
        static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, UInt32 Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, UInt32 MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetDeviceRegistryPropertyW")]
        static extern bool SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, UInt32 Property,
                                                            out UInt32 PropertyRegDataType, byte[] PropertyBuffer, UInt32 PropertyBufferSize, out UInt32 RequiredSize);

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "SetupDiGetDeviceInstanceIdW")]
        static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId,
                                                      Int32 DeviceInstanceIdSize, out Int32 RequiredSize);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// Rebuilt from scratch on each GetAllDeviceClasses call; the other methods read it as it
        /// is.
        /// </summary>
        public static List<PortDescription> AvailablePorts = new List<PortDescription>();

        // Liest eine Eigenschaft des Gerätemanagers als Text, null wenn das Gerät sie nicht hat.
        static string GetProperty(IntPtr DevInfoSet, ref SP_DEVINFO_DATA DevInfoData, UInt32 Property)
        {
            // 1024 bytes hold 512 UTF-16 characters; a longer property makes the call fail, and
            // the method then returns null.
            byte[] buf = new byte[1024];
            UInt32 RegType, Required;
            if (!SetupDiGetDeviceRegistryProperty(DevInfoSet, ref DevInfoData, Property, out RegType, buf, (UInt32)buf.Length, out Required))
                return null;
            // Required counts bytes including the terminating null. For example, "Ports" gives 12
            // bytes, which decode to six characters, and TrimEnd strips the trailing '\0'.
            return Encoding.Unicode.GetString(buf, 0, (int)Math.Min(Required, (UInt32)buf.Length)).TrimEnd('\0');
        }

        /// <summary>
        /// Fills AvailablePorts with one PortDescription per present device of every class.
        /// </summary>
        public static void GetAllDeviceClasses()
        {
            // Cleared first, so a repeated call does not duplicate entries, and a failed call
            // leaves the list empty.
            AvailablePorts.Clear();
            IntPtr DevInfoSet = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            // -1 is INVALID_HANDLE_VALUE, which setupapi returns on failure.
            if (DevInfoSet == IntPtr.Zero || DevInfoSet == new IntPtr(-1)) return;

            SP_DEVINFO_DATA DevInfoData = new SP_DEVINFO_DATA();
            DevInfoData.cbSize = (UInt32)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            StringBuilder InstanceId = new StringBuilder(512);
            int Required;

            // The loop stops at the first index for which enumeration fails, normally just past
            // the last device.
            for (UInt32 ix = 0; SetupDiEnumDeviceInfo(DevInfoSet, ix, ref DevInfoData); ix++)
            {
                PortDescription pd = new PortDescription();
                // Index is only the position within this enumeration.
                pd.Index = (int)ix;
                pd.Device = (int)DevInfoData.DevInst;
                pd.ClassGuid = GetProperty(DevInfoSet, ref DevInfoData, SPDRP_CLASSGUID);
                pd.ClassName = GetProperty(DevInfoSet, ref DevInfoData, SPDRP_CLASS);
                pd.FriendlyName = GetProperty(DevInfoSet, ref DevInfoData, SPDRP_FRIENDLYNAME);
                pd.Manufactor = GetProperty(DevInfoSet, ref DevInfoData, SPDRP_MFG);
                pd.DevDesc = GetProperty(DevInfoSet, ref DevInfoData, SPDRP_DEVICEDESC);
                pd.Location = GetProperty(DevInfoSet, ref DevInfoData, SPDRP_LOCATION_INFORMATION);
                // On failure an empty string is stored rather than null, so StartsWith in
                // GetUsbDevice does not throw.
                if (SetupDiGetDeviceInstanceId(DevInfoSet, ref DevInfoData, InstanceId, InstanceId.Capacity, out Required))
                    pd.InstanceId = InstanceId.ToString();
                else
                    pd.InstanceId = "";
                AvailablePorts.Add(pd);
            }
            SetupDiDestroyDeviceInfoList(DevInfoSet);
        }

        /// <summary>
        /// The USB device whose instance id ends in the given serial, or null.
        /// </summary>
        public static PortDescription GetUsbDevice(string Serial)
        {
            foreach (PortDescription pd in AvailablePorts)
            {
                // For example, "USB\VID_XXXX&PID_YYYY\1234" matches serial "1234"; the leading
                // backslash keeps "51234" from matching. The first match in enumeration order
                // wins.
                if (pd.InstanceId.StartsWith("USB\\") && pd.InstanceId.EndsWith("\\" + Serial)) return pd;
            }
            return null;
        }

        public static string GetFriendlyUsbName(string Serial)
        {
            PortDescription pd = GetUsbDevice(Serial);
            // Falls back to the serial itself; a device without FriendlyName yields DevDesc, which
            // may also be null.
            if (pd == null) return Serial;
            return pd.FriendlyName != null ? pd.FriendlyName : pd.DevDesc;
        }

        /// <summary>
        /// Lists the COM ports, the USBXpress and the CP2110 devices as rows of the device list.
        /// </summary>
        public static void GetDevices(BindingSource bsDeviceList)
        {
            foreach (PortDescription pd in AvailablePorts)
            {
                // "Silicon Labs CP210x USB to UART Bridge (COM3)" --> Zeile "COM3"
                if (pd.ClassName != "Ports" || pd.FriendlyName == null) continue;
                // LastIndexOf skips parentheses earlier in the name; i < 1 rejects a missing
                // "(COM" (-1) or one at the very start.
                int i = pd.FriendlyName.LastIndexOf("(COM");
                if (i < 1 || !pd.FriendlyName.EndsWith(")")) continue;
                try
                {
                    // Starting after "(" and taking Length - i - 2 characters drops both "(" and
                    // ")".
                    string name = pd.FriendlyName.Substring(i + 1, pd.FriendlyName.Length - i - 2);
                    bsDeviceList.Add(new PortList(name, pd.GetFriendlyComName(), pd));
                }
                catch (Exception e)
                {
                    // A failing row is logged and skipped, and the loop goes on with the next
                    // device.
                    Base.WriteLine("Exception: " + e);
                }
            }
            // USB and HID rows are appended after the COM rows.
            UsbConnection.GetDeviceList(bsDeviceList);
            HidConnection.GetHidDeviceList(bsDeviceList);
        }
    }
}
