/*
 * Scans the rbfe subfolder of a root directory, has a BootFormat instance read each file there,
 * and keeps the accepted descriptions in a shared static list, which it then sorts and logs. The
 * lookup methods read only that list. ScanRbfFiles must run first, and each scan clears and
 * refills the list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using System.Diagnostics;
using Ralvorix.IO;

namespace Ralvorix.RBF
{
    public static class RbfManager
    {
        /// <summary>
        /// List with all descriptions of the scanned RBF files
        /// </summary>
        public static List<RbfDescription> RbfFiles = new List<RbfDescription>();

        /// <summary>
        /// Sorts ascending by magic number, then major version, then minor version. Example: two
        /// entries with the same magic, versions 1.2 and 1.5, give 0, 0 and then -3, so 1.2 sorts
        /// first.
        /// </summary>
        private static int RbfCompare(RbfDescription x, RbfDescription y)
        {
            int result = x.AppMagixNumber - y.AppMagixNumber;
            if (result == 0) result = x.AppMajorVersion - y.AppMajorVersion;
            if (result == 0) result = x.AppMinorVersion - y.AppMinorVersion;
            return (result);
        }

        /// <summary>
        /// scan all files in the directory of all applications.
        /// </summary>
        /// <param name="Root">root directory</param>
        public static void ScanRbfFiles(string Root, BootFormat bf)
        {
            System.Text.StringBuilder s = new StringBuilder(128);
            Base.il.Invoke("Verzeichnis: " + Root);

            try
            {
                // Only files directly inside Root\rbfe are listed, and the path is joined with a
                // backslash. A missing folder throws here, before the old list is cleared.
                string[] RbfFileName = Directory.GetFiles(Root + "\\rbfe");
                RbfFiles.Clear();
                for (int i = 0; i < RbfFileName.Length; i++)
                {
                    RbfDescription rbfd = new RbfDescription(RbfFileName[i]);
                    // The same bf is reused for every file; a description is kept only when
                    // bf.Flag is 0 after this call.
                    bf.Set_RbfName(rbfd.RbfPath);
                    if (bf.Flag == 0)
                    {
                        // The header fields are copied out of bf.rbfd because the next file
                        // overwrites them.
                        rbfd.AppMagixNumber = bf.rbfd.AppMagixNumber;
                        rbfd.AppController = bf.rbfd.AppController;
                        rbfd.AppMajorVersion = bf.rbfd.AppMajorVersion;
                        rbfd.AppMinorVersion = bf.rbfd.AppMinorVersion;
                        rbfd.AppPreMajorVersU = bf.rbfd.AppPreMajorVersU;
                        rbfd.AppPreMinorVersU = bf.rbfd.AppPreMinorVersU;
                        rbfd.AppPreMajorVersD = bf.rbfd.AppPreMajorVersD;
                        rbfd.AppPreMinorVersD = bf.rbfd.AppPreMinorVersD;
                        rbfd.AppSerialNumber = bf.rbfd.AppSerialNumber;

                        rbfd.RbfMajorVersion = bf.rbfd.RbfMajorVersion;
                        rbfd.RbfMinorVersion = bf.rbfd.RbfMinorVersion;
                        rbfd.RbfCreationTime = bf.rbfd.RbfCreationTime;
                        rbfd.AppChangeLog = bf.rbfd.AppChangeLog;
                        RbfFiles.Add(rbfd);
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            // Sorting groups the entries of each magic number in ascending version order.
            // GetLastVersion relies on this order when it keeps its last match.
            RbfFiles.Sort(RbfCompare);
            foreach (RbfDescription ptr in RbfFiles)
            {
                s.Length = 0;
                // One log line per entry. Example: magic 0x1A, serial 42, version 1.5, U 0.0, D
                // 0.0 gives "001A 00000042 1.05 U 0.00 D 0.00 --> path". PadLeft(1) changes no
                // non-empty string.
                s.Append(String.Format("{0:X}", ptr.AppMagixNumber).PadLeft(4, '0'));
                s.Append(" ");
                s.Append(String.Format("{0:D}", ptr.AppSerialNumber).PadLeft(8, '0'));
                s.Append(" ");
                s.Append(String.Format("{0:D}", ptr.AppMajorVersion).PadLeft(1, '0'));
                s.Append(".");
                s.Append(String.Format("{0:D}", ptr.AppMinorVersion).PadLeft(2, '0'));
                s.Append(" U ");
                s.Append(String.Format("{0:D}", ptr.AppPreMajorVersU).PadLeft(1, '0'));
                s.Append(".");
                s.Append(String.Format("{0:D}", ptr.AppPreMinorVersU).PadLeft(2, '0'));
                s.Append(" D ");
                s.Append(String.Format("{0:D}", ptr.AppPreMajorVersD).PadLeft(1, '0'));
                s.Append(".");
                s.Append(String.Format("{0:D}", ptr.AppPreMinorVersD).PadLeft(2, '0'));
                s.Append(" --> " + ptr.RbfPath);
                Debug.WriteLine(s);
                Base.il.Invoke(s.ToString());
            }
            return;
        }
        /// <summary>
        /// Returns 0 when no scan has filled the list or no entry has this magic number.
        /// </summary>
        public static int GetNumbVersions(ushort iAppMagixNumber)
        {
            int versions = 0;
            foreach (RbfDescription rbfd in RbfFiles)
            {
                if (rbfd.AppMagixNumber == iAppMagixNumber) versions++;
            }
            return (versions);
        }

        /// <summary>
        /// find a RBF description with a given magic number
        /// </summary>
        /// <param name="iAppMagixNumber">magic number to find</param>
        /// <returns>points to the description if found, otherwise NULL</returns>
        public static RbfDescription GetLastVersion(ushort iAppMagixNumber, int iAppVersion)
        {
            RbfDescription retval = null;

            foreach (RbfDescription rbfd in RbfFiles)
            {
                // An entry matches when the magic equals the one asked for and intAppVersion is at
                // least the requested value. It must also have intAppPreVersU equal to 0 or to the
                // request, or intAppVersion equal to the request. Each match overwrites retval, so
                // the result is the last match in sorted order, or null if none matches.
                if ((rbfd.AppMagixNumber == iAppMagixNumber) &&
                    (rbfd.intAppVersion >= iAppVersion) &&
                    (((rbfd.intAppPreVersU == 0) ||
                    (rbfd.intAppPreVersU == iAppVersion)) ||
                    (rbfd.intAppVersion == iAppVersion)))
                {
                    retval = rbfd;
                }
            }
            return (retval);
        }
    }
}
