/*
 * Encrypts and decrypts whole files with DES in ECB mode and PKCS7 padding, using key bytes taken
 * from one shared constant. Any file written by EncodeFile can therefore be read back by
 * DecodeFile, LoadEncodedFile or CheckFile. Each method builds its own provider with the same
 * settings, so a change to the key, mode or padding must be made in all four alike. Errors go
 * through Base.WriteLine, which prints only while Base.DebugMode is set; EncodeFile and DecodeFile
 * rethrow every exception, LoadEncodedFile rethrows all but missing-file and null-reference
 * errors, and CheckFile rethrows none.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using Ralvorix.IO;   //for files only

namespace Ralvorix.Core
{
    /// <summary>
    /// Provides methodes to encode and decode content of and complete files.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// DES takes a 64-bit key, so this string must encode to exactly 8 ASCII bytes; the same
        /// bytes are used as both Key and IV in every method below.
        /// </summary>
        private const string KEY = "CHANGEME";

        /// <summary>
        /// Encodes a file to a new file using predefined values.
        /// </summary>
        /// <param name="strFilename">The original not encoded file name.</param>
        /// <param name="strNewFilename">The encoded file name.</param>
        public static void EncodeFile(string strFilename, string strNewFilename)
        {
            try
            {
                // With an 8-byte block and PKCS7 padding the output is rounded up to the next
                // multiple of 8: a 20-byte file becomes 24 bytes with four padding bytes, and a
                // 16-byte file also becomes 24, because a full extra block is added.
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                DES.IV = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Key = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Padding = PaddingMode.PKCS7;
                DES.Mode = CipherMode.ECB;

                // FileMode.OpenOrCreate does not truncate, so the target is deleted first;
                // otherwise the tail of a longer older file would remain after the new data.
                // File.Delete does not throw when the file is absent.
                File.Delete(strNewFilename);

                FileStream fsr = new FileStream(strFilename, FileMode.Open, FileAccess.Read);
                FileStream fswCry = new FileStream(strNewFilename, FileMode.OpenOrCreate, FileAccess.Write);
                CryptoStream encStream = new CryptoStream(fswCry, DES.CreateEncryptor(), CryptoStreamMode.Write);

                byte[] buffer = new byte[fsr.Length];

                fsr.Read(buffer, 0, buffer.Length);
                encStream.Write(buffer, 0, buffer.Length);

                // FlushFinalBlock encrypts the buffered last partial block together with its
                // padding; without it the end of the file would be missing from the output.
                encStream.FlushFinalBlock();

                encStream.Close();
                fsr.Close();
                fswCry.Close();
                DES.Clear();

            }
            catch (FileNotFoundException fnf)
            {
                Base.WriteLine("FEHLER - Datei " + fnf.FileName + " nicht gefunden");
                throw;
            }
            catch (Exception ex)
            {
                Base.WriteLine("FEHLER - " + ex.Message);
                Base.WriteLine("INFO - Targetsite: " + ex.TargetSite.Name);
                Base.WriteLine("INFO - Source: " + ex.Source);
                throw;
            }
        }

        /// <summary>
        /// Decodes a file to a new file using predefined values.
        /// </summary>
        /// <param name="strFilename">The encoded file name.</param>
        /// <param name="strNewFilename">The original not encoded file name.</param>
        public static void DecodeFile(string strFilename, string strNewFilename)
        {
            FileStream fswDec = null;
            try
            {
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                DES.IV = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Key = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Padding = PaddingMode.PKCS7;
                DES.Mode = CipherMode.ECB;

                // Deleted first for the same reason as in EncodeFile: OpenOrCreate leaves old
                // trailing bytes in place.
                File.Delete(strNewFilename);

                FileStream fsr = new FileStream(strFilename, FileMode.Open, FileAccess.Read);
                fswDec = new FileStream(strNewFilename, FileMode.OpenOrCreate, FileAccess.Write);
                // The decryptor runs in write mode, so plaintext goes straight to the target file,
                // and the padding is stripped only when the stream is closed; 24 encoded bytes
                // give back the original 20.
                CryptoStream encStream = new CryptoStream(fswDec, DES.CreateDecryptor(), CryptoStreamMode.Write);

                byte[] buffer = new byte[fsr.Length];
                fsr.Read(buffer, 0, buffer.Length);
                encStream.Write(buffer, 0, buffer.Length);

                fsr.Close();
                // Closing here finishes decryption and checks the padding, so a bad last block
                // throws at this point and ends up in the general catch below.
                encStream.Close();
                fswDec.Close();
                DES.Clear();
            }
            catch (FileNotFoundException fnf)
            {
                Base.WriteLine("FEHLER - Datei " + fnf.FileName + " nicht gefunden");
                throw;
            }
            catch (NullReferenceException nre)
            {
                Base.WriteLine("FEHLER - NullReference: " + nre.Message);
                throw;
            }
            catch (Exception ex)
            {
                // e.g. the padding of the last block is wrong: the output file is closed all the same
                if (fswDec != null) fswDec.Close();
                Base.WriteLine("FEHLER - " + ex.Message);
                Base.WriteLine("INFO - Targetsite: " + ex.TargetSite.Name);
                Base.WriteLine("INFO - Source: " + ex.Source);
                Base.WriteLine("INFO - : " + ex.HelpLink);
                throw;
            }
        }

        /// <summary>
        /// Decodes a File as byte array for direct file content processing. Maximum filesize is 2 GB.
        /// </summary>
        /// <param name="fsE">Filestream from the encoded file.</param>
        /// <returns>Buffer containing decoded file data as array of bytes.</returns>
        public static byte[] LoadEncodedFile(FileStream fsE)
        {
            // Preallocated at the encoded length; on a missing-file or null-reference error
            // nothing replaces it, so the caller receives a zero-filled array of that length
            // instead of an exception.
            byte[] buffer = new byte[fsE.Length];

            try
            {
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                DES.IV = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Key = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Padding = PaddingMode.PKCS7;
                DES.Mode = CipherMode.ECB;

                // Read mode pulls decrypted bytes from the caller's stream, starting at its
                // current position; closing encStream later also closes fsE, so the stream cannot
                // be reused after this call.
                CryptoStream encStream = new CryptoStream(fsE, DES.CreateDecryptor(), CryptoStreamMode.Read);

                // read to the end: the decoded data are shorter than the file by the padding
                MemoryStream ms = new MemoryStream();
                encStream.CopyTo(ms);
                buffer = ms.ToArray();

                encStream.Close();
                DES.Clear();

            }
            catch (FileNotFoundException fnf)
            {
                Base.WriteLine("FEHLER - Datei " + fnf.FileName + " nicht gefunden");
            }
            catch (NullReferenceException nre)
            {
                Base.WriteLine("FEHLER - NullReference: " + nre.Message);
            }
            catch (Exception ex)
            {
                Base.WriteLine("FEHLER - " + ex.Message);
                Base.WriteLine("INFO - Targetsite: " + ex.TargetSite.Name);
                Base.WriteLine("INFO - Source: " + ex.Source);
                Base.WriteLine("INFO - : " + ex.HelpLink);
                throw;
            }

            return buffer;
        }

        /// <summary>
        /// Compares an original file with the decoded content of an encoded file.
        /// </summary>
        public static void CheckFile(string origFile, string encoFile)
        {
            try
            {
                DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
                DES.IV = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Key = System.Text.Encoding.ASCII.GetBytes(KEY);
                DES.Padding = PaddingMode.PKCS7;
                DES.Mode = CipherMode.ECB;

                FileStream fo = new FileStream(origFile, FileMode.Open, FileAccess.Read);
                byte[] buffero = new byte[fo.Length];
                fo.Read(buffero, 0, buffero.Length);
                fo.Close();

                FileStream fe = new FileStream(encoFile, FileMode.Open, FileAccess.Read);
                CryptoStream encStream = new CryptoStream(fe, DES.CreateDecryptor(), CryptoStreamMode.Read);

                // Sized by the encoded length, which is the original length plus 1 to 8 padding
                // bytes, so the buffer is at least as long as the decoded data of a valid file.
                byte[] buffere = new byte[fe.Length];

                encStream.Read(buffere, 0, buffere.Length);
                encStream.Close();
                fe.Close();

                DES.Clear();

                // Only the common prefix is compared, and bytes of buffere beyond the original
                // length are ignored. A 20-byte original checked against a 24-byte encoded file
                // compares 20 bytes and logs === when none differ; an original longer than buffere
                // is always reported with !!!.
                int diff = 0;
                for (int i = 0; i < buffero.Length && i < buffere.Length; i++)
                {
                    if (buffero[i] != buffere[i])
                        diff++;
                }

                if (buffero.Length > buffere.Length || (diff != 0))
                    Base.WriteLine(origFile + " !!! " + encoFile);
                else
                    Base.WriteLine(origFile + " === " + encoFile);

            }
            catch (FileNotFoundException fnf)
            {
                Base.WriteLine("FEHLER - Datei " + fnf.FileName + " nicht gefunden");
            }
            catch (NullReferenceException nre)
            {
                Base.WriteLine("FEHLER - NullReference: " + nre.Message);
            }
            catch (Exception ex)
            {
                Base.WriteLine("FEHLER - " + ex.Message);
                Base.WriteLine("INFO - Targetsite: " + ex.TargetSite.Name);
                Base.WriteLine("INFO - Source: " + ex.Source);
                Base.WriteLine("INFO - : " + ex.HelpLink);
            }

        }

    }
}
