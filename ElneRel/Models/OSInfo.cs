/*
 * Builds, once per process in the static constructor, a display string of the Windows release
 * name, service pack and bitness, e.g. "Windows 7 Service Pack 1 64-bit"; if anything throws, only
 * "Windows" remains. The bitness comes from the PROCESSOR_ARCHITECTURE environment variable and
 * the release name from the version numbers in Environment.OSVersion.
 */
using System;

namespace ElneRel.Models
{
    /// <summary>
    /// Gives information about operation system
    /// </summary>
    internal class OSInfo
    {
        private const string OsName = "Windows";
        private static readonly string OsVersion;
        private static readonly string architecture;
        private static readonly string fullName;

        /// <summary>
        /// Namve of OS
        /// </summary>
        public static string Name
        {
            get { return OsName; }
        }

        /// <summary>
        /// OS version
        /// </summary>
        public static string Version
        {
            get { return OsVersion; }
        }

        /// <summary>
        /// OS architecture
        /// </summary>
        public static string Architecture
        {
            get { return architecture; }
        }

        /// <summary>
        /// Full information about current OS
        /// </summary>
        public static string FullName
        {
            get { return fullName; }
        }

        static OSInfo()
        {
            try
            {
                architecture = string.Format("{0}-bit", getOSArchitecture());
                OsVersion = getOSInfo();
                // Reads the Architecture property, so this line must come after architecture is
                // assigned above.
                fullName = string.Format("{0} {1} {2}", OsName, OsVersion, Architecture).Trim();
            }
            catch (Exception)
            {
                OsVersion = string.Empty;
                architecture = string.Empty;
                fullName = OsName;
            }
        }

        private static int getOSArchitecture()
        {
            string processorArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
            // A missing variable, or one whose first three letters are x86 in any case, means
            // 32-bit; anything else, such as AMD64, counts as 64. A 32-bit process on 64-bit
            // Windows sees x86 here and therefore reports 32.
            return ((string.IsNullOrEmpty(processorArchitecture) || string.Compare(processorArchitecture, 0, "x86", 0, 3, true) == 0) ? 32 : 64);
        }

        private static string getOSInfo()
        {
            //Get Operating system information.
            OperatingSystem os = Environment.OSVersion;
            // ReSharper disable InconsistentNaming
            //Get version information about the os.
            Version vs = os.Version;

            string operatingSystem = "";

            // The 95/98/Me family is told apart by minor version 0, 10 and 90; any other minor
            // leaves the name empty.
            if (os.Platform == PlatformID.Win32Windows)
            {
                //This is a pre-NT version of Windows
                switch (vs.Minor)
                {
                    case 0:
                        operatingSystem = "95"; 
                        break;
                    case 10:
                        try
                        {
                            int revision = vs.Revision;
                            if (revision.ToString() == "2222A")
                            {
                                operatingSystem = "98SE";
                                break;
                            }
                            operatingSystem = "98";
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                        break;
                    case 90:
                        operatingSystem = "Me";
                        break;
                }
            }
            else if (os.Platform == PlatformID.Win32NT)
            {
                // Major 5 splits 2000 (minor 0) from XP (any other minor), and major 6 covers
                // Vista through 8.1 with an unlisted minor falling back to "7"; any other major
                // leaves the name empty.
                switch (vs.Major)
                {
                    case 3:
                        operatingSystem = "NT 3.51";
                        break;
                    case 4:
                        operatingSystem = "NT 4.0";
                        break;
                    case 5:
                        operatingSystem = vs.Minor == 0 ? "2000" : "XP";
                        break;
                    case 6:
                        switch (vs.Minor)
                        {
                            case 0:
                                operatingSystem = "Vista";
                                break;
                            case 1:
                                operatingSystem = "7";
                                break;
                            case 2:
                                operatingSystem = "8";
                                break;
                            case 3:
                                operatingSystem = "8.1";
                                break;
                            default:
                                operatingSystem = "7";
                                break;
                        }
                        break;
                }
            }
            // ReSharper restore InconsistentNaming
            //Make sure we actually got something in our OS check
            //We don't want to just return " ServicePack 2" here :)
            return operatingSystem != "" && !string.IsNullOrEmpty(os.ServicePack) ? operatingSystem + " " + os.ServicePack : operatingSystem;
        }
    }
}
