using System;
using System.Text;
using System.Collections.Generic;

namespace Ralvorix.IO
{
	public class Order
	{
		private const int ORDERBUFLEN = 400;

		/// <summary>
		/// Message bytes; index 0 holds the message length.
		/// </summary>
		public byte[] Buf = new byte[ORDERBUFLEN];
		public byte[] Buf0 = new byte[ORDERBUFLEN];
		/// <summary>
		/// Next free index for the Add methods.
		/// </summary>
		public int Len = 0;

		public Order()
		{
			Len = Buf[0];
		}

		public Order(byte[] b)
		{
			// Copies b[0] bytes, so b[0] must not exceed the length of b.
			Array.Copy(b, Buf, b[0]);
		}

		public void Reset(byte request, byte HeadLen)
		{
			// Appends start right after the HeadLen-byte header.
			Len = HeadLen;
			Buf[0] = 0;	// Messlänge
			Buf[1] = 20;	// Owner
			Buf[2] = request;
			Buf[3] = 0;
		}

		public void Reset(byte[] b)
		{
			Array.Copy(b, Buf, b[0]);
		}

		public void AddByte(byte b)
		{
			Buf[Len++] = b;
		}

		public void AddWord(uint w)
		{
			// Low byte first: 0x1234 becomes 0x34, 0x12; higher bits are dropped.
			Buf[Len++] = (byte)(w & 0xff);
			w >>= 8;
			Buf[Len++] = (byte)(w & 0xff);
		}

		public void AddLong(uint l)
		{
			// Four bytes, low first: 0x12345678 becomes 78 56 34 12.
			Buf[Len++] = (byte)(l & 0xff);
			l >>= 8;
			Buf[Len++] = (byte)(l & 0xff);
			l >>= 8;
			Buf[Len++] = (byte)(l & 0xff);
			l >>= 8;
			Buf[Len++] = (byte)(l & 0xff);
		}


		public int getRxLen()
		{
			return Buf[0];
		}

		public byte GetByte(int ix)
		{
			return Buf[ix];
		}

		public UInt16 GetWord(int ix)
		{
			uint cw;
			cw = 0;
			// Reverses AddWord: Buf[ix]=0x34, Buf[ix+1]=0x12 gives 0x1234.
			cw = (cw << 8) | Buf[ix + 1];
			cw = (cw << 8) | Buf[ix];
			return (UInt16)cw;
		}

		public UInt32 GetLong(int ix)
		{
			uint cl;
			cl = 0;
			cl = (cl << 8) | Buf[ix + 3];
			cl = (cl << 8) | Buf[ix + 2];
			cl = (cl << 8) | Buf[ix + 1];
			cl = (cl << 8) | Buf[ix];
			return cl;
		}

		public string GetString(int ix, int len)
		{
			return (ASCIIEncoding.ASCII.GetString(Buf, ix, len));
		}

		public string GetStringIgnore0(int ix, int len)
		{	// liest String, \0 wird durch Leerzeichen ersetzt
			int i = 0;
			while (i < len)
			{
				// Building the copy in Buf0 leaves Buf unchanged; len must not exceed 400.
				if (Buf[ix + i] == 0)
					Buf0[i] = (byte)' ';
				else
					Buf0[i] = Buf[ix + i];
				i++;
			}
			return (ASCIIEncoding.ASCII.GetString(Buf0, 0, len));
		}
	}

	public static class OrderPool
	{
		/// <summary>
		/// Freed orders, reused oldest first.
		/// </summary>
		private static Queue<Order> op = new Queue<Order>();

		public static Order NewOrder(byte Request, byte HeadLen)
		{
			Order o = null;
			if (op.Count > 0)
				o = op.Dequeue();
			else
				o = new Order();
			// Only the header and Len are reset; older bytes stay in Buf until overwritten.
			o.Reset(Request, HeadLen);
			return o;
		}

		public static Order NewOrder(byte[] b)
		{
			Order o = null;
			if (op.Count > 0)
				o = op.Dequeue();
			else
				o = new Order();
			o.Reset(b);
			return o;
		}

		public static void FreeOrder(Order o)
		{
			// A later NewOrder can hand o out again, so the caller must stop using it.
			op.Enqueue(o);
		}
	}
}
