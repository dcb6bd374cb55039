using System;
using System.Text;

namespace Ralvorix.RBF
{
    /// <summary>
    /// RBF Reader class
    /// </summary>
    class RbfReader
    {
        private BootFormat bf;
        byte[] buf = new byte[16];

        public RbfReader(BootFormat ibf)
        {
            bf = ibf;
            // Every new reader starts at the beginning of the shared buffer and resets any
            // position left by an earlier reader.
            bf.RbfIX = 0;
        }

        // copy out from RbfBuf
        void Read(byte[] buf, int ix, int len)
        {
            // A new array here is local only; the caller's buffer is not resized, so callers must
            // pass one of at least ix+len bytes.
            if (buf.Length < len) buf = new byte[len];
            for (int i = 0; i < len; i++)
            {
                // Advances the shared position in BootFormat, so reads run in file order.
                buf[i + ix] = bf.RbfBuf[bf.RbfIX++];
            }
        }

        /// <summary>
        /// Read a word from MiniBootloader file
        /// </summary>
        /// <returns>word of a Mini Boot record</returns>
        // big endian format
        public UInt16 readWord()
        {
            Read(buf, 0, 2);
            // Big endian: bytes 12 34 give 0x1234.
            int wert = (buf[0] << 8) | (buf[1]);
            return ((ushort)wert);
        }

        /// <summary>
        /// Read a 32-Bit long from MiniBootloader file
        /// </summary>
        /// <returns>32-Bit long</returns>
        // big endian format
        public UInt32 readLong()
        {
            Read(buf, 0, 4);
            // Shifted through a signed int; the cast back to uint restores values with the top bit
            // set, e.g. 80 00 00 01 gives 0x80000001.
            int wert = (buf[0]);
            wert = (wert << 8) | (buf[1]);
            wert = (wert << 8) | (buf[2]);
            wert = (wert << 8) | (buf[3]);
            return ((uint)wert);
        }

        /// <summary>
        /// Read a string with variable length from MiniBootloader file
        /// </summary>
        /// <param name="len">length of the string</param>
        /// <returns>string from RBF file</returns>
        public string readString(int len)
        {
            // Grows the buffer before Read, since Read cannot grow it for the caller.
            if (buf.Length < len) buf = new byte[len];
            Read(buf, 0, len);
            // Math.Max keeps a negative length from reaching GetString.
            return (System.Text.Encoding.ASCII.GetString(buf, 0, Math.Max(len, 0)));
        }

        /// <summary>
        /// Read a chunk record of 2+length bytes from MiniBootloader file
        /// </summary>
        public void readChunk()
        {
            // Skips the chunk body without reading it; the two-byte length itself is consumed by
            // readWord.
            UInt16 len = readWord();
            for (int i = 0; i < len; i++) bf.RbfIX++;
        }
    }
}
