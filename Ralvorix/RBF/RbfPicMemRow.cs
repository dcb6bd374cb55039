using System;
using Ralvorix.IO;

namespace Ralvorix.RBF
{
    public class RbfPicMemRow
    {
        //typ defs for initialisation
        public const int TYP_PROGRAM = 0;
        public const int TYP_EEPROM = 1;
        public const int TYP_CONFIG = 2;
        /// <summary>
        /// Row sizes count words; each row holds twice that many data entries, indexed by address
        /// offset.
        /// </summary>
        public const int PM30F_ROW_SIZE = 32;
        public const int EE30F_ROW_SIZE = 16;
        public const int CM30F_ROW_SIZE = 8;
        public const int PM_SIZE = 512;
        public const int EE_SIZE = 32;
        public const int CM_SIZE = 1;

        /// <summary>
        /// data member of row
        /// </summary>
        public ushort[] m_Data;
        public ushort[] m_Mask;
        /// <summary>
        /// type of row
        /// </summary>
        public int m_Typ;
        /// <summary>
        /// row number
        /// </summary>
        public uint m_RowNumber;
        /// <summary>
        /// size of this row
        /// </summary>
        public uint m_RowSize;
        /// <summary>
        /// ROW address in MEMORY
        /// </summary>
        public uint m_Address;
        /// <summary>
        /// flag that row is empty
        /// </summary>
        public bool m_Empty;
        /// <summary>
        /// flag that mask data of row is empty
        /// </summary>
        public bool s_Empty;

        /// <summary>
        /// constructor, builds a new data row
        /// </summary>
        /// <param name="eTyp">TYP_PROGRAM TYP_EEPROM TYP_CONFIG</param>
        /// <param name="StartAddr">address of begin of flash memory</param>
        /// <param name="RowNumber">logical row number of this row</param>
        public RbfPicMemRow(int eTyp, uint StartAddr, uint RowNumber)
        {
            m_Empty = true;
            s_Empty = true;
            m_Typ = eTyp;
            m_RowNumber = RowNumber;
            m_RowSize = 0;

            switch (m_Typ)
            {
                case TYP_PROGRAM:
                    m_RowSize = PM30F_ROW_SIZE;
                    // Arrays hold RowSize*2 entries because addresses step by two per row size
                    // unit; 32 gives 64 entries.
                    m_Data = new ushort[m_RowSize * 2];
                    m_Mask = new ushort[m_RowSize * 2];
                    // Program row 3 at start 0x100 begins at 0x100 + 3*32*2 = 0x1C0.
                    m_Address = StartAddr + (RowNumber * m_RowSize * 2);
                    break;

                case TYP_EEPROM:
                    m_RowSize = EE30F_ROW_SIZE;
                    m_Data = new ushort[m_RowSize * 2];
                    m_Mask = new ushort[m_RowSize * 2];
                    m_Address = StartAddr + (RowNumber * m_RowSize * 2);
                    break;

                case TYP_CONFIG:
                    m_RowSize = CM30F_ROW_SIZE;
                    m_Data = new ushort[m_RowSize * 2];
                    m_Mask = new ushort[m_RowSize * 2];
                    // Config rows are only 2 addresses apart even though each holds 16 entries, so
                    // neighbouring config rows overlap in address range.
                    m_Address = StartAddr + (RowNumber * 2);
                    break;
            }
            if (m_RowSize > 0 && Base.DebugMode)
                Base.WriteLine(RowNumber.ToString().PadLeft(4, '0') + '/' + m_Data.Length.ToString().PadLeft(2, '0') + ':' +
                    m_Address.ToString("X").PadLeft(6, '0') + ".." + (m_Address + m_RowSize * 2 - 2).ToString("X").PadLeft(6, '0'));

            // Unwritten data reads as 0xFFFF, the erased value; the mask is left at zero.
            for (int i = 0; i < (m_RowSize << 1); i++) m_Data[i] = 0xFFFF;
        }

        /// <summary>
        /// Check if row is empty aka does not contain any valid data element
        /// </summary>
        public bool isEmpty()
        {
            return (m_Empty);
        }

        /// <summary>
        /// Check if row contains mask data
        /// </summary>
        /// <returns>true if mask data was inserted</returns>
        public bool hasSaveData()
        {
            return (s_Empty == false);
        }

