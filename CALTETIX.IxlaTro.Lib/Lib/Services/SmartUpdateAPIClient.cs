using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using System.Threading;

using System.Runtime.InteropServices;   // Using Win32 API
using Microsoft.Win32;                  // Using Registry
using System.Net;                       // Using HttpWebrequest
using System.IO;
using System.Management;

using System.Security.Cryptography;
using System.Diagnostics;

using SystemProcess = System.Diagnostics.Process;
using CALTETIX.IxlaTro.Lib.Helpers;
using CALTETIX.IxlaTro.Lib.Models;


namespace CALTETIX.IxlaTro.Lib.Services
{
    public class SmartUpdateAPIClient
    {
        // Constants for retrieving known folder.

        /// <summary> Retrieve the folder's current path. </summary>
        private const uint SHGFP_TYPE_CURRENT = 0;

        /// <summary> File system directory that contains administrative tools 
        /// for the current user. </summary>
        private const int CSIDL_ADMINTOOLS = 0x30;

        /// <summary> The file system directory that corresponds to the user's nonlocalized Startup program group. </summary>
        private const int CSIDL_ALTSTARTUP = 0x1d;

        /// <summary> Application Data folder </summary>
        private const int CSIDL_APPDATA = 0x1a;

        /// <summary> File system directory that acts as a repository for deleted files. </summary>
        private const int CSIDL_BITBUCKET = 0x0a;

        /// <summary> The file system directory containing files and folders waiting to be burned to a CD. </summary>
        private const int CSIDL_CDBURN_AREA = 0x3b;

        /// <summary> The file system directory that contains administrative tools for all users of the computer. </summary>
        private const int CSIDL_COMMON_ADMINTOOLS = 0x2f;

        /// <summary> The file system directory that corresponds to the nonlocalized Startup program group for all users. </summary>
        private const int CSIDL_COMMON_ALTSTARTUP = 30;

        /// <summary> The file system directory that contains application data for all users. </summary>
        private const int CSIDL_COMMON_APPDATA = 0x23;

        /// <summary> The file system directory that contains files and folders that appear on the desktop for all users. </summary>
        private const int CSIDL_COMMON_DESKTOPDIRECTORY = 0x19;

        /// <summary> The file system directory that contains documents that are common to all users. </summary>
        private const int CSIDL_COMMON_DOCUMENTS = 0x2e;

        /// <summary> The file system directory that serves as a common repository for the user's favorite items. </summary>
        private const int CSIDL_COMMON_FAVORITES = 0x1f;

        /// <summary> The file system directory that serves as a repository for music files common to all users. </summary>
        private const int CSIDL_COMMON_MUSIC = 0x35;

        /// <summary> The file system directory that contains all administrative shortcuts and files associated with obtaining an Original Equipment Manufacturer (OEM) logo for the system. </summary>
        private const int CSIDL_COMMON_OEM_LINKS = 0x3a;

        /// <summary> The file system directory that serves as a repository for image files common to all users. </summary>
        private const int CSIDL_COMMON_PICTURES = 0x36;

        /// <summary> The file system directory that contains the directories for the common program groups that appear on the Start menu for all users. </summary>
        private const int CSIDL_COMMON_PROGRAMS = 0x17;

        /// <summary> The file system directory that contains the programs and folders that appear on the Start menu for all users. </summary>
        private const int CSIDL_COMMON_STARTMENU = 0x16;

        /// <summary> The file system directory that contains the programs that appear in the Startup folder for all users. </summary>
        private const int CSIDL_COMMON_STARTUP = 0x18;

        /// <summary> The file system directory that contains the templates available to all users. </summary>
        private const int CSIDL_COMMON_TEMPLATES = 0x2d;

        /// <summary> The file system directory that serves as a repository for video files common to all users. </summary>
        private const int CSIDL_COMMON_VIDEO = 0x37;

        /// <summary> The folder representing other computers in the workgroup. </summary>
        private const int CSIDL_COMPUTERSNEARME = 0x3d;

        /// <summary> The Network Connections folder. </summary>
        private const int CSIDL_CONNECTIONS = 0x31;

