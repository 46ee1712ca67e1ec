/*
 * Supplies data and log directories for the service, each built by joining a relative path given
 * at construction onto the machine-wide common application data folder, while the assembly info is
 * passed on to the base class.
 */
using System;
using System.IO;
using Peldevio.AppSupport;
using Peldevio.Core;

namespace peldevio.co.uk
{
    public class SongboxSystemInfo : SystemInfo, ISystemInfo
    {
        public SongboxSystemInfo(IAssemblyInfo aAssemblyInfo, string aDataPath, string aLogPath)
            : base(aAssemblyInfo)
        {
            iDataPath = aDataPath;
            iLogPath = aLogPath;
        }

        #region ISystemInfo Members

        /// <summary>
        /// A new DirectoryInfo is built on each read. If the stored path is absolute, Path.Combine
        /// returns it unchanged and the common folder is ignored.
        /// </summary>
        DirectoryInfo ISystemInfo.DataPath
        {
            get
            {
                return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), iDataPath));
            }
        }

        DirectoryInfo ISystemInfo.LogPath
        {
            get
            {
                return new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), iLogPath));
            }
        }

        #endregion
        

        private string iDataPath;
        private string iLogPath;
    }
}
