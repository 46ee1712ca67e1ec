/*
 * Derives file-system locations and the program's name from the entry assembly: its folder, its
 * file name, and per-user and machine-wide data folders nested by the assembly's company and
 * product attributes. Every property is static and is recomputed on each read.
 */
using System;
using System.IO;
using System.Reflection;

namespace CyreTro.Xen
{
    public class Environment
    {
        public static string AppPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
        }

        public static string UserDataPath
        {
            get
            {
                string userData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                // Nests company, then product, under the user's folder; an empty attribute adds no
                // level, since Path.Combine skips empty parts.
                return Path.Combine(userData, Path.Combine(AssemblyInfo.Company, AssemblyInfo.Product));
            }
        }

        public static string GlobalDataPath
        {
            get
            {
                string globalData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                return Path.Combine(globalData, Path.Combine(AssemblyInfo.Company, AssemblyInfo.Product));
            }
        }

        public static string AppName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(Assembly.GetEntryAssembly().Location);
            }
        }
    }
}