        /// <summary> The virtual folder that contains icons for the Control Panel applications. </summary>
        private const int CSIDL_CONTROLS = 3;

        /// <summary> File system directory that serves as a common repository for Internet cookies. </summary>
        private const int CSIDL_COOKIES = 0x21;

        /// <summary> The virtual folder representing the Desktop (the root of the namespace). </summary>
        private const int CSIDL_DESKTOP = 0;

        /// <summary> The file system directory used to physically store file objects on the desktop. </summary>
        private const int CSIDL_DESKTOPDIRECTORY = 0x10;

        /// <summary> My Computer--the visual representation of the computer that contains drives, the Control Panel, and the Printers folder. </summary>
        private const int CSIDL_DRIVES = 0x11;

        /// <summary> The file system directory that serves as a repository for the user's favorite items. </summary>
        private const int CSIDL_FAVORITES = 6;

        /// <summary> Combine with CSIDL_ value to force folder creation in SHGetFolderPath. </summary>
        private const int CSIDL_FLAG_CREATE = 0x8000;

        ///<summary> Combine with CSIDL_ value to insure non-verified results in SHGetFolderPath. </summary>
        private const int CSIDL_FLAG_DONT_VERIFY = 0x4000;

        ///<summary> Mask for all CSIDL_FLAG_ values. </summary>
        private const int CSIDL_FLAG_MASK = 0xff00;

        ///<summary> Combine with CSIDL_ value to retrieve the non-aliased folder path. </summary>
        private const int CSIDL_FLAG_NO_ALIAS = 0x1000;

        ///<summary> Combine with CSIDL_ value to apply per-user initialization to the folder. </summary>
        private const int CSIDL_FLAG_PER_USER_INIT = 0x800;

        ///<summary> A virtual folder that contains fonts. </summary>
        private const int CSIDL_FONTS = 20;

        /// <summary> The file system directory that serves as a common repository for Internet history items. </summary>
        private const int CSIDL_HISTORY = 0x22;

        /// <summary> Internet Explorer (Version 4.0) The virtual folder representing the Internet </summary>
        private const int CSIDL_INTERNET = 1;

        /// <summary> The file system directory that serves as a common repository for temporary Internet files. </summary>
        private const int CSIDL_INTERNET_CACHE = 0x20;

        /// <summary> The file system directory that serves as a data repository for local (non-roaming) applications. </summary>
        private const int CSIDL_LOCAL_APPDATA = 0x1c;

        /// <summary> The virtual folder representing the My Documents desktop item. </summary>
        private const int CSIDL_MYDOCUMENTS = 12;

        /// <summary> The file system directory that serves as a common repository for music files. </summary>
        private const int CSIDL_MYMUSIC = 13;

        /// <summary> The file system directory that serves as a common repository for image files. </summary>
        private const int CSIDL_MYPICTURES = 0x27;

        /// <summary> The file system directory that serves as a common repository for video files. </summary>
        private const int CSIDL_MYVIDEO = 14;

        /// <summary> File system directory containing the link objects that may exist in the My Network Places virtual folder. </summary>
        private const int CSIDL_NETHOOD = 0x13;

        /// <summary> My Network Places, the virtual folder representing the Network Neighborhood, the root of the network namespace hierarchy. </summary>
        private const int CSIDL_NETWORK = 0x12;

        /// <summary> File system directory that serves as a common repository for documents. </summary>
        private const int CSIDL_PERSONAL = 5;

        /// <summary> The virtual folder containing installed printers. </summary>
        private const int CSIDL_PRINTERS = 4;

        /// <summary> File system directory that contains the link objects that may exist in the Printers virtual folder. </summary>
        private const int CSIDL_PRINTHOOD = 0x1b;

        /// <summary> The user's profile folder. Applications should not create files or folders at this level; they should put their data under the locations referred to by CSIDL_APPDATA or CSIDL_LOCAL_APPDATA. </summary>
        private const int CSIDL_PROFILE = 0x28;

        /// <summary> The Program Files folder. </summary>
        private const int CSIDL_PROGRAM_FILES = 0x26;

