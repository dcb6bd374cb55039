using System;
using System.IO.Ports;
using System.Threading;

namespace Ralvorix.IO
{
	/// <summary>
	/// Link over a serial port; one receiver thread per open connection reads the port.
	/// </summary>
	public class ComConnection : Connection
	{
		private SerialPort Port = null;

		Thread receiveThread = null;

		bool disposed = false;
		int repCntRd0 = 0;

		private string PortName;

		public ComConnection(string PortName)
		{
			this.PortName = PortName;
			Base.WriteLine(String.Format("Open COM Connection to " + PortName));
		}

		/**************************************
		* Oeffnet den COM-Port und richtet
		* Empfang und Sendung ein
		**************************************/
		public override void Open()
		{
			Port = new SerialPort(PortName, 38400, Parity.None, 8, StopBits.One);
			Port.ReadTimeout = 100;
			Port.Open();

			receiveThread = new Thread(this.Receiver);
			receiveThread.Start();
		}

		public override void Close()
		{
			Dispose();
		}

		public override void Dispose()
		{
			// Runs once; later Close or Dispose calls do nothing.
			if (!disposed)
			{
				if (receiveThread != null)
				{
					if (receiveThread.IsAlive)
					{
						receiveThread.Abort();
						receiveThread.Join();
					}
					receiveThread = null;
				}
				if (Port != null) Port.Close();
				disposed = true;
			}
		}

		public override void SetBaudrate(UInt32 iBaudRate)
		{
			Port.BaudRate = (int)iBaudRate;
		}

		public override void Transmit(Byte[] b)
		{
			// First byte of the frame is its length, so exactly that many bytes are written.
			try
			{
				Port.Write(b, 0, b[0]);
				Flag = 0;
			}
			catch (Exception e)
			{
				Base.WriteLine(String.Format("COM Transmit ERROR {0}", e.Message));
				Flag = Connection.CON_WRITE_ERROR;
			}
		}

		/// <summary>
		/// Reads at most the free space of the shared RxBuf, appends it and lets NewBytesReceived
		/// parse; a read timeout counts as an empty read.
		/// </summary>
		public override void Receiver()
		{
			byte[] BufRead = new byte[RXBUFLEN];
			int i, BytesRd;

			while (true)
			{
				try
				{
					BytesRd = Port.Read(BufRead, 0, RXBUFLEN - RxLen);
				}
				catch (TimeoutException)
				{
					BytesRd = 0;
				}
				catch (Exception e)
				{
					if (e is ThreadAbortException) throw;
					Base.WriteLine("COM Receiver " + e.Message);
					return;
				}

				if (RxLen >= RXBUFLEN) RxLen = 0;

				if (BytesRd > 0)
				{
					repCntRd0 = 0;
					for (i = 0; i < BytesRd; i++)
						RxBuf[RxLen + i] = BufRead[i];
					RxLen += BytesRd;

					Connection.NewBytesReceived();
				}
				else
				{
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
}
