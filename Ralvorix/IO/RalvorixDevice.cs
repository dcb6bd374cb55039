/*
 * Static table of known device types, each keyed by a 16-bit number with a display name and a
 * picture file name. The static constructor fills it once, and both lookups walk it in insertion
 * order and return the first match or null.
 */
using System;
using System.Collections;

namespace Ralvorix.IO
{
    public class RalvorixDevice
    {
        public ushort DevAppMagixNumber;
        public string DevAppName;
        public string DevPicName;

        public int PageSize;
        public int FlashPages;

        public RalvorixDevice(UInt16 iMagixNumber, string iAppName, string iPicName)
        {
            this.DevAppMagixNumber = iMagixNumber;
            this.DevAppName = iAppName;
            this.DevPicName = iPicName;

        }

    }

    public static class RalvorixDeviceList
    {
        public static ArrayList AvailableDevices;

        static RalvorixDeviceList()
        {
            AvailableDevices = new ArrayList();
            AvailableDevices.Clear();
            AvailableDevices.Add(new RalvorixDevice(0xa002, "OVERLOADER", "rs150.jpg"));
            AvailableDevices.Add(new RalvorixDevice(0xa003, "OVERLOADER2", "rs152.jpg"));
            AvailableDevices.Add(new RalvorixDevice(0xb001, " iCUBE TEAM", "rs146t.jpg"));
            AvailableDevices.Add(new RalvorixDevice(0xb011, "CUBE BL 1/8", "CUBE_BL_1_8.jpg"));
            AvailableDevices.Add(new RalvorixDevice(0xd014, "LapCounter", "rs160.jpg"));
            AvailableDevices.Add(new RalvorixDevice(0xb002, "CUBE BL Modified Competition", "r01220.jpg"));

        }
        public static RalvorixDevice GetRalvorixDevice(UInt16 iMagixNumber)
        {
            // Returns the first entry with this number; entries added later to the public
            // AvailableDevices are searched too.
            foreach (RalvorixDevice d in AvailableDevices)
            {
                if(d.DevAppMagixNumber == iMagixNumber) return d;
            }

            return null;
        }
        public static RalvorixDevice GetRalvorixDevice(UInt16 iMagixNumber, string iName)
        {
            foreach (RalvorixDevice d in AvailableDevices)
            {
                // Also requires iName to begin with the stored name, so "CUBE BL 1/8 xx" matches
                // the 0xb011 entry. " iCUBE TEAM" begins with a space, so only names with that
                // leading space match it. iName is read only after a number matches, so a null
                // name throws only in that case.
                if (d.DevAppMagixNumber == iMagixNumber && iName.StartsWith(d.DevAppName)) return d;
            }

            return null;
        }

    }
}