        /// <summary>
        /// convert data into Byte swaped word from row
        /// </summary>
        /// <param name="ix">index in data field</param>
        public ushort getWord(int ix)
        {
            // Swaps the bytes of the stored word, e.g. 0x1234 becomes 0x3412; the upper bits of
            // the shift are cut off by the final cast.
            uint retval = (uint)m_Data[ix] << 8;
            retval = (uint)(retval | ((m_Data[ix] >> 8) & 0xFF));
            return ((ushort)retval);
        }

        /// <summary>
        /// insert one value at given address into a memory row
        /// </summary>
        /// <param name="Addr">memory address</param>
        /// <param name="val">value</param>
        /// <returns>true if value inserted into row</returns>
        public Boolean Insert(UInt32 Addr, UInt32 val)
        {
            if (Addr < m_Address) return (false);

            // Accepts offsets 0..RowSize*2-1, matching the array length, so the index below stays
            // in range.
            if ((m_Typ == TYP_PROGRAM) && (Addr >= m_Address + m_RowSize * 2)) return (false);
            if ((m_Typ == TYP_EEPROM) && (Addr >= m_Address + m_RowSize * 2)) return (false);
            if ((m_Typ == TYP_CONFIG) && (Addr >= m_Address + m_RowSize * 2)) return (false);

            // Only the low 16 bits of val are kept.
            m_Data[Addr - m_Address] = (UInt16)val;
            m_Empty = false;

            return (true);
        }

        /// <summary>
        /// convert mask into Byte swaped word from row
        /// </summary>
        /// <param name="ix">index in mask field</param>
        public ushort getWordS(int ix)
        {
            uint retval = (uint)m_Mask[ix] << 8;
            retval = (uint)(retval | ((m_Mask[ix] >> 8) & 0xFF));
            return ((ushort)retval);
        }
        /// <summary>
        /// insert one mask value at given address into an EEPROM row
        /// </summary>
        /// <param name="Addr">memory address</param>
        /// <param name="val">value</param>
        /// <returns>true if value inserted into row</returns>
        public Boolean InsertS(UInt32 Addr, UInt32 val)
        {
            // Masks are only stored for EEPROM rows; other types always return false.
            if (m_Typ != TYP_EEPROM) return (false);
            if (Addr < m_Address) return (false);

            if (Addr >= m_Address + m_RowSize * 2) return (false);

            // The logged value is base plus the full address, not the offset within the row.
            Base.WriteLine(" INSERT " + (m_Address + Addr).ToString("X"));

            m_Mask[Addr - m_Address] = (UInt16)val;
            s_Empty = false;

            return (true);
        }

        /// <summary>
        /// Debug Print of a row
        /// </summary>
        public void Print()
        {
            UInt32 addr;
            // Rows never written to print nothing, including their mask.
            if (m_Empty == true) return;
            addr = m_Address;
            Base.s.Length = 0;

            for (int ptrData = 0; ptrData < m_RowSize * 2; ptrData++)
            {
                // A new line starts each time the address reaches a multiple of 16, so the first
                // line may be empty or short when the row starts mid-line.
                if ((addr % 16) == 0)
                {
                    Base.WriteLine(Base.s.ToString());
                    Base.s.Length = 0;
                    // The bracketed value is twice the address.
                    Base.s.Append(m_RowNumber.ToString().PadLeft(4, '0') + ':' + addr.ToString("X").PadLeft(6, '0') +
                        '(' + (addr * 2).ToString("X").PadLeft(6, '0') + "):");
                }
                Base.s.Append(" " + m_Data[ptrData].ToString("X").PadLeft(4, '0'));
                addr++;
            }
            Base.WriteLine(Base.s.ToString());

            // Mask dump reuses the same address layout as the data dump and only runs for EEPROM
            // rows.
            addr = m_Address;
            Base.s.Length = 0;
            if (m_Typ == TYP_EEPROM)
            {
                for (int ptrData = 0; ptrData < m_RowSize * 2; ptrData++)
                {
                    if ((addr % 16) == 0)
                    {
                        Base.WriteLine(Base.s.ToString());
                        Base.s.Length = 0;
                        Base.s.Append(m_RowNumber.ToString().PadLeft(4, '0') + ':' + addr.ToString("X").PadLeft(6, '0') +
                            '(' + (addr * 2).ToString("X").PadLeft(6, '0') + "):");
                    }
                    Base.s.Append(" " + m_Mask[ptrData].ToString("X").PadLeft(4, '0'));
                    addr++;
                }
            }
            Base.WriteLine(Base.s.ToString());
        }
    }
}
