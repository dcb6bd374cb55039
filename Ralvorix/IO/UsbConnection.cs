using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ralvorix.IO;

namespace Ralvorix.IO
{
	/// <summary>
	/// Link through the USBXpress driver; one receiver thread per open connection polls the device.
	/// </summary>
	public class UsbConnection : Connection
	{
		private uint   PortNumber = uint.MaxValue;
		private IntPtr PortHandle = new IntPtr(0);

		Thread receiveThread = null;

		bool disposed = false;
		int repCntRd0 = 0;

		private string PortName;

		public UsbConnection(string PortName)
		{
			this.PortName = PortName;
			Base.WriteLine(String.Format("Open USB Connection to " + PortName));
		}
		
		
		// Keep all import and export symetrical !!
		public static void GetDeviceList(BindingSource bsDeviceList)
		{
			IntPtr PortHandle=new IntPtr(0);
			UInt32 PortNum;
			string PortName = "";
			string PortSerial = "";
			Byte[] SerialBuffer = new byte[SiUSBXp.SI_MAX_DEVICE_STRLEN];
			Byte[] DescBuffer = new byte[SiUSBXp.SI_MAX_DEVICE_STRLEN];
			int i;

			if (SiUSBXp.SI_GetNumDevices(out PortNum) == SiUSBXp.SI_SUCCESS)
			{
				for(UInt32 ix = 0; ix < PortNum; ix++)
				{
					PortSerial = PortName = "";
					if (SiUSBXp.SI_GetProductString(ix, SerialBuffer, SiUSBXp.SI_RETURN_SERIAL_NUMBER) == SiUSBXp.SI_SUCCESS)
					{
						// Driver strings are NUL-terminated; at most 255 characters are taken.
						for (i = 0; i < 255; i++)
							if (SerialBuffer[i] == 0) break;

						PortSerial = System.Text.Encoding.ASCII.GetString(SerialBuffer, 0, i);
					}

					if (SiUSBXp.SI_GetProductString(ix, DescBuffer, SiUSBXp.SI_RETURN_DESCRIPTION) == SiUSBXp.SI_SUCCESS)
					{
						for (i = 0; i < 255; i++)
							if (DescBuffer[i] == 0) break;

						PortName = System.Text.Encoding.ASCII.GetString(DescBuffer, 0, i);
					}
					// If a product-string call fails, the value stays empty; without a serial the
					// device is not listed.
					PortDescription pd = PortManager.GetUsbDevice(PortSerial);
					if (pd != null)
					{
						bsDeviceList.Add(new PortList(String.Format("USB{0:D}", ix), PortManager.GetFriendlyUsbName(PortSerial), pd));
					}
				}
			}
		}

		private void CloseThreads()
		{
			if (receiveThread != null)
			{
				if (receiveThread.IsAlive)
				{
					receiveThread.Abort();
					if (Base.DebugMode) Base.WriteLine("warten auf ende von receiver");
					receiveThread.Join();
					if (Base.DebugMode)	Base.WriteLine("receiver has finished");
				}
				receiveThread = null;
			}
		}

		// Public implementation of Dispose pattern callable by consumers.
		public override void Dispose()
		{
			Dispose(true);
		}
		/**************************************
		* Oeffnet den USB-Port und richtet
		* Empfang und Sendung ein
		**************************************/
		public override void Open()
		{
			int Status;

			UInt32 EventMask = 0;
			UInt32 Queue = 0;

			byte ModemStat = 0;

			// an open after a close may be closed again
			disposed = false;

            // Accepts "USB<n>" optionally followed by ":..."; only the digits before the colon
            // form the device index.
            String strPort = PortName.Substring(3);
            int i;
 
            for(i = 0; i < strPort.Length; i++)
            {
                if(strPort[i] == ':') break;
            }

            PortNumber = (UInt32)Int16.Parse(strPort.Substring(0, i));

            Status = SiUSBXp.SI_Open(PortNumber, ref PortHandle);
			if (Status == SiUSBXp.SI_SUCCESS)
			{
				// Configure Flow Control
				// RTS / CTS  The CTS line is required to be enabled to guarantee that the frames are
				// not lost.If the peer machine does not have CTS asserted, the transmit will be delayed,
				// which will cause a timeout, resulting in the TxStatus field to be set to
				// SiUSBXp.SI_USBXPRESS_TX_TIMEOUT. When setting up a new system, it is
				// recommended that RTS/CTS are used initially, at least during testing. 
				Status = SiUSBXp.SI_SetFlowControl(PortHandle, 0, 1, 1, 0, 0, 0);
				Status = SiUSBXp.SI_CheckRXQueue(PortHandle, ref EventMask, ref Queue);
				Status = SiUSBXp.SI_FlushBuffers(PortHandle, 1, 1);
				Status = SiUSBXp.SI_GetModemStatus(PortHandle, ref ModemStat);
				Status = SiUSBXp.SI_SetBaudRate(PortHandle, 38400);
				Status = SiUSBXp.SI_SetTimeouts(0, 1000);

				receiveThread = new Thread(this.Receiver);
				receiveThread.Start();

			}
			else
			{
				throw new System.IO.IOException();
			}
		}

