using System;
using System.IO;
using System.Text;

namespace Ralvorix.RBF
{
    /// <summary>
    /// RBF Writer class
    /// </summary>
    class RbfWriter
    {
        private FileStream fs;
        /// <summary>
        /// Scratch buffer shared by all writes, so one writer must not be used from two threads at
        /// once.
        /// </summary>
        byte[] buf = new byte[16];
        ASCIIEncoding enc = new ASCIIEncoding();

        public RbfWriter(FileStream fs)
        {
            this.fs = fs;
        }

        /// <summary>
        /// Write a byte to MiniBootloader file
        /// </summary>
        /// <param name="v">byte to write</param>
        public void writeByte(byte v)
        {
            buf[0] = v;
            fs.Write(buf, 0, 1);
        }

        /// <summary>
        /// Write a word to MiniBootloader file
        /// </summary>
        /// <param name="v">word to write</param>
        // big endian format
        public void writeWord(UInt16 v)
        {
            // The low byte goes to the higher offset, so 0x1234 is written as 12 34.
            buf[1] = (byte)(v & 0xff);
            v >>= 8;
            buf[0] = (byte)(v & 0xff);
            fs.Write(buf, 0, 2);
        }

        /// <summary>
        /// Write a 32-Bit long value to MiniBootloader file
        /// </summary>
        /// <param name="v">long to write</param>
        // big endian format
        public void writeLong(UInt32 v)
        {
            // Fills offsets 3 down to 0, so 0x12345678 is written as 12 34 56 78.
            buf[3] = (byte)(v & 0xff);
            v >>= 8;
            buf[2] = (byte)(v & 0xff);
            v >>= 8;
            buf[1] = (byte)(v & 0xff);
            v >>= 8;
            buf[0] = (byte)(v & 0xff);
            fs.Write(buf, 0, 4);
        }

        /// <summary>
        /// Write a string to MiniBootloader file
        /// </summary>
        /// <param name="s">string to write</param>
        public void writeString(string s)
        {
            // Characters outside ASCII are written as '?', one byte per character, with no length
            // prefix or terminator.
            byte[] bytes = enc.GetBytes(s);
            fs.Write(bytes, 0, bytes.Length);
        }
    }
}
