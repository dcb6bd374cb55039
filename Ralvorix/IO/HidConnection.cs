/*
 * Connection over a CP2110 HID-to-UART bridge, driven through CP2110_DLL. GetHidDeviceList adds a
 * PortList entry for each port whose instance id carries the vendor id and one of two product ids.
 * Open later finds the device again by the serial given to the constructor, opens it and starts a
 * Receiver thread. Receiver polls HidUart_Read, appends the bytes to the shared Connection.RxBuf
 * and calls Connection.NewBytesReceived, while Transmit writes one prepared frame. SetBaudrate
 * needs the handle set by Open, and Close and Dispose stop the thread before they close the
 * handle.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using SLAB_HID_TO_UART;

namespace Ralvorix.IO
{
    public class HidConnection : Connection
    {
        /// <summary>
        /// uint.MaxValue while closed; Open sets it from PortName, and a successful close restores
        /// it.
        /// </summary>
        private uint PortNumber = uint.MaxValue;
        /// <summary>
        /// Handle returned by HidUart_Open and used by every later CP2110_DLL call on this device;
        /// set back to zero after a successful close.
        /// </summary>
        IntPtr PortHandle = new IntPtr(0);

        /// <summary>
        /// VID and PID are searched for as text inside device instance ids, while uVID and uPID
        /// carry the same numbers for the CP2110_DLL calls.
        /// </summary>
        const string VID = "10C4";

        private const string PID = "86B9";

        const ushort uVID = 0x10c4;	/* Vendor ID */
        
        const ushort uPID = 0x86B9;	/* Product ID */

        /// <summary>
        /// Created and started by Open, then stopped and cleared by CloseThreads.
        /// </summary>
        Thread receiveThread = null;

        bool disposed = false;
        /// <summary>
        /// Counts consecutive reads that returned no bytes; any data resets it to 0.
        /// </summary>
        int repCntRd0 = 0;

        private string PortName;
        private string Serial;

        /// <summary>
        /// Only stores the port name and the serial that Open uses to pick the device; nothing is
        /// opened here.
        /// </summary>
        public HidConnection(string PortName, string iSerial)
        {
            this.PortName = PortName;
            this.Serial = iSerial;
            Base.WriteLine(String.Format("Open HID Connection to " + PortName));
        }

        // required for PortList
        private static string GetSerial(string InstanceId)
        { 
            // Returns the text after the last backslash. With no backslash, LastIndexOf gives -1
            // and the whole id is returned; example: A\B\C gives C.
            int v =  InstanceId.LastIndexOf('\\');
            return InstanceId.Substring(v + 1);
        }

        // Keep all import and export symetrical !!
        public static void GetHidDeviceList(BindingSource bsDeviceList)
        {
            int i=0;

            // Each matching port becomes a PortList named HID0, HID1, ... in AvailablePorts order,
            // and PortList parses those digits back into its portNumber. i is incremented before
            // the PortList constructor runs, so a constructor exception leaves a gap in the
            // numbering.
            foreach (PortDescription pd in PortManager.AvailablePorts)
            {
                // Matching is by substring: the instance id must contain 10C4 and either 86B9 or
                // EA80 anywhere in the id.
                if(pd.InstanceId.IndexOf(VID) >=0 && (pd.InstanceId.IndexOf(PID)>=0 || pd.InstanceId.IndexOf("EA80") >=0) )
                {
                    try
                    {
                        PortList p = new PortList(String.Format("HID{0:D}", i++), GetSerial(pd.InstanceId), pd);
                        bsDeviceList.Add(p);
                    }
                    catch (Exception e)
                    {
                        Base.WriteLine("Exception: " + e);
                    }
                }
            }
        }
        
        // Keep all import and export symetrical !!
        public static void GetHidDeviceList1(BindingSource bsDeviceList)
        {
            // Diagnostic listing: asks CP2110_DLL for devices with product id 0xEA80 only and
            // writes the device count and each device's strings to the log.
            ushort VID_HID_ENG = 0x10C4; //Vendor ID looked up in .inf file
            ushort PID_HID_ENG = 0xEA80; //Product ID looked up in .inf file

            //returned values from the library functions
            byte ver1 = 0;
            byte ver2 = 0;
            int verInt = 0;

            //used to iterate through each device
            StringBuilder deviceString = new StringBuilder(256);
            IntPtr deviceHandle = new IntPtr(0);
            UInt32 PortNum = 0;
            string manufacturer = "";
            string product = "";
            string serial = "";
            string path = "";

            Base.WriteLine("GetHidDeviceList ---------------------------------------------");
            try
            {
                //This is used to display the version of the .dll being used
                if (CP2110_DLL.HidUart_GetLibraryVersion(ref ver1, ref ver2, ref verInt) == CP2110_DLL.HID_UART_SUCCESS)
                {
                    //Get the number of devices of interest currently plugged in, these are being differentiated based on their associated
                    //vendor and product numbers
                    if (CP2110_DLL.HidUart_GetNumDevices(ref PortNum, VID_HID_ENG, PID_HID_ENG) == CP2110_DLL.HID_UART_SUCCESS)
                    {
                        // The option numbers passed to HidUart_GetString below (4, 5, 6, 3) are
                        // the ones this method labels serial, manufacturer, product and path; Open
                        // uses option 4 in the same way to match the serial.
                        Base.WriteLine("HidDevices " + PortNum);
                        // each position in the array of strings contains device attribute information, for each device plugged in
                        //0th position is the serial number
                        // first position -> Manufacturer
                        // second position -> product
                        //third position -> index
                        //4th position -> path
                        for (UInt32 i = 0; i < PortNum; i++)
                        {
                            // deviceString is reused for every query, and a value is taken and
                            // logged only when its call succeeds, so after a failed call the local
                            // keeps the previous device's value. An exception for one device is
                            // logged, and the loop moves on.
                            try
                            {
                                if (CP2110_DLL.HidUart_GetString(i, VID_HID_ENG, PID_HID_ENG, deviceString, 4) == CP2110_DLL.HID_UART_SUCCESS)
                                {
                                    serial = deviceString.ToString();
                                    Base.WriteLine("serial:       " + serial);
                                }
                                if (CP2110_DLL.HidUart_GetString(i, VID_HID_ENG, PID_HID_ENG, deviceString, 5) == CP2110_DLL.HID_UART_SUCCESS)
                                {
                                    manufacturer = deviceString.ToString();
                                    Base.WriteLine("manufacturer: " + manufacturer);
                                }
                                if (CP2110_DLL.HidUart_GetString(i, VID_HID_ENG, PID_HID_ENG, deviceString, 6) == CP2110_DLL.HID_UART_SUCCESS)
                                {
                                    product = deviceString.ToString();
                                    Base.WriteLine("product:      " + product);
                                }
                                if (CP2110_DLL.HidUart_GetString(i, VID_HID_ENG, PID_HID_ENG, deviceString, 3) == CP2110_DLL.HID_UART_SUCCESS)
                                {
                                    path = deviceString.ToString();
                                    Base.WriteLine("path:         " + path);
                                }
                            }
                            catch (Exception e)
                            {
                                Base.WriteLine("Exception: " + e);
                            }
                        }
                    }
                }


            }
            catch (Exception e)
            {
                Base.WriteLine("Exception: " + e);
            }
        }

        // Public implementation of Dispose pattern callable by consumers.
        public override void Dispose()
        {
            // Same effect as Close: both run Dispose(true).
            Dispose(true);
        }
        public override void Open()
        {
            int status;

            // an open after a close may be closed again
            disposed = false;

 
            // PortName is expected as a three-character prefix followed by digits, optionally
            // ending at ':'; "HID2" or "HID2:x" both give PortNumber 2. A non-numeric part makes
            // Int16.Parse throw FormatException.
            String strPort = PortName.Substring(3);
            int i;

            for (i = 0; i < strPort.Length; i++)
            {
                if (strPort[i] == ':') break;
            }

            PortNumber = (UInt32)Int16.Parse(strPort.Substring(0, i));


            UInt32 dwNumDevices = 0;
            ushort productId = 0;
            StringBuilder deviceString = new StringBuilder(256);

            // The device is chosen by its serial string (option 4), not by PortNumber. Devices
            // with product id 0x86B9 are searched first, then those with 0xEA80. The first serial
            // match is opened, and if that open fails an IOException is thrown at once without
            // trying further devices.
            productId = uPID;
            status = CP2110_DLL.HidUart_GetNumDevices(ref dwNumDevices, uVID, productId);
            for (UInt32 j = 0; j < dwNumDevices; j++)
            {
                if (CP2110_DLL.HidUart_GetString(j, uVID, productId, deviceString, 4) == CP2110_DLL.HID_UART_SUCCESS && Serial.Equals(deviceString.ToString()))
                {
                    if (CP2110_DLL.HidUart_Open(ref PortHandle, j, uVID, productId) == CP2110_DLL.HID_UART_SUCCESS)
                    {
                        Base.WriteLine(PortName + "OPEN --> ");
                        // The receiver thread starts only after a successful open, so it begins
                        // with a valid PortHandle. UART settings are not set here; SetBaudrate
                        // sets them.
                        receiveThread = new Thread(this.Receiver);
                        receiveThread.Start();
                        return;
                    }
                    else
                    {
                        throw new System.IO.IOException();
                    }
                }
            }
            productId = 0xEA80;
            status = CP2110_DLL.HidUart_GetNumDevices(ref dwNumDevices, uVID, productId);
            for (UInt32 j = 0; j < dwNumDevices; j++)
            {
                if (CP2110_DLL.HidUart_GetString(j, uVID, productId, deviceString, 4) == CP2110_DLL.HID_UART_SUCCESS && Serial.Equals(deviceString.ToString()))
                {
                    if (CP2110_DLL.HidUart_Open(ref PortHandle, j, uVID, productId) == CP2110_DLL.HID_UART_SUCCESS)
                    {
                        Base.WriteLine(PortName + "OPEN --> ");
                        receiveThread = new Thread(this.Receiver);
                        receiveThread.Start();
                        return;
                    }
                    else
                    {
                        throw new System.IO.IOException();
                    }
                }
            }


            // No device with the wanted serial was found under either product id.
            throw new System.IO.IOException();
        }
 
        /// <summary>
        /// After the first call, later Close or Dispose calls do nothing until Open runs again.
        /// </summary>
        public override void Close()
        {
            Dispose(true);
        }


        public override void SetBaudrate(UInt32 iBaudRate)
        {
            // These start values are overwritten when HidUart_GetUartConfig succeeds, so the new
            // configuration keeps the device's data bits, parity, stop bits and flow control and
            // changes only the baud rate. Call this after Open, since it uses PortHandle.
            UInt32 baudRate = 0;
            byte dataBits = 8;
            byte parity = 0;
            byte StopBits = 2;
            byte flowControl = 0;

            int status = CP2110_DLL.HidUart_GetUartConfig(PortHandle, ref baudRate, ref dataBits, ref parity, ref StopBits, ref flowControl);
            Base.WriteLine("baudrate : " + baudRate + " --> " + iBaudRate);
            status = CP2110_DLL.HidUart_SetUartConfig(PortHandle, iBaudRate, dataBits, parity, StopBits, flowControl);

            UInt32 readTimeout = 1000;
            UInt32 writeTimeout = 1000;

            // The current timeouts are read only for the log line; they are then set to 10 for
            // reads and 20 for writes. With the short read timeout, a read on an idle line can
            // return with zero bytes, which is what advances Receiver's empty-read counter.
            status = CP2110_DLL.HidUart_GetTimeouts(PortHandle, ref readTimeout, ref writeTimeout);
            Base.WriteLine("TimeOut : " + readTimeout + " --> " + writeTimeout);

            status = CP2110_DLL.HidUart_SetTimeouts(PortHandle, 10, 20);
        }
        

        public override void Transmit(Byte[] b)
        {
            // The write length comes from b[0], the frame's own length byte, so b must be a frame
            // prepared by Connection.Transmit(Order). Flag reports the result of this write only.
            UInt32 BytesToWrite = b[0];
            uint BytesWritten = 0;
            int Status = 0;

            Status = CP2110_DLL.HidUart_Write(PortHandle, b, BytesToWrite, ref BytesWritten);

            if (Status != CP2110_DLL.HID_UART_SUCCESS)
            {
                Base.WriteLine(String.Format("USB Transmit ERROR {0}", Status));
                {
                    Flag = Connection.CON_WRITE_ERROR;
                }
            }
            else
                Flag = 0;
        }

        private void CloseThreads()
        {
            // Abort raises ThreadAbortException inside Receiver, which does not catch it, so its
            // loop ends; Join waits for that to happen before the caller closes the handle.
            if (receiveThread != null)
            {
                if (receiveThread.IsAlive)
                {
                    receiveThread.Abort();
                    if (Base.DebugMode) Base.WriteLine("warten auf ende von receiver");
                    receiveThread.Join();
                    if (Base.DebugMode) Base.WriteLine("receiver has finished");
                }
                receiveThread = null;
            }
        }
        // Private implementation of Dispose pattern.
        private void Dispose(bool disposing)
        {
            int Status;

            // Runs once per Open, because Open clears disposed. The receiver is stopped before
            // HidUart_Close, so no read is running on the handle being closed.
            if (!disposed && disposing != false)
            {
                if (PortNumber >= 0)
                {
                    CloseThreads();

                    Status = CP2110_DLL.HidUart_Close(PortHandle);

                    if (Base.DebugMode)
                        Base.WriteLine("CP2110_DLL.HidUart_Close --> " + Status);

                    // Handle and PortNumber return to their closed values only when the close
                    // succeeds. disposed is set either way, so a failed close is not repeated by a
                    // later Close.
                    if (Status == CP2110_DLL.HID_UART_SUCCESS)
                    {
                        PortHandle = new IntPtr(0);
                        PortNumber = uint.MaxValue;
                    }
                }
                disposed = true;
            }
        }

        public override void Receiver()
        {
            int Status;
            uint BytesToRead = 0;
            uint BytesRd = 0;

            try
            {
                // Holds one read. At most RXBUFLEN - RxLen bytes are requested so that the copy
                // into RxBuf stays within RXBUFLEN; example: RxLen 390 allows 10 more bytes.
                byte[] BufRead = new byte[RXBUFLEN];

                int i;

                while (true)
                {
                    BytesToRead = (uint)(RXBUFLEN - RxLen);
                    Status = CP2110_DLL.HidUart_Read(PortHandle, BufRead, BytesToRead, ref BytesRd);

                    // A buffer that filled to RXBUFLEN without yielding a frame is dropped here,
                    // after the read, and the new bytes then start at index 0.
                    if (RxLen >= RXBUFLEN) RxLen = 0;

                    if (BytesRd > 0)
                    {
                        repCntRd0 = 0;
                        for (i = 0; i < BytesRd; i++)
                            RxBuf[RxLen + i] = BufRead[i];
                        RxLen += (int)BytesRd;

                        // NewBytesReceived runs on this thread and removes complete frames from
                        // RxBuf before the next read starts.
                        Connection.NewBytesReceived();
                    }
                    else
                    {
                        // After six empty reads in a row, a partly received frame is thrown away
                        // so that a cut-off frame cannot stay at the front of the buffer, and the
                        // count starts again.
                        if (++repCntRd0 > 5) // Mehr als 5 Fehlversuche in folge ? RxLen-Puffer leeren
                        {
                            repCntRd0 = 0;
                            if (RxLen > 0)
                            {
                                RxLen = 0;
                                if (Base.DebugMode) Base.WriteLine("RxLen --> 0");
                            }
                        }
                    }
               }
            }
            catch (ObjectDisposedException)
            {
                // Logs the buffer length when the handle turns out to be disposed, then aborts and
                // clears this thread.
                Base.WriteLine(String.Format("ObjectDisposedException {0}", Connection.RxLen));
                if (receiveThread != null)
                {
                    receiveThread.Abort();
                    receiveThread = null;
                }
            }

        }
    }
}
