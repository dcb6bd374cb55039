/*
 * Abstract base for a byte link that sends and receives frames laid out as a length byte, a CRC-8
 * byte, a request id, then the rest of the frame. Transmit(Order) fills in the length and CRC
 * bytes and hands the frame to the subclass's Transmit(byte[]). Subclass receive threads append
 * raw bytes to RxBuf and call NewBytesReceived, which resynchronises on a valid frame, strips each
 * complete frame from the front and passes it to every registered ReadHandler. RxBuf, RxLen and
 * the handler list are static, so all instances share one receive buffer and one set of handlers.
 * calctable must run before any frame is sent or checked, because CalcCRC reads CRC8_Table.
 */
using System;
using System.Collections.Generic;

namespace Ralvorix.IO
{
    public abstract class Connection : IDisposable
    {

		public const int RXBUFLEN = 400;

		/// <summary>
		/// CRC-8 of every byte value, indexed by that byte; filled by calctable and read by
		/// CalcCRC.
		/// </summary>
		static byte[] CRC8_Table = new byte[0x100];

        /// <summary>
        /// Outcome of the last subclass Transmit(byte[]): CON_WRITE_ERROR after a failed write, 0
        /// after a successful one.
        /// </summary>
        public int Flag = 0;
        public Queue<Order> RxQueue = new Queue<Order>();
        /// <summary>
        /// Static, so the receive threads of every connection append to this one buffer; RxLen
        /// counts its valid bytes from index 0.
        /// </summary>
        public static byte[] RxBuf = new byte[RXBUFLEN + 1];
        public static int RxLen = 0;
        public byte[] TxBuf = new byte[TXBUFLEN];
        public int TxLen = 0;
        public bool isClosing = false;

        public abstract void Open();
        public abstract void SetBaudrate(UInt32 iBaudRate);
        public abstract void Close();
        public abstract void Dispose();

        public const int CON_SUCCESS = 0;
        public const int CON_OPEN_ERROR = 1;
        public const int CON_READ_ERROR = 2;
        public const int CON_WRITE_ERROR = 3;

		private const int TXBUFLEN  = 400;

		public const byte FIRST_ID = 101;
		public const byte LAST_ID  = 118;

		// Aktueller reservierter Zeitslot
		public const byte SECCLOCK = 3;

		public abstract void Transmit(byte[] b);

        public abstract void Receiver();

		/// <summary>
		/// Fills CRC8_Table with CalcSMBUS of each of the 256 byte values; CalcCRC gives meaningful
		/// results only after this has run once.
		/// </summary>
		public static void calctable()
		{
			for (int i = 0; i <= 0xFF; i++) CRC8_Table[i] = CalcSMBUS((byte)i);
		}

		// Berechnung des 8-Bit CRC-Wertes von byte x
		static byte CalcSMBUS(byte x)
		{
			byte crc8;
			int tmp;

			tmp = x;
			// Eight shift steps with polynomial 0x107 (x^8+x^2+x+1); XORing the 0x100 bit as well
			// clears the bit shifted out of the byte. Example x = 1: seven shifts give 0x80, and
			// the eighth gives 0x100 ^ 0x107 = 0x07.
			for (crc8 = 0; crc8 < 8; crc8++)
			{
				int pos_msb = tmp & 0x80;
				tmp <<= 1;
				if (pos_msb != 0)
					tmp ^= 0x107;
			}
			return (byte)(tmp & 0xFF);
		}

        // Berechnung der CRC-Pruefung des empfangenen Buffers ab der Position ix
        static byte CalcCRC(byte[] buf, int ix)
        {
            byte buflen;
            int i;
            // loesche CRC-Pruefung
            byte iChar = buf[ix + 1];
            // The CRC field is replaced by the fixed value 0x14 during the sum and put back
            // afterwards, so sender and receiver hash the same bytes whatever the CRC field holds.
            buf[ix + 1] = 0x14;

            // datalen = number of Bytes in Buffer
            buflen = buf[ix];
            int iSum = 0;
            // Table-driven CRC over buf[ix] bytes starting with the length byte itself, so the
            // length counts the whole frame, including the length and CRC bytes. The caller must
            // ensure that the whole frame lies inside buf.
            for (i = 0; i < buflen; i++)
                iSum = CRC8_Table[(byte)(iSum ^ buf[ix + i])];

            buf[ix + 1] = iChar;

            return (byte)(iSum & 0xff);
        }

        public void Transmit(Order o)
		{
			// The length is stored before the CRC is computed because CalcCRC reads the frame
			// length from Buf[0].
			o.Buf[0] = (byte)o.Len;
			o.Buf[1] = CalcCRC(o.Buf, 0);

			if (Base.DebugMode)
			{
				Base.s.Length = 0;
				// Debug hex dump of the outgoing frame, 32 bytes per line, each line starting with
				// "TX: ".
				for (int i = 0; i < o.Buf[0]; i++)
				{
					if (i % 32 == 0)
					{
						if (i > 0) Base.WriteLine(Base.s.ToString());
						Base.s.Length = 0;
						Base.s.Append("TX: ");
					}
					Base.s.Append(String.Format("{0:X}", o.Buf[i]).PadLeft(2, '0'));
					Base.s.Append(" ");
				}

				Base.WriteLine(Base.s.ToString());
			}
			// The subclass writes Buf[0] bytes, which is exactly the frame length set above.
			Transmit(o.Buf);
		}

