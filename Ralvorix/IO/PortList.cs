/*
 * One entry in a device list bound through BindingSource. It holds the name and description from
 * the enumerating connection class, the installed application name and version, and an optional
 * RbfDescription for a firmware file. The version properties compare installed and file versions
 * as major*256+minor, and ActionIcon, UpdateMode and Action turn that comparison into an icon, a
 * mode number and a localized message.
 */
using System;
using System.Drawing;

namespace Ralvorix.IO
{
	public class PortList
	{
		public UInt32 devSerialNumber = UInt32.MaxValue;
        public string description;
        public string portName;
        public int portNumber;

		//RalvorixDevice Info
		public string appName = null;

		/// <summary>
		/// -1 marks an unknown version; Version and AppNameVersion then show the localized
		/// InvalidVersion text. MinorVersion is not checked.
		/// </summary>
		public int MajorVersion =- 1;
		public int MinorVersion =- 1;
		
        public string picPath = null;
		public Image picImage = null;
        public Image actionIcon = null;

		public PortDescription portDes = null;
		public Ralvorix.RBF.RbfDescription rbfDescription = null;

		// This is the reference to the actual opend device
		public RalvorixDevice rd = null;
		public Connection con = null;

		public byte HeadLen = 3;

		public PortList(string name, string description, PortDescription pd)
		{
			this.appName = null;
            this.description = description;
            this.portName = name;
            this.portDes = pd;
            // name must be a three-character prefix followed only by digits; "HID3" gives
            // portNumber 3 and "USB0" gives 0. Any other suffix makes Int16.Parse throw, which
            // GetHidDeviceList catches and logs.
            String sUSB = name.Substring(3);
            Base.WriteLine("PortList.Constructor: " + name + " --> " + sUSB);
            this.portNumber = Int16.Parse(sUSB);
        }

		public string Description
		{
			get
			{
				return this.portName + ": " + this.description;
			}
		}
		public string DevSerialNumber
		{
			get
			{
				// Zero-padded to at least eight digits, so 1234 gives 00001234. PadLeft never
				// shortens, so the default UInt32.MaxValue shows all ten digits.
				return String.Format("{0:D}", this.devSerialNumber).PadLeft(8, '0');
			}
		}
		public string ShortDescription
		{
			get
			{
				return portDes.DevDesc;
			}
		}
        public string PortName
        {
            get
            {
                return this.portName;
            }
        }
        public int PortNumber
        {
            get
            {
                return this.portNumber;
            }
        }
        public string AppName
        {
            get
            {
                return appName;
            }
        }
        public string AppNameVersion
		{
			get
			{
				if (MajorVersion >= 0)
					return appName + " Version " + MajorVersion + "." + MinorVersion;
				return appName + "\n" + Ralvorix.ConfigManager.Text("InvalidVersion");
			}
		}
		public Image PicPath
		{
			get
			{
				return picImage;
			}
		}
		public string Version
		{
			get
			{
				if (MajorVersion >= 0)
					return MajorVersion + "." + MinorVersion;
				return Ralvorix.ConfigManager.Text("InvalidVersion");
			}
		}
		public Image ActionIcon
		{
			get
			{
				try
				{
					String iconName;
					// No firmware file gives connection_lost; otherwise a newer file gives
					// CPU_REFRESH_GREEN, the same version gives OK and an older one gives
					// CPU_REFRESH_RED. A failed resource lookup is logged and returns null.
					if (NewIntVersion < 0)
						iconName = "connection_lost";
					else if (NewIntVersion > ActIntVersion)
						iconName = "CPU_REFRESH_GREEN";
					else if (NewIntVersion == ActIntVersion)
						iconName = "OK";
					else
						iconName = "CPU_REFRESH_RED";
					return (Bitmap)Base.rm.GetObject(iconName);
				}
				catch (Exception e)
				{
                    Base.WriteLine("Image.FromFile FAILED " + e);
					return null;
				}
			}
		}
        public int getAction
        {
            get
            {
                if (rbfDescription != null)
                {
                    return 1;
                }
                return 0;
            }
        }
       
        public int ActIntVersion
		{
			get
			{
				// Example: version 2.5 gives 2*256+5 = 517. Without rbfDescription the installed
				// version counts as 0, whatever MajorVersion holds.
				if(rbfDescription != null)
					return MajorVersion * 256 + MinorVersion;
				return 0;
			}
		}
		public int NewIntVersion
		{
			get
			{
                if (rbfDescription == null)
                    return -1;
                else
                    return rbfDescription.AppMajorVersion * 256 + rbfDescription.AppMinorVersion;
            }
		}
		public string NewVersion
		{
			get
			{
				if(rbfDescription != null)
				{
					return rbfDescription.AppMajorVersion + "." + rbfDescription.AppMinorVersion;
				}
				return null;
			}
		}
		public string Action
		{
			get
			{
				string act = null;
                if (rbfDescription != null)
                    act = Ralvorix.ConfigManager.Text("InfoTx06");
                else
                    act = Ralvorix.ConfigManager.Text("InfoTx05");

                // String.Replace with a null value removes the placeholder, so $NEW disappears
                // when there is no file and $DEVICE disappears when appName is null.
                act = act.Replace("$PORTNAME", this.portName);
                act = act.Replace("$DEVICE", appName);
				act = act.Replace("$OLD", Version);
				act = act.Replace("$NEW", NewVersion);

				return act;
			}
		}
		public int UpdateMode
		{
			get
			{
				// Without rbfDescription, NewIntVersion is -1 and ActIntVersion is 0, so the
				// result is 2.
				if (NewIntVersion > ActIntVersion)
					return 0;
				else
				{
					if (NewIntVersion == ActIntVersion)
						return 1;
					else
						return 2;
				}
			}
		}
	}
}
