// Stand-in for System.Management (WMI) where it is missing: only the members that PingServer's
// GetUNCPath calls. It answers Win32_LogicalDisk='Z:' from HKEY_CURRENT_USER\Network\Z, where
// Windows keeps a mapped network drive: DriveType 4 and ProviderName = RemotePath for a mapped
// letter, DriveType 3 for any other.
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementPath
    {
        public string Path { get; set; }

        public ManagementPath(string path)
        {
            Path = path;
        }
    }

    public class ManagementObject
    {
        public ManagementPath Path { get; set; }

        public object this[string propertyName]
        {
            get
            {
                string strDrive = Path.Path.Split('\'')[1].TrimEnd(':');
                using (RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Network\\" + strDrive))
                {
                    object strRemotePath = regKey == null ? null : regKey.GetValue("RemotePath");
                    if (propertyName == "DriveType")
                        return strRemotePath == null ? 3u : 4u;
                    return strRemotePath;
                }
            }
        }
    }
}