		public override void Close()
		{
			Dispose(true);
		}


		public override void SetBaudrate(UInt32 iBaudRate)
		{
			int Status = SiUSBXp.SI_SetBaudRate(PortHandle, iBaudRate);
			if (Status != SiUSBXp.SI_SUCCESS) throw new System.IO.IOException();
		}

		public override void Transmit(Byte[] b)
		{
			uint EventMask = 0;
			uint Queue = 0;
			// First byte of the frame is its length, so exactly that many bytes are written.
			UInt32 BytesToWrite = b[0];
			uint BytesWritten = 0;
			int Status = 0;

			Status = SiUSBXp.SI_CheckRXQueue(PortHandle, ref EventMask, ref Queue);
			// Pending receive events are flushed before each write, which also drops any unread
			// input.
			if (EventMask != 0)
			{
				Status = SiUSBXp.SI_FlushBuffers(PortHandle, 1, 1);
				Status = SiUSBXp.SI_CheckRXQueue(PortHandle, ref EventMask, ref Queue);
				if (Base.DebugMode)
					Base.WriteLine("UsbCheckB" + EventMask + "   " + Queue);
			}

			Status = SiUSBXp.SI_Write(PortHandle, b, BytesToWrite, ref BytesWritten, 0);

			if (Status != SiUSBXp.SI_SUCCESS)
			{
                Base.WriteLine(String.Format("USB Transmit ERROR {0}", Status));
				{
					Flag = Connection.CON_WRITE_ERROR;
				}
			}
			else
				Flag = 0;
		}

		// Private implementation of Dispose pattern.
		private void Dispose(bool disposing)
		{
			int Status;

			// Runs once per Open; later Close or Dispose calls do nothing even if SI_Close failed.
			if (!disposed && disposing!= false)
			{
				// PortNumber is unsigned, so this test is always true.
				if (PortNumber >= 0)
				{
					CloseThreads();

					Status = SiUSBXp.SI_Close(PortHandle);

					if (Base.DebugMode)
						Base.WriteLine("SiUSBXp.SI_Close --> " + Status);

					if (Status == SiUSBXp.SI_SUCCESS)
					{
						PortHandle = new IntPtr(0);
						PortNumber = uint.MaxValue;
					}
				}
				disposed = true;
			}
		}

		/// <summary>
		/// Polling loop that runs until the thread is aborted. Reads at most the free space of the
		/// shared RxBuf, appends it and lets NewBytesReceived parse.
		/// </summary>
		public override void Receiver()
		{
			uint BytesToRead = 0;
			int Status;
			uint BytesRd = 0;
			uint Queue = 0;
			uint EventMask = 0;

			try
			{
				byte[] BufRead = new byte[RXBUFLEN];

				int i;

				while (true)
				{
					Status = SiUSBXp.SI_CheckRXQueue(PortHandle, ref EventMask, ref Queue);

					if (EventMask != 0)
					{
						BytesToRead = (uint)(RXBUFLEN - RxLen);
						Status = SiUSBXp.SI_Read(PortHandle, BufRead, BytesToRead, ref BytesRd, 0);

						// Overflow guard: a full buffer is thrown away rather than grown.
						if (RxLen >= RXBUFLEN) RxLen = 0;

						if (BytesRd > 0)
						{
							repCntRd0 = 0;
							for (i = 0; i < BytesRd; i++)
								RxBuf[RxLen + i] = BufRead[i];
							RxLen += (int)BytesRd;

							Connection.NewBytesReceived();
						}
						else
						{
							// Six empty reads in a row discard a partial packet so a broken frame
							// cannot block the stream.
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
			}
			catch (ObjectDisposedException)
			{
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