        /// <summary> The folder for components that are shared across applications. </summary>
        private const int CSIDL_PROGRAM_FILES_COMMON = 0x2b;

        /// <summary> The x86 Program Files\Common folder. </summary>
        private const int CSIDL_PROGRAM_FILES_COMMONX86 = 0x2c;

        /// <summary> The x86 Program Files folder. </summary>
        private const int CSIDL_PROGRAM_FILESX86 = 0x2a;

        /// <summary> File system directory that contains the user's program groups (which are also file system directories). </summary>
        private const int CSIDL_PROGRAMS = 2;

        /// <summary> The file system directory that contains shortcuts to the user's most recently used documents. </summary>
        private const int CSIDL_RECENT = 8;

        /// <summary> The file system directory that contains resource data. </summary>
        private const int CSIDL_RESOURCES = 0x38;

        /// <summary> The file system directory that contains localized resource data. </summary>
        private const int CSIDL_RESOURCES_LOCALIZED = 0x39;

        /// <summary> The file system directory that contains Send To menu items. </summary>
        private const int CSIDL_SENDTO = 9;

        /// <summary> File system directory that contains Start menu items. </summary>
        private const int CSIDL_STARTMENU = 11;

        /// <summary> The file system directory that corresponds to the user's Startup program group in the Start menu. </summary>
        private const int CSIDL_STARTUP = 7;

        /// <summary> The Windows System folder. </summary>
        private const int CSIDL_SYSTEM = 0x25;

        /// <summary> x86 version of SYSTEM. </summary>
        private const int CSIDL_SYSTEMX86 = 0x29;

        /// <summary> File system directory that serves as a common repository for document templates. </summary>
        private const int CSIDL_TEMPLATES = 0x15;

        /// <summary> The Windows folder. </summary>
        private const int CSIDL_WINDOWS = 0x24; // GetWindowsDirectory()

        [DllImport("shell32.dll")]
        public static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, uint dwFlags, StringBuilder pszPath);