		public delegate void ReadHandler(Order o);

		/// <summary>
		/// Static, so a handler added through any connection receives frames from every connection.
		/// AddRxHandler skips a delegate that is already listed, so adding the same handler twice
		/// has no effect.
		/// </summary>
		private static List<ReadHandler> RxHandlerList = new List<ReadHandler>();

		public void AddRxHandler(ReadHandler Handler)
		{
            if (!RxHandlerList.Contains(Handler)) RxHandlerList.Add(Handler);
		}

        // Existiert die angeforderte ID ?
		static bool isValidRequest(byte Request)
		{
			// Bit 7 is ignored, so an id is accepted with or without its high bit: 0xE5 masks to
			// 101 (FIRST_ID) and 0x83 masks to 3 (SECCLOCK).
			Request &= 0x7F;
			return (Request >= FIRST_ID && Request <= LAST_ID) || Request == SECCLOCK;

		}

		// Eine Sequenz von 0..n Nutzdaten Bytes ist empfangen worden
		public static void NewBytesReceived()
        {
            try
            {
                int i, j;
                // Needs at least three bytes (length, CRC, id) to test a start position, and the
                // CRC is only taken over a frame that is whole in the buffer. If none matches,
                // nothing is discarded and the buffer waits for more data.
                for (j = 0; RxLen - j >= 3; j++) // j ist der SYNC Index
                    if (RxBuf[j] >= 4 && j + RxBuf[j] <= RxLen && isValidRequest(RxBuf[j + 2]) && CalcCRC(RxBuf, j) == RxBuf[j + 1])
                    {
                        // A valid frame found at j > 0 means the j bytes before it are noise; they
                        // are logged in debug mode and shifted out so that the frame starts at
                        // index 0. Example: RxLen 10 with a match at j = 2 moves bytes 2..9 to
                        // 0..7, and RxLen becomes 8.
                        if (j > 0)
                        {
                            if (Base.DebugMode)
                            {
                                Base.s.Length = 0;
                                Base.s.Append("SY: ");
                                for (i = 0; i < j; i++)
                                    Base.s.Append(String.Format("{0:X}", RxBuf[i]).PadLeft(2, '0') + " ");
                                Base.WriteLine(Base.s.ToString());

                                Base.WriteLine(String.Format("SYNC --> RxLen/ix {0:D}/{1:D}", RxLen, j));
                            }

                            // kuertze den empfangenen Buffer 
                            for (i = 0; i < RxLen - j; i++)
                                RxBuf[i] = RxBuf[i + j];
                            RxLen -= j;
                        }
                        break;
                    }
                // debug
                while (RxLen >= RxBuf[0] && RxBuf[0] >= 3 && CalcCRC(RxBuf, 0) == RxBuf[1])
                {
                    // Frames are taken from index 0 for as long as a whole one with a matching CRC
                    // is present. Unlike the sync search, this check skips the id test and accepts
                    // a length of 3. The hex dump is written only for ids above 128.
                    if (Base.DebugMode && RxBuf[2] > 128)
                    {
                        Base.s.Length = 0;
                        for (i = 0; i < RxBuf[0]; i++)
                        {
                            if (i % 32 == 0)
                            {
                                if (i > 0) Base.WriteLine(Base.s.ToString());
                                Base.s.Length = 0;
                                Base.s.Append("RX: ");
                            }
                            Base.s.Append(String.Format("{0:X}", RxBuf[i]).PadLeft(2, '0'));
                            Base.s.Append(" ");
                        }

                        Base.WriteLine(Base.s.ToString());
                    }


                    // Each handler gets its own Order built by OrderPool.NewOrder from RxBuf,
                    // before the frame is removed below.
                    foreach (ReadHandler rh in RxHandlerList)
                    {
                        rh(OrderPool.NewOrder(RxBuf));
                    }
                    // Drops the delivered frame by shifting the remainder down. Example: RxLen 12
                    // with a 5-byte frame leaves 7 bytes at 0..6, and the loop checks them next.
                    i = RxBuf[0];
                    RxLen -= i;
                    for (j = 0; j < RxLen; j++)
                        RxBuf[j] = RxBuf[j + i];
                }
            }
            catch (Exception e)
            {
                // Exceptions are only logged; RxBuf and RxLen stay as they were at that point, and
                // the next call works on them again.
                Base.WriteLine("NewBytesReceived " + e);
            }
        }

        protected Connection()
		{
		}
    }
}
