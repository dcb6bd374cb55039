using System;

namespace Ralvorix.RBF
{
    /// <summary>
    /// Contains all important data and information about a firmware file, which is
    /// placed at the end of it.
    /// </summary>
    public class RbfDescription
    {
        public RbfDescription(string iPath)
        {
            RbfPath = iPath;
        }

        /// <summary>
        /// Gets the application magic number as string.
        /// </summary>
        public string appMagixNumber
        {
            get { return AppMagixNumber.ToString(); }
        }

        /// <summary>
        /// Gets the actual application version as string.
        /// </summary>
        public string strAppVersion
        {
            get { return AppMajorVersion.ToString() + "." + AppMinorVersion.ToString(); }
        }

        /// <summary>
        /// Gets the actual application prerequisite version as string.
        /// </summary>
        public string strAppPreVers
        {
            get { return AppPreMajorVersU + "." + AppPreMinorVersU; }
        }

        /// <summary>
        /// Gets the actual rbf creation time as string.
        /// </summary>
        public string strRbfCreaTime
        {
            get
            {
                return RbfCreationTime;
            }
        }

        /// <summary>
        /// Gets the actual application changelog as string.
        /// </summary>
        public string strAppChangeLog
        {
            get
            {
                return AppChangeLog;
            }
        }
        /// <summary>
        /// Gets the actual application version as int. For example Major=1, Minor=2 results in 258.
        /// </summary>
        public int intAppVersion
        {
            get { return AppMajorVersion * 256 + AppMinorVersion; }
        }

        /// <summary>
        /// Gets the actual application prerequisite version as int.  For example Major=1, Minor=2 results in 258.
        /// </summary>
        public int intAppPreVersU
        {
            get { return AppPreMajorVersU * 256 + AppPreMinorVersU; }
        }

        public string RbfPath = null;
        public byte RbfMajorVersion = 0xff;
        public byte RbfMinorVersion = 0xff;
        public string RbfCreationTime = "????.??.?? ??:??";
        public UInt16 AppMagixNumber = 0xFFFF;
        public UInt32 AppController = 0;
        public byte AppMajorVersion = 0xff;
        public byte AppMinorVersion = 0xff;
        public byte AppPreMajorVersU = 0;
        public byte AppPreMinorVersU = 0;
        public byte AppPreMajorVersD = 0;
        public byte AppPreMinorVersD = 0;
        public UInt32 AppSerialNumber = 0;
        public string AppName = null;
        public string AppChangeLog = null;
        public string AppCreationInfo = null;

    }
}