        static Dictionary<string, string> KNOWN_FOLDERS = new Dictionary<string, string>{
            {"%WORKDIR%", ""},
            {"%ADMINTOOLS%", Environment.GetFolderPath(Environment.SpecialFolder.AdminTools)},
            {"%COMMON_ADMINTOOLS%", Environment.GetFolderPath(Environment.SpecialFolder.CommonAdminTools)},
            {"%ALTSTARTUP%", GetSpecialFolderPath(CSIDL_ALTSTARTUP)},
            {"%COMMON_ALTSTARTUP%", GetSpecialFolderPath(CSIDL_COMMON_ALTSTARTUP)}, //not define in Environment
            {"%APPDATA%", Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData)},
            {"%COMMON_APPDATA%", Environment.GetFolderPath (Environment.SpecialFolder.CommonApplicationData)},
            {"%BITBUCKET%", GetSpecialFolderPath(CSIDL_BITBUCKET)},
            {"%CDBURN_AREA%", Environment.GetFolderPath(Environment.SpecialFolder.CDBurning)},
            {"%COMMON_OEM_LINKS%", Environment.GetFolderPath(Environment.SpecialFolder.CommonOemLinks)},
            {"%COMPUTERSNEARME%", Environment.MachineName},
            {"%CONNECTIONS%", GetSpecialFolderPath(CSIDL_CONNECTIONS)},
            {"%CONTROLS%", GetSpecialFolderPath(CSIDL_CONTROLS)},
            {"%COOKIES%", Environment.GetFolderPath(Environment.SpecialFolder.Cookies)},
            {"%DESKTOP%", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)},
            {"%DESKTOPDIRECTORY%", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)},
            {"%COMMON_DESKTOPDIRECTORY%", Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory)},
            {"%DRIVES%", GetSpecialFolderPath(CSIDL_DRIVES)},
            {"%FAVORITES%", Environment.GetFolderPath(Environment.SpecialFolder.Favorites)},
            {"%COMMON_FAVORITES%", GetSpecialFolderPath(CSIDL_COMMON_FAVORITES)},
            {"%FONTS%", Environment.GetFolderPath(Environment.SpecialFolder.Fonts)},
            {"%HISTORY%", Environment.GetFolderPath(Environment.SpecialFolder.History)},
            {"%INTERNET%", GetSpecialFolderPath(CSIDL_INTERNET)},
            {"%INTERNET_CACHE%", Environment.GetFolderPath(Environment.SpecialFolder.InternetCache)},
            {"%LOCAL_APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)},
            {"%MYDOCUMENTS%", Environment.GetFolderPath(Environment.SpecialFolder.Personal)},
            {"%COMMON_DOCUMENTS%", Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments)},
            {"%MYMUSIC%", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)},
            {"%COMMON_MUSIC%", Environment.GetFolderPath(Environment.SpecialFolder.CommonMusic)},
            {"%MYPICTURES%", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)},
            {"%COMMON_PICTURES%", Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures)},
            {"%MYVIDEO%", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)},
            {"%COMMON_VIDEO%", Environment.GetFolderPath(Environment.SpecialFolder.CommonVideos)},
            {"%NETHOOD%", GetSpecialFolderPath(CSIDL_NETHOOD)},
            {"%NETWORK%", Environment.GetFolderPath(Environment.SpecialFolder.NetworkShortcuts)},
            {"%PERSONAL%", Environment.GetFolderPath(Environment.SpecialFolder.Personal)},
            {"%PRINTERS%", Environment.GetFolderPath(Environment.SpecialFolder.PrinterShortcuts)},
            {"%PRINTHOOD%", GetSpecialFolderPath(CSIDL_PRINTHOOD)},
            {"%PROFILE%", GetSpecialFolderPath(CSIDL_PROFILE)},
            {"%PROGRAM_FILES%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)},
            {"%PROGRAM_FILESX86%", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)},
            {"%PROGRAM_FILES_COMMON%", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)},
            {"%PROGRAM_FILES_COMMONX86%", Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)},
            {"%PROGRAMS%", Environment.GetFolderPath(Environment.SpecialFolder.Programs)},
            {"%COMMON_PROGRAMS%", Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms)},
            {"%RECENT%", Environment.GetFolderPath(Environment.SpecialFolder.Recent)},
            {"%RESOURCES%", Environment.GetFolderPath(Environment.SpecialFolder.Resources)},
            {"%RESOURCES_LOCALIZED%", Environment.GetFolderPath(Environment.SpecialFolder.LocalizedResources)},
            {"%SENDTO%", Environment.GetFolderPath(Environment.SpecialFolder.SendTo)},
            {"%STARTMENU%", Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)},
            {"%COMMON_STARTMENU%", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu)},
            {"%STARTUP%", Environment.GetFolderPath(Environment.SpecialFolder.Startup)},
            {"%COMMON_STARTUP%", Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)},
            {"%SYSTEM%", Environment.GetFolderPath(Environment.SpecialFolder.System)},
            {"%SYSTEMX86%", Environment.GetFolderPath(Environment.SpecialFolder.SystemX86)},
            {"%TEMPLATES%", Environment.GetFolderPath(Environment.SpecialFolder.Templates)} ,
            {"%COMMON_TEMPLATES%", Environment.GetFolderPath(Environment.SpecialFolder.CommonTemplates)} ,
            {"%WINDOWS%", Environment.GetFolderPath(Environment.SpecialFolder.Windows)} ,

        };

        private WMI _WMI;

        private APISettings _Settings;

        public static Action<XmlGetProfileState> OnGetProfileState;

        #region constructor

        public static SmartUpdateAPIClient Instance
        {
            get
            {
                return Singleton<SmartUpdateAPIClient>.Instance;
            }
        }

        private SystemManagedData _SMD
        {
            get { return SMD.Instance; }
        }

        public SmartUpdateAPIClient()
        {
            _WMI = WMI.Instance;
            _Settings = APISettings.Instance;
        }
        #endregion

        public async Task<StatusCode> LookupProfile()
        {
            try
            {
                NECPC caltetix = NECPC.Instance;
                var api = new APIBase
                {
                    ProfileId = "Unknow",
                    Uri = _Settings.Host + "/" + _Settings.LookupProfileURL + "/" + LavieWizConfig.API_VERSION + "/" + "WMI/" + GetWin32CS(caltetix.ManufactureName, caltetix.ModelNo) + "/",
                    DownloadPath = _Settings.XmlFilePath("LookupProfile")
                };

                StatusCode ret = await api.Send();
                _SMD.XProfile = new XmlLookupProfile();
                return ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private string GetWin32CS(string manufacturer = null, string model = null, string lang = null)
        {
            string ret = "Win32_ComputerSystem";
            try
            {
                using (var computerSystem = new ManagementClass("Win32_ComputerSystem"))
                using (var instances = computerSystem.GetInstances())
                foreach (var obj in instances)
                {
                    if (string.IsNullOrEmpty(manufacturer))
                    {
                        ret += "/" + UrlEncode(obj["Manufacturer"].ToString());
                    }
                    else
                    {
                        ret += "/" + UrlEncode(manufacturer);
                    }

                    if (string.IsNullOrEmpty(model))
                    {
                        ret += "/" + UrlEncode(_WMI.modelNo);
                    }
                    else
                    {
                        ret += "/" + UrlEncode(model);
                    }

                    if (string.IsNullOrEmpty(lang))
                    {
                        ret += "/" + UrlEncode(_WMI.lang);
                    }
                    else
                    {
                        ret += "/" + UrlEncode(lang);
                    }
                }
            }
            catch (Exception)
            {
            }
            return ret;
        }
        public async Task<StatusCode> GetProfileState()
        {
            try
            {
                string profileid = _SMD.ProfileID;
                var api = new APIBase
                {
                    ProfileId = profileid,
                    Uri = _Settings.Host + "/" + _Settings.GetProfileStateURL + "/" + LavieWizConfig.API_VERSION20 + "/" + UrlEncode(profileid) + "/" + _WMI.laneNo + "/" + UrlEncode(_WMI.lang) + "/",
                    DownloadPath = _Settings.XmlFilePath("GetProfileState")
                };

                StatusCode ret = await api.Send();
                _SMD.XProfileState = new XmlGetProfileState();
                if (ret == StatusCode.OK)
                {
                    OnGetProfileState?.Invoke(_SMD.XProfileState);
                }
                return ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        // mode = Updater or Gift
        public async Task<StatusCode> GetCheckList(UpdateTarget target = UpdateTarget.Updater)
        {
            try
            {
                string profileid = _SMD.ProfileID;
                NECPC caltetix = NECPC.Instance;
                string url = _Settings.Host + "/" + _Settings.GetCheckListURL + "/" + LavieWizConfig.API_VERSION20 + "/" + UrlEncode(profileid)
                    + "/" + UrlEncode(caltetix.LaneNo) + "/" + UrlEncode(_WMI.lang) + "/";
                if (target == UpdateTarget.Gift)
                {
                    url += "?category=laviegift";
                }
                var filename = target== UpdateTarget.Updater ? "GetCheckList" : "GetGiftCheckList";
                var api = new APIBase
                {
                    ProfileId = profileid,
                    Uri = url,
                    DownloadPath = _Settings.XmlFilePath(filename, profileid)
                };

                StatusCode ret = await api.Send();
                if (target == UpdateTarget.Updater)
                {
                    _SMD.XCheckList = new XmlGetCheckList(api.DownloadPath);
                }
                else
                {
                    _SMD.XGiftCheckList = new XmlGetCheckList(api.DownloadPath);
                }
                return ret;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<bool> LookupUpdater( UpdateTarget target = UpdateTarget.Updater )
        {
            try
            {
                List<XmlLookupUpdater> updaters = target == UpdateTarget.Updater ? _SMD.XUpdaters : _SMD.XGiftUpdaters;
                updaters.Clear();
                string url = target == UpdateTarget.Updater ? _Settings.LookupUpdaterURL : _Settings.LookupLavieGiftURL;
                string dpath = target == UpdateTarget.Updater ? "LookupUpdater" : "LookupGift";
                string profid = _SMD.ProfileID;
                var updaterschecklist = target==UpdateTarget.Updater ? _SMD.UpdatersCheckList : _SMD.GiftsCheckList;

                foreach (var updater in updaterschecklist)
                {
                    if (updater.CheckList.Count > 0)
                    {
                        var updaterid = updater.UpdaterId;
                        Dictionary<string, string> args = ReviewCheckList(updater);
                        if ( _SMD.NotOrderAutoUpdaterIDs.Contains(updaterid) || _SMD.NotOrderManualUpdaterIDs.Contains(updaterid))
                        {
                            args["install"] = "no";
                        }
                        var api = new APIBase
                        {
                            ProfileId= profid,
                            Uri = _Settings.Host + "/" + url + "/" + LavieWizConfig.API_VERSION20 + "/" + UrlEncode(updaterid) + "/" + UrlEncode(_WMI.lang) + "/",
                            DownloadPath = _Settings.XmlFilePath(dpath, profid, updaterid),
                            Args = args
                        };

                        var ret = await api.Send();
                        if (ret == StatusCode.OK || ret == StatusCode.Accepted)
                        {
                            updaters.Add(new XmlLookupUpdater(api.DownloadPath));
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<StatusCode> SendQueryResult(Updater updater)
        {
            try
            {
                var checklist = updater.IsGift ? _SMD.XGiftCheckList.DataRoot.Updaters : _SMD.XCheckList.DataRoot.Updaters;
                string url = updater.IsGift ? _Settings.QueryResultGiftURL : _Settings.QueryResultURL;
                string schema = updater.IsGift ? LavieWizConfig.API_VERSION20 : LavieWizConfig.API_VERSION11;
                UpdaterChecklist updaterchecklist = checklist.GetUpdaterCheckList(updater.UpdaterId);
                Dictionary<string, string> args = ReviewCheckList(updaterchecklist);
                if (args.Count <= 0)
                {
                    return StatusCode.NoCheckList;
                }
                args["mode"] = "Auto";
                var api = new APIBase
                {
                    Uri = _Settings.Host + "/" + url + "/" + schema + "/" + updater.UpdaterId.ToString() + "/",
                    Args = args,
                    HasResponse = false
                };

                return await api.Send();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public async Task<bool> CanAccessHtml(string url)
        {
            try
            {
                _ = _SMD.XProfile.DataRoot.ProfileGroups[0].Profiles[0].ProfileId;
                var httpRequest = (HttpWebRequest)WebRequest.Create(new Uri(url).ToString());
                httpRequest.UserAgent = new APIBase().UserAgent;
                httpRequest.ContentType = "text/html";
                httpRequest.AllowAutoRedirect = true;
                httpRequest.Method = "GET";
                httpRequest.Timeout = 3000;

                using (HttpWebResponse response = (HttpWebResponse)await httpRequest.GetResponseAsync())
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// 取得檢查內容物字典
        private Dictionary<string, string> ReviewCheckList(UpdaterChecklist updater)
        {
            var dict = new Dictionary<string, string>();
            if (updater.CheckList == null || updater.CheckList.Count <= 0)
            {
                return dict;
            }

            foreach (var item in updater.CheckList )
            {
                string id = item.ListItemId;
                string res = string.Empty;
                try
                {
                    switch( item.ListItemType.ToLower())
                    {
                        case "wmi":
                            res = ReviewWMI(item);
                            break;
                        case "registry":
                            res = ReviewRegistry(item);
                            break;
                        case "fileversion":
                            res = ReviewFileVersion(item);
                            break;
                        case "filesystem":
                            res = ReviewFileSystem(item);
                            break;
                    }
                }
                catch (Exception)
                {
                    res = string.Empty;
                }

                dict[UrlEncode(id)] = UrlEncode(res);

            }
            return dict;
        }

        /// 檢查WMI
        private string ReviewWMI(ListItem item)
        {
            string classname = item.WMIClass;
            string queryProp = item.WMIQueryPropertyName;
            string keyProp = item.WMIKeyPropertyName;
            string keyValue = item.WMIKeyPropertyValue;

            try
            {
                if (!string.IsNullOrEmpty(keyValue))
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT * FROM " + classname + "  WHERE " + keyProp + " = \"" + keyValue + "\""))
                    {
                        using (var collection = searcher.Get())
                        {
                            foreach (var obj in collection)
                            {
                                string res = obj[queryProp].ToString();
                                try
                                {
                                    DateTime localtime = ManagementDateTimeConverter.ToDateTime(res);
                                    DateTime utctime = localtime.ToUniversalTime();
                                    return utctime.ToString("yyyy-MM-ddTHH:mm:ssZ");
                                }
                                catch (Exception)
                                {

                                }
                                return res;
                            }
                        }
                    }
                }
                else
                {
                    using (var cls = new ManagementClass(classname))
                    using (var instances = cls.GetInstances())
                    foreach (var obj in instances)
                    {
                        return obj[queryProp]?.ToString();
                    }
                }
            }
            catch (Exception)
            {

            }
            return string.Empty;
        }

        // 檢查Registry
        public string ReviewRegistry(ListItem item)
        {
            try
            {
                string rootkey = item.RootKey;
                string section = item.Section;
                RegistryKey openSubKey(RegistryKey key)
                {
                    return key.OpenSubKey(section);

                };

                RegistryKey openViewSubKey(RegistryHive hive, RegistryKey key)
                {
                    if (Environment.Is64BitOperatingSystem)
                    {
                        if (section.ToLower().Contains("wow6432node"))
                        {
                            return RegistryKey.OpenBaseKey(hive, RegistryView.Registry32).OpenSubKey(section);
                        }

                        return RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(section);
                    }
                    return key.OpenSubKey(section);
                }


                string key = item.Key;

                string res = "";
                RegistryKey mregistry = null;
                switch (rootkey)
                {
                    case "Users":
                        mregistry = openSubKey(Registry.Users);
                        break;
                    case "HKEY_USERS":
                        mregistry = openSubKey(Registry.Users);
                        break;
                    case "LocalMachine":
                        mregistry = openViewSubKey(RegistryHive.LocalMachine, Registry.LocalMachine);
                        break;
                    case "HKEY_LOCAL_MACHINE":
                        mregistry = openViewSubKey(RegistryHive.LocalMachine, Registry.LocalMachine);
                        break;
                    case "CurrentUser":
                        mregistry = openViewSubKey(RegistryHive.CurrentUser, Registry.CurrentUser);
                        break;
                    case "HKEY_CURRENT_USER":
                        mregistry = openViewSubKey(RegistryHive.CurrentUser, Registry.CurrentUser);
                        break;
                    case "CurrentConfig":
                        mregistry = openSubKey(Registry.CurrentConfig);
                        break;
                    case "HKEY_CURRENT_CONFIG":
                        mregistry = openSubKey(Registry.CurrentConfig);
                        break;
                    case "ClassesRoot":
                        mregistry = openViewSubKey(RegistryHive.ClassesRoot, Registry.ClassesRoot);
                        break;
                    case "HKEY_CLASSES_ROOT":
                        mregistry = openViewSubKey(RegistryHive.ClassesRoot, Registry.ClassesRoot);
                        break;
                }

                using (mregistry)
                if (mregistry != null)
                {
                    if (mregistry.GetValueKind(key) == RegistryValueKind.DWord)
                        res = ((int)mregistry.GetValue(key)).ToString();
                    else
                        res = (string)mregistry.GetValue(key);
                    mregistry.Close();
                }
                return res;

            }
            catch (Exception)
            {
                return "";
            }
        }

        // 檢查檔案屬性
        public string ReviewFileVersion(ListItem item)
        {
            string file = item.FilePath;
            string property = item.Property;
            string path = ReplaceKnowFoldersPath(file);

            string res;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return "";
                }

                var versioninfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(path);
                switch (property)
                {
                    case "ProductName":
                        res = versioninfo.ProductName;
                        break;
                    case "Manufacturer":
                        res = versioninfo.CompanyName;
                        break;
                    case "ProductVersion":
                        res = versioninfo.ProductVersion;
                        break;
                    case "ProductVersion.Major":
                        res = versioninfo.ProductMajorPart.ToString();
                        break;
                    case "ProductVersion.Minor":
                        res = versioninfo.ProductMinorPart.ToString();
                        break;
                    case "ProductVersion.Revision":
                        res = versioninfo.ProductBuildPart.ToString();
                        break;
                    case "ProductVersion.Build":
                        res = versioninfo.ProductPrivatePart.ToString();
                        break;
                    case "FileVersion":
                        res = versioninfo.FileVersion;
                        break;
                    case "FileVersion.Major":
                        res = versioninfo.FileMajorPart.ToString();
                        break;
                    case "FileVersion.Minor":
                        res = versioninfo.FileMinorPart.ToString();
                        break;
                    case "FileVersion.Revision":
                        res = versioninfo.FileBuildPart.ToString();
                        break;
                    case "FileVersion.Build":
                        res = versioninfo.FilePrivatePart.ToString();
                        break;
                    default:
                        res = "";
                        break;
                }
            }
            catch (Exception)
            {
                res = "";
            }

            return res;
        }

        // 檢查檔案系統
        public string ReviewFileSystem(ListItem item)
        {
            string file = item.FilePath;
            string property = item.Property;
            string path = ReplaceKnowFoldersPath(file).Trim();

            string res;
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    return "";
                }

                var finfo = new FileInfo(path);
                DateTime time;
                switch (property)
                {
                    case "FileSize":
                        res = finfo.Length.ToString();
                        break;
                    case "FileCreated":
                        time = finfo.CreationTime;
                        time = time.ToUniversalTime();
                        res = time.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        break;
                    case "FileModified":
                        time = finfo.LastWriteTime;
                        time = time.ToUniversalTime();
                        res = time.ToString("yyyy-MM-ddTHH:mm:ssZ");
                        break;
                    case "FileDigest":
                        res = APIBase.getSHA1String(path);
                        break;
                    default:
                        res = "";
                        break;
                }
            }
            catch (Exception)
            {
                res = "";
            }
            return res;
        }

        private static string UrlEncode(string value)
        {
            if (String.IsNullOrEmpty(value))
                return String.Empty;

            var unreservedChars = new string[] { "!", "*", "'", "(", ")" };
            var sb = new StringBuilder(Uri.EscapeDataString(value));

            for (int i = 0; i < unreservedChars.Length; i++)
            {
                sb.Replace(unreservedChars[i], Uri.HexEscape(unreservedChars[i][0]));
            }
            return sb.ToString();
        }

        /// <summary> 轉換路徑字串中前置關鍵字為絕對路徑</summary>
        /// <param name="src">來源字串</param>
        /// <returns>轉換後字串</returns>
        public static string ReplaceKnowFoldersPath(string src)
        {
            string s = src;
            foreach (var key in KNOWN_FOLDERS.Keys)
            {
                s = s.Replace(key, KNOWN_FOLDERS[key]);
            }
            return s;
        }

        private static string GetSpecialFolderPath(int pCsidl)
        {
            var stringBuilder = new StringBuilder(256);
            try
            {
                if (SHGetFolderPath(System.IntPtr.Zero, pCsidl, IntPtr.Zero, 0, stringBuilder) == 0)
                {
                    return stringBuilder.ToString();
                }
            }
            catch (Exception) { }   // shell32 のない環境
            return "";
        }

        [DllImport("kernel32.dll")]
        internal static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

        [Flags]
        public enum ExecutionState : uint
        {
            Null = 0,
            SystemRequired = 0x00000001,
            DisplayRequired = 0x00000002,
            Continuous = 0x80000000
        }

        public static void PreventSleep(bool flag = true)
        {
            try
            {
                if (flag)
                {
                    SetThreadExecutionState(ExecutionState.Continuous | ExecutionState.SystemRequired);
                }
                else
                {
                    SetThreadExecutionState(ExecutionState.Continuous);
                }
            }
            catch (Exception) { }   // kernel32 のない環境
        }

        [DllImport("wininet.dll")]
        internal static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);
    }
}
