/*
 * Holds the shared static state of the program and the routines that work on it: the main form,
 * the service and device command objects, the group and licence lists, the directory paths and the
 * vehicle lookup table. Status and menu calls reach the main form by reflection, once
 * SetGlobalMain has stored it. Server-backed operations call MakeSignature before they talk to
 * PWGService; it caches a validated signature for three minutes. Download routines then fetch only
 * the files whose checksum differs. Template upgrade routines push graphics, languages, settings
 * and vehicle lists to a device through PWGIII, one step per method, and each returns 0 or the
 * failing error code. Vehicle-list helpers use GroupList[0] and ProtocolsDir, so both must be
 * filled first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CommonResources;
using CRCCOMPUTE;
using HelpFileForm;
using MD5COMPUTE;
using PWGCOMMAND;
using PWGSERVICE;
using PWGTEMPLATE;
using DALVINEX;
using TRANSLATE;
using Ionic.Zip;

namespace PWGGlobals {
    public class StaticGlobals {
        /// <summary>
        /// Target of every reflection callback and of ResetMessageHandle. It stays null until
        /// SetGlobalMain runs, and any callback made before that throws when methodCallBack calls
        /// GetType on it.
        /// </summary>
        private static System.Windows.Forms.Form Main = null;

        private const int PWGSERR_NOERROR = 0;
        /// <summary>
        /// Returned when the server reports a package as already up to date. The download routines
        /// treat it like PWGSERR_NOERROR, both for the list request and for each file.
        /// </summary>
        private const int PWGSERR_PACKAGEALREADYUP = -7;
        private const int PWGCOMMSERR_NOERROR = 0;
        /// <summary>
        /// Device-side codes from PWGIII. CreateCustomVehicleList reads INVALIDFILE as "file not on
        /// the device", and UpgradeTemplateVehicleList tolerates FILENOTFOUND when it deletes a
        /// file.
        /// </summary>
        private const int PWGCOMMSERR_INVALIDFILE = 65;
        private const int PWGCOMMSERR_FILENOTFOUND = 73;

        /// <summary>
        /// Last string set by DisplayStatus() with the current message
        /// </summary>
        public static string lastStatusMessage = "";

        /// <summary>
        /// Tells if an assembly has to be translated
        /// </summary>
        /// <param name="assemblyName">Assembly name</param>
        /// <returns>True if the assembly belongs to the program</returns>
        public static bool translateRuleFunction(string assemblyName) {
            // The prefix test is ordinal and case-sensitive, so "PWGService" returns true and
            // "pwgService" returns false. A null name throws.
            return assemblyName.StartsWith("PWG");
        }

        /// <summary>
        /// Set the main form used by the status callbacks
        /// </summary>
        /// <param name="myMain">Static access to the main form</param>
        public static void SetGlobalMain(Form myMain) {
            // Must run before any Display*, tree-menu call or ResetMessageHandle, because all of
            // them go through this stored form.
            Main = myMain;
        }

        /// <summary>
        /// Generic callback to a method with paramenters
        /// </summary>
        /// <param name="control">Control name</param>
        /// <param name="methodName">Method name</param>
        /// <param name="parameters">List of parameters</param>
        private static void methodCallBack(Control control, string methodName, object[] parameters) {
            // Looks up a public method by name on the control's runtime type, so the form only
            // needs to expose a matching public method. If no such method exists the call does
            // nothing and reports nothing. If the name is overloaded, GetMethod throws an
            // ambiguity exception.
            MethodInfo methodInfo = control.GetType().GetMethod(methodName);

            if(methodInfo != null) {
                // The call runs directly on the calling thread. The parameter array must match the
                // target's parameter count and types, or Invoke throws.
                methodInfo.Invoke(control, parameters);
            }
        }

        /// <summary>
        /// Write message in root form status label
        /// </summary>
        /// <param name="IDS">Index to the string in the total collection</param>
        public static void DisplayStatus(string IDS) {
            // The raw string key is kept, not the translated text, so lastStatusMessage can be
            // translated again later. The form receives LOC's translation of that key.
            lastStatusMessage = IDS;
            methodCallBack(Main, "DisplayStatus", new object[] { LOC.GetString(IDS) });
        }

        /// <summary>
        /// Write message in root form device info label
        /// </summary>
        /// <param name="Text">Text to display</param>
        public static void DisplayDeviceInfo(string Text) {
            methodCallBack(Main, "DisplayDeviceInfo", new object[] { Text });
        }

        /// <summary>
        /// Show or hide root form background
        /// </summary>
        /// <param name="visible">Flag</param>
        public static void DisplayBackground(bool visible) {
            methodCallBack(Main, "DisplayBackground", new object[] { visible });
        }

        /// <summary>
        /// Enable left menu and device info
        /// </summary>
        /// <param name="enableFlag">Enables area</param>
        public static void EnableTreeMenu(byte enableFlag) {
            // The byte is boxed as is, so the form's EnableTreeMenu must take a byte. A bool or
            // int parameter would make Invoke fail.
            methodCallBack(Main, "EnableTreeMenu", new object[] { enableFlag });
        }

        /// <summary>
        /// Disable left menu and device info
        /// </summary>
        public static void DisableTreeMenu() {
            // A null parameter array tells Invoke to call a method that takes no arguments.
            methodCallBack(Main, "DisableTreeMenu", null);
        }

        /// <summary>
        /// Rebuild left menu
        /// </summary>
        public static void ResetTreeMenu() {
            methodCallBack(Main, "ResetTreeMenu", null);
        }

        public const string PowergateDeviceName = "Powergate";
        public static CommonFunctions Common = new CommonFunctions();

        /// <summary>
        /// Internal strings translator component
        /// </summary>
        public static Translate LOC = new Translate();

        public const string DEVICE_Master = "ObnovelManager";
        public const string DEVICE_Pro = "PWGPro";
        public const string DEVICE_User = "PWGUser";

        public const string LANG_ITA = "it-IT";
        public const string LANG_TED = "de-DE";

        public const string LinkSSO = "https://dashboard.sso.example/authentication?token={0}&deviceType=PWG3";

        //DIRECTORIES
        public static string UpdateDir;
        public static string WorkingDir;
        public static string DefaultTemplatesDir;
        public static string DefaultGraphicsDir;
        public static string UserTemplatesDir;
        public static string UserGraphicsDir;
        public static string LanguagesDir;
        public static string ProtocolsDir;
        public static string UserDir;
        public static string TestDir;
        public static string DBDiffDir;
        public static string InstallDir;

        //INFORMATIONS
        public static string ProductName = "PWG3FW";

        /// <summary>
        /// PWGService is the server-side component used for signatures, unlock and erase keys, and
        /// package downloads. PWGIII below is the device command component. Most routines here
        /// alternate between the two.
        /// </summary>
        public static CPWGService PWGService = new CPWGService();
        public static CPWGToolService PWGToolService = new CPWGToolService();

        /// <summary>
        /// Contracts in Service
        /// </summary>
        public static List<s_GROUP> GroupList = new List<s_GROUP>();

        /// <summary>
        /// Contracts to use
        /// </summary>
        public static List<s_LICENSE> LicenseList = new List<s_LICENSE>();

        /// <summary>
        /// List of available protocols
        /// </summary>
        public static List<string> ProtocolsList = new List<string>();

        /// <summary>
        /// Device use during program
        /// </summary>
        public static PWGCommand PWGIII = new PWGCommand();
        /// <summary>
        /// Starts as a NULL-type device. EraseDevice reads its Info.SN, so it must be filled with
        /// the connected device before an erase.
        /// </summary>
        public static s_DEVICE masterDevice = new s_DEVICE(DEV_TYPE.NULL);

        public static PWGTemplate PWGTemplate = new PWGTemplate();

        public static DalviNex VehicleList = new DalviNex();

        public static ProgressForm progressForm = new ProgressForm();
        public static HelpFileForm.HelpFileForm HelpForm = new HelpFileForm.HelpFileForm();

        public static int LocX = 0;

        /// <summary>
        /// Cap on the number of brand lines TemplateVehicleListInfo returns when fullList is false.
        /// Beyond it the text is cut and ends with "...".
        /// </summary>
        private static int maxVehicles = 5;

        /// <summary>
        /// Default images and template
        /// </summary>
        public static List<string> gphDefault = new List<string>(new string[] { "DefaultBike35", "DefaultBoat35", "DefaultCars35", "DefaultTractors35",
                                                                                "DefaultBike43", "DefaultBoat43", "DefaultCars43", "DefaultTractors43" });

        /// <summary>
        /// Lookup struct that help the association among various vehicles features
        /// </summary>
        /// <param name="VehicleType">Vehicle type</param>
        /// <param name="VehicleGroup">Vehicle group</param>
        /// <param name="SubDirName">Vehicle directory name</param>
        /// <param name="NodeName">Vehicle node name</param>
        /// <param name="NodeIDS">Vehicle node string ID</param>
        /// <param name="VehiclesFileName">Vehicle file name</param>
        /// <param name="TemplateFileName">Default template file name</param>
        /// <param name="ImageFileName">Default image file name</param>
        /// <param name="ProtocolDir">Protocol subdirectory name</param>
        public struct s_VEHICLE_INFO {
            public CONTRACTS VehicleType;
            public VEHICLE_TYPE VehicleGroup;
            public string SubDirName;
            public string NodeName;
            public string NodeIDS;
            public string VehiclesFileName;
            public string TemplateFileName;
            public string ImageFileName;
            public string ProtocolDir;

            public s_VEHICLE_INFO(CONTRACTS VehicleType,
                                  VEHICLE_TYPE VehicleGroup,
                                  string SubDirName,
                                  string NodeName,
                                  string NodeIDS,
                                  string VehiclesFileName,
                                  string TemplateFileName,
                                  string ImageFileName,
                                  string ProtocolDir) {
                this.VehicleType = VehicleType;
                this.VehicleGroup = VehicleGroup;
                this.SubDirName = SubDirName;
                this.NodeName = NodeName;
                this.NodeIDS = NodeIDS;
                this.VehiclesFileName = VehiclesFileName;
                this.TemplateFileName = TemplateFileName;
                this.ImageFileName = ImageFileName;
                this.ProtocolDir = ProtocolDir;
            }
        }

        /// <summary>
        /// Lookup table with one entry per vehicle kind. SubDirName is matched inside protocol
        /// paths, VehiclesFileName builds list and data file names, and VehicleGroup links an entry
        /// to a GroupList ID through its enum default value. Every First() lookup on this table
        /// throws if no entry matches.
        /// </summary>
        public static s_VEHICLE_INFO[] VehicleInfo = new s_VEHICLE_INFO[4] {
                new s_VEHICLE_INFO(CONTRACTS.CARS, VEHICLE_TYPE.Car, "Car", "Cars", "IDS_VEHICLES_CARS", "AUTO", "DefaultTemplateCar", "DefaultCars", "Car"),
                new s_VEHICLE_INFO(CONTRACTS.BIKE, VEHICLE_TYPE.Bike, "Bike", "Bike", "IDS_VEHICLES_BIKES", "MOTO", "DefaultTemplateBike", "DefaultBike", "Bike"),
                new s_VEHICLE_INFO(CONTRACTS.TRACTOR, VEHICLE_TYPE.Tractor, "Tractor", "Tractors", "IDS_VEHICLES_TRACTORS", "TRTT", "DefaultTemplateTractor", "DefaultTractors", "Tractor"),
                new s_VEHICLE_INFO(CONTRACTS.BOAT, VEHICLE_TYPE.Boat, "Boat", "Boat", "IDS_VEHICLES_BOATS", "BOAT", "DefaultTemplateBoat", "DefaultBoat", "Boat")
            };

        /// <summary>
        /// Bit flags. ALWAYS is DEVICE | SERVICE, which is 0x02 | 0x01 = 0x03. IDLE (255) has every
        /// bit set and NEVER has none.
        /// </summary>
        public enum NODE_MASK : byte {
            NEVER = 0,
            IDLE = 255,
            ALWAYS = DEVICE | SERVICE,
            DEVICE = 0x02,
            SERVICE = 0x01
        }

        /// <summary>
        /// Stays true until AssignTheme runs. SetTheme uses it to apply the built-in theme 0 once
        /// when no theme has been chosen.
        /// </summary>
        private static bool firstTheme = true;
        public struct s_THEME_LABEL {
            public Color backColor;
            public Color foreColor;
            public BorderStyle borderStyle;
            public FontStyle fontStyle;

            public s_THEME_LABEL(Color backColor, Color foreColor, BorderStyle borderStyle, FontStyle fontStyle) {
                this.backColor = backColor;
                this.foreColor = foreColor;
                this.borderStyle = borderStyle;
                this.fontStyle = fontStyle;
            }
        }

        public struct s_THEME_PANEL {
            public Color backColor;
            public s_THEME_LABEL labelTitle;

            public s_THEME_PANEL(Color backColor, s_THEME_LABEL labelTitle) {
                this.backColor = backColor;
                this.labelTitle = labelTitle;
            }
        }

        public struct s_THEME {
            public s_THEME_PANEL panelForm;
            public s_THEME_PANEL panelChildren;

            public s_THEME(s_THEME_PANEL panelForm, s_THEME_PANEL panelChildren) {
                this.panelForm = panelForm;
                this.panelChildren = panelChildren;
            }
        }

        /// <summary>
        /// Built-in theme table with a single entry. The form panel has a bold italic title with a
        /// single border, and child panels have a plain silver title with no border.
        /// </summary>
        private static s_THEME[] PWGTheme = new s_THEME[1] {
                new s_THEME(
                    new s_THEME_PANEL(Color.FromArgb(233, 241, 252), new s_THEME_LABEL(Color.FromArgb(191, 219, 255), Color.Black, BorderStyle.FixedSingle, FontStyle.Bold | FontStyle.Italic)), 
                    new s_THEME_PANEL(Color.FromArgb(233, 241, 252), new s_THEME_LABEL(Color.Silver, Color.Black, BorderStyle.None, FontStyle.Regular)))
        };

        private static s_THEME currentTheme;

        public struct s_PANEL {
            public Control panelName;
            public Label labelTitle;

            public s_PANEL(Control panelName, Label labelTitle) {
                this.panelName = panelName;
                this.labelTitle = labelTitle;
            }
        }

        /// <summary>
        /// Any assignment, built-in or custom, clears firstTheme, so SetTheme never overrides an
        /// explicitly chosen theme.
        /// </summary>
        public static void AssignTheme(s_THEME myTheme) {
            currentTheme = myTheme;
            firstTheme = false;
        }

        /// <summary>
        /// An index outside 0..Length-1 is ignored, and the current theme stays in place. With one
        /// built-in theme, only 0 does anything.
        /// </summary>
        public static void SetThemeIndex(int index) {
            if(0 <= index && index < PWGTheme.Length)
                AssignTheme(PWGTheme[index]);
        }

        /// <summary>
        /// The first element of panelList gets the form-panel style, and every later element gets
        /// the child-panel style. The collection must hold at least one element, because
        /// ElementAt(0) throws on an empty one. A null label or panel in any entry is skipped.
        /// </summary>
        public static void SetTheme(ICollection<s_PANEL> panelList) {
            if(firstTheme) {
                AssignTheme(PWGTheme[0]);
            }

            var FormPanel = panelList.ElementAt(0);
            if(FormPanel.labelTitle != null) {
                FormPanel.labelTitle.ForeColor = currentTheme.panelForm.labelTitle.foreColor;
                FormPanel.labelTitle.BackColor = currentTheme.panelForm.labelTitle.backColor;
                // A new Font is built from the label's existing font with only the style changed,
                // so the family and size are kept.
                FormPanel.labelTitle.Font = new Font(FormPanel.labelTitle.Font, currentTheme.panelForm.labelTitle.fontStyle);
                FormPanel.labelTitle.BorderStyle = currentTheme.panelForm.labelTitle.borderStyle;
            }

            if(FormPanel.panelName != null)
                FormPanel.panelName.BackColor = currentTheme.panelForm.backColor;

            if(panelList != null) {
                // ElementAt on a non-list collection walks from the start on each call, so styling
                // n panels costs O(n²) steps for such collections.
                for(int i = 1; i < panelList.Count; i++) {
                    var ChildPanel = panelList.ElementAt(i);
                    if(ChildPanel.labelTitle != null) {
                        ChildPanel.labelTitle.ForeColor = currentTheme.panelChildren.labelTitle.foreColor;
                        ChildPanel.labelTitle.BackColor = currentTheme.panelChildren.labelTitle.backColor;
                        ChildPanel.labelTitle.Font = new Font(ChildPanel.labelTitle.Font, currentTheme.panelChildren.labelTitle.fontStyle);
                        ChildPanel.labelTitle.BorderStyle = currentTheme.panelChildren.labelTitle.borderStyle;
                    }

                    if(ChildPanel.panelName != null)
                        ChildPanel.panelName.BackColor = currentTheme.panelChildren.backColor;
                }
            }
        }

        /// <summary>
        /// Time of the last successful validation. MinValue means "no valid signature", and it
        /// forces a new exchange on the next MakeSignature call.
        /// </summary>
        private static DateTime lastTimeStamp = DateTime.MinValue;
        /// <summary>
        /// Filled by Generate_Signature through ref and then sent to ValidateSignature. It keeps
        /// the last generated signature between calls.
        /// </summary>
        private static byte[] lastSignature = null;

        /// <summary>
        /// Make a timed signature to allow new connections
        /// </summary>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int MakeSignature(int DeviceIndex, ref String ErrorMessage) {
            int Ret;
            Int64 Seed;

            // A fresh signature is made only when none exists or the last one is more than three
            // minutes old. Otherwise the method returns 0 at once, without any server or device
            // traffic.
            if(lastTimeStamp == DateTime.MinValue || DateTime.Now.Subtract(lastTimeStamp) > TimeSpan.FromMinutes(3)) {
                int ConnectionFailures = 0;
                // Runs at most three attempts: the seed, generate and validate steps repeat only
                // while validation fails. Example: validation fails, fails, then succeeds, and the
                // loop breaks on the third pass with Ret = 0. A failure to get a seed or to
                // generate a signature returns at once with no retry, and each failing stage
                // writes its own log code.
                do {
                    Seed = -1;
                    Ret = PWGService.GetSignatureSeed(ref Seed);
                    if(Ret != PWGSERR_NOERROR) {
                        ErrorMessage = PWGService.ErrorText(Ret);
                        PWGIII.WriteLogMessage(DeviceIndex, "FE0001");
                        return Ret;
                    }

                    Thread.Sleep(100);

                    Ret = PWGIII.Generate_Signature(DeviceIndex, Seed, ref lastSignature);
                    if(Ret != PWGSERR_NOERROR) {
                        ErrorMessage = PWGIII.ErrorText(Ret);
                        PWGIII.WriteLogMessage(DeviceIndex, "FE0002");
                        return Ret;
                    }

                    Thread.Sleep(100);
                    Ret = PWGService.ValidateSignature(lastSignature);
                    // Success leaves the loop early. On failure, ++ConnectionFailures decides
                    // whether another attempt follows: after 1 and 2 failures it retries, and
                    // after 3 it stops.
                    if(Ret == PWGSERR_NOERROR)
                        break;
                }
                while(++ConnectionFailures < 3);

                if(Ret != PWGSERR_NOERROR) {
                    // After three failed validations the cache is cleared, so the next caller
                    // starts a new exchange.
                    lastTimeStamp = DateTime.MinValue;
                    ErrorMessage = PWGService.ErrorText(Ret);
                    PWGIII.WriteLogMessage(DeviceIndex, "FE0003");
                    return Ret;
                }
                else {
                    PWGIII.WriteLogMessage(DeviceIndex, "FE0000");
                }

                // The three-minute window is counted from the moment validation succeeds.
                lastTimeStamp = DateTime.Now;
            }

            return PWGSERR_NOERROR;
        }

        /// <summary>
        /// Send signature for device unlock
        /// </summary>
        /// <param name="ErrorMessage">Used to return a filled string if error</param>
        /// <returns>Returns 0=PWGS Ok, others Error</returns>
        public static int UnlockDevice(int DeviceIndex, ref string ErrorMessage) {
            int Ret;
            uint Challenge = 0;
            uint Response = 0;

            // A three-step challenge and response: the device gives a challenge, the service turns
            // it into a response, and the device is unlocked with it. The first failing step sets
            // ErrorMessage to the translated error text and returns its code.
            Ret = PWGIII.Get_Unlock_Seed(DeviceIndex, ref Challenge);
            if(Ret != PWGSERR_NOERROR) {
                ErrorMessage = LOC.GetString(PWGIII.ErrorText(Ret));
                return Ret;
            }

            Ret = PWGService.GetUnlockKey(Challenge, ref Response);
            if(Ret != PWGSERR_NOERROR) {
                ErrorMessage = LOC.GetString(PWGService.ErrorText(Ret));
                return Ret;
            }

            Ret = PWGIII.Unlock_Device(DeviceIndex, Response);
            if(Ret != PWGSERR_NOERROR) {
                ErrorMessage = LOC.GetString(PWGIII.ErrorText(Ret));
                return Ret;
            }

            return PWGSERR_NOERROR;
        }

        public static int EraseDevice(int DeviceIndex, ref string ErrorMessage) {
            int Ret;
            byte[] Data = null;

            // The device seed comes first. Its buffer must hold at least 643 bytes, because 640
            // bytes are copied from offset 3 and Array.Copy throws on a shorter array.
            Ret = PWGIII.Erase_PWG_GetSeed(DeviceIndex, ref Data);
            if(Ret != PWGSERR_NOERROR) {
                ErrorMessage = PWGIII.ErrorText(Ret);
                return Ret;
            }

            byte[] Tmpbuf = new byte[640];
            Array.Copy(Data, 3, Tmpbuf, 0, 640);

            byte[] BufPtr = null;
            // The signature is checked after the seed is read and before the erase key is
            // requested from the service. A failure returns with ErrorMessage already set by
            // MakeSignature.
            Ret = MakeSignature(DeviceIndex, ref ErrorMessage);
            if(Ret != PWGSERR_NOERROR)
                return Ret;

            // The key is requested for masterDevice's serial number, not for DeviceIndex.
            // masterDevice must therefore describe the device being erased.
            Ret = PWGService.GetEraseKey(masterDevice.Info.SN, Tmpbuf, ref BufPtr);
            if(Ret != PWGSERR_NOERROR) {
                ErrorMessage = PWGService.ErrorText(Ret);
                return Ret;
            }

            Ret = PWGIII.Erase_PWG_SendKey(DeviceIndex, BufPtr);
            if(Ret != PWGSERR_NOERROR) {
                ErrorMessage = PWGIII.ErrorText(Ret);
                return Ret;
            }

            return PWGSERR_NOERROR;
        }

        public static int DownloadUpdater(string UpdaterName, string UpdateDir, ref string ErrorMessage) {
            int Ret;
            List<s_UPDFILEINFO> UpdList = new List<s_UPDFILEINFO>();
            String Version = "";

            // Selects the server package before the signature and list calls, which always use
            // device index 0. DownloadInstallation, DownloadDLLs and DownloadTestProtocols follow
            // the same order.
            PWGService.SetPackageID(UpdaterName);

            Ret = MakeSignature(0, ref ErrorMessage);
            if(Ret != PWGSERR_NOERROR)
                return Ret;

            UpdList.Clear();
            Ret = PWGService.MakeDownloadList(ref UpdList, ref Version);
            // A list failure returns the code and leaves ErrorMessage as it was. The same applies
            // to file download failures below.
            if((Ret != PWGSERR_NOERROR) && (Ret != PWGSERR_PACKAGEALREADYUP)) {
                return Ret;
            }

            foreach(s_UPDFILEINFO UpdInfo in UpdList) {
                bool NeedUpdate = false;
                // Only the file name part of each entry is kept, so every file lands directly in
                // UpdateDir. Subfolders in the server name are dropped.
                String OutPathFileName = Path.Combine(UpdateDir, Path.GetFileName(UpdInfo.Name));

                if(File.Exists(OutPathFileName)) {
                    byte[] DataFile = File.ReadAllBytes(OutPathFileName);

                    // For an existing file, NeedUpdate is the result of MD5Comp.Compare on the
                    // local bytes and the listed MD5. A missing file is always downloaded.
                    NeedUpdate = new MD5Comp().Compare(DataFile, UpdInfo.MD5);
                }
                else {
                    NeedUpdate = true;
                }

                if(NeedUpdate) {
                    byte[] Data = null;

                    Ret = PWGService.DownloadFile(UpdInfo, ref Data);
                    if((Ret != PWGSERR_NOERROR) &&
                       (Ret != PWGSERR_PACKAGEALREADYUP)) {
                        return Ret;
                    }

                    // Overwrites any existing file. The first failed download ends the loop, so
                    // earlier files stay written and later ones are not fetched.
                    File.WriteAllBytes(OutPathFileName, Data);
                }
            }

            return PWGSERR_NOERROR;
        }

        public static int DownloadInstallation(string InstallationName, string UpdateDir, ref string ErrorMessage) {
            int Ret;
            List<s_UPDFILEINFO> UpdList = new List<s_UPDFILEINFO>();
            String Version = "";

            // Same signature and list steps as DownloadUpdater, but it fetches all listed files
            // only when the package version is newer than the running program.
            PWGService.SetPackageID(InstallationName);

            Ret = MakeSignature(0, ref ErrorMessage);
            if(Ret != PWGSERR_NOERROR)
                return Ret;

            UpdList.Clear();
            Ret = PWGService.MakeDownloadList(ref UpdList, ref Version);
            if((Ret != PWGSERR_NOERROR) && (Ret != PWGSERR_PACKAGEALREADYUP)) {
                ErrorMessage = PWGService.ErrorText(Ret);
                return Ret;
            }

            // The version string gets a dot inserted after its second character before parsing.
            // For example "1203" becomes "12.03", which parses as 12.3 and is compared with the
            // entry assembly's version. A string shorter than two characters throws in Insert, and
            // one that does not parse throws in the Version constructor.
            System.Version insVersion = new System.Version(Version.Insert(2, "."));
            if(insVersion > Assembly.GetEntryAssembly().GetName().Version) {
                foreach(s_UPDFILEINFO UpdInfo in UpdList) {
                    byte[] Data = null;

                    Ret = PWGService.DownloadFile(UpdInfo, ref Data);
                    if((Ret != PWGSERR_NOERROR) &&
                       (Ret != PWGSERR_PACKAGEALREADYUP)) {
                        return Ret;
                    }

                    // Here the full server name is kept, so relative subfolders are recreated
                    // under UpdateDir before each write.
                    string outPath = Path.Combine(UpdateDir, UpdInfo.Name);
                    string outDir = Path.GetDirectoryName(outPath);
                    if(!Directory.Exists(outDir))
                        Directory.CreateDirectory(outDir);

                    File.WriteAllBytes(outPath, Data);
                }
            }
            return PWGSERR_NOERROR;
        }

        /// <summary>
        /// Update all DLL in working directory because are supporting the communication protocol
        /// </summary>
        /// <param name="UpdateDir">Working directory</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int DownloadDLLs(string UpdateDir) {
            int Ret;
            string ErrMessage = "";
            List<s_UPDFILEINFO> UpdList = new List<s_UPDFILEINFO>();
            String Version = "";

            // Fixed package for the communication DLLs. A signature failure is shown to the user
            // through LOC.ErrorMessage before the code is returned.
            PWGService.SetPackageID("PWG3dll");

            Ret = MakeSignature(0, ref ErrMessage);
            if(Ret != PWGSERR_NOERROR) {
                LOC.ErrorMessage(ErrMessage);
                return Ret;
            }

            UpdList.Clear();
            Ret = PWGService.MakeDownloadList(ref UpdList, ref Version);
            if((Ret != PWGSERR_NOERROR) && (Ret != PWGSERR_PACKAGEALREADYUP)) {
                return Ret;
            }

            foreach(s_UPDFILEINFO UpdInfo in UpdList) {
                bool NeedUpdate = false;
                string outPath = "";
                // These three names, compared exactly and case-sensitively, go to the
                // application's startup folder. Every other file goes to UpdateDir under its bare
                // file name.
                if(!UpdInfo.Name.Equals("PWGChecksum.dll") &&
                    !UpdInfo.Name.Equals("Cktrl.dll") &&
                    !UpdInfo.Name.Equals("RgldbfDLL.dll"))
                    outPath = UpdateDir + "\\" + Path.GetFileName(UpdInfo.Name);
                else
                    outPath = Application.StartupPath+"\\"+Path.GetFileName(UpdInfo.Name);

                if(File.Exists(outPath)) {
                    byte[] DataFile = File.ReadAllBytes(outPath);

                    NeedUpdate = new MD5Comp().Compare(DataFile, UpdInfo.MD5);
                }
                else {
                    NeedUpdate = true;
                }

                if(NeedUpdate) {
                    byte[] Data = null;

                    Ret = PWGService.DownloadFile(UpdInfo, ref Data);
                    if((Ret != PWGSERR_NOERROR) &&
                       (Ret != PWGSERR_PACKAGEALREADYUP)) {
                        return Ret;
                    }

                    string outDir = Path.GetDirectoryName(outPath);
                    if(!Directory.Exists(outDir))
                        Directory.CreateDirectory(outDir);

                    File.WriteAllBytes(outPath, Data);
                }
            }

            return PWGSERR_NOERROR;
        }

        /// <summary>
        /// Update all test protocols in working directory
        /// </summary>
        /// <param name="UpdateDir">Working directory</param>
        /// <param name="ReportList">List of protocols executed</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int DownloadTestProtocols(string UpdateDir, List<s_REPORT> ReportList) {
            int Ret;
            string ErrMessage = "";
            List<s_UPDFILEINFO> UpdList = new List<s_UPDFILEINFO>();
            String Version = "";

            PWGService.SetPackageID("PWG3Test");

            Ret = MakeSignature(0, ref ErrMessage);
            if(Ret != PWGSERR_NOERROR) {
                return Ret;
            }

            UpdList.Clear();
            Ret = PWGService.MakeDownloadList(ref UpdList, ref Version);
            if((Ret != PWGSERR_NOERROR) && (Ret != PWGSERR_PACKAGEALREADYUP)) {
                return Ret;
            }

            foreach(s_UPDFILEINFO UpdInfo in UpdList) {
                bool NeedUpdate = false;

                string outPath = UpdateDir + "\\"+Path.GetFileName(UpdInfo.Name);

                // The decision uses the CRC32 recorded in ReportList, not the file on disk. The
                // first report whose file name contains the update name, ignoring case, is used.
                // Example: update "PF12.xyz" matches a report "C:\X\PF12.XYZ", and the file is
                // fetched only if their CRC32 values differ.
                int index = ReportList.FindIndex(x => x.FileName.ToUpper().Contains(UpdInfo.Name.ToUpper()));

                if(index >= 0)
                    NeedUpdate = (ReportList.ElementAt(index).CRC32 != UpdInfo.CRC32);
                else
                    NeedUpdate = true;

                if(NeedUpdate) {
                    byte[] Data = null;

                    Ret = PWGService.DownloadFile(UpdInfo, ref Data);
                    if((Ret != PWGSERR_NOERROR) &&
                       (Ret != PWGSERR_PACKAGEALREADYUP)) {
                        return Ret;
                    }

                    string outDir = Path.GetDirectoryName(outPath);
                    if(!Directory.Exists(outDir))
                        Directory.CreateDirectory(outDir);

                    File.WriteAllBytes(outPath, Data);
                }
            }

            return PWGSERR_NOERROR;
        }

        public static void StartInstallation(string InstallationName) {
            ProcessStartInfo psInfo = new ProcessStartInfo();
            // Starts Updater.exe from the executable's folder and returns without waiting for it
            // to finish.
            psInfo.FileName = Path.GetDirectoryName(Application.ExecutablePath)+"\\Updater.exe";

            if(Environment.OSVersion.Version.Major >= 6) {
                // On Windows with major version 6 or higher, the "runas" verb asks for elevation,
                // so the user may see a consent prompt.
                psInfo.Verb = "runas";
            }

            string tmpName = AppDomain.CurrentDomain.FriendlyName;
            string vsHostString = ".vshost";
            // Drops ".vshost" from the domain's friendly name, so "App.vshost.exe" is passed as
            // "App.exe".
            if(tmpName.Contains(vsHostString))
                tmpName = tmpName.Replace(vsHostString, "");

            // Three quoted arguments: the installation name, the static UpdateDir field, and the
            // program's own file name.
            psInfo.Arguments = string.Format("\"{0}\" \"{1}\" \"{2}\"", InstallationName, UpdateDir, tmpName);

            Process.Start(psInfo);
        }

        public static bool IsProtocolOfDisabledVehicle(string FileName) {
            bool Result = false;

            // Only the first VehicleInfo entry whose "Protocol\<SubDirName>" appears in the path
            // is checked. The result is true when GroupList has no group whose ID equals that
            // vehicle group's enum default value. A path with no matching entry returns false.
            foreach(s_VEHICLE_INFO vehicle in VehicleInfo) {
                if(FileName.Contains(@"Protocol\"+vehicle.SubDirName)) {
                    string myID = Common.GetEnumDefaultValue(vehicle.VehicleGroup);
                    Result = !GroupList.Any(x => x.ID == myID);
                    break;
                }
            }

            return Result;
        }

        /// <summary>
        /// Check if custom VEHICLE file is present in device and download it if newer or not existing yet
        /// </summary>
        /// <returns>False=Not present True=Present</returns>
        public static bool IsCustomVehicleListPresent(int DeviceIndex) {
            // Needs a non-empty GroupList: its first group picks the vehicle entry, and the custom
            // data file name is built as VehiclesFileName + DefaultCustomSuffix +
            // DefaultDataFileExt.
            string vehicleFile = VehicleInfo.First(x => x.VehicleGroup.Equals((VEHICLE_TYPE)Common.GetEnumItemFromDefaultValue(GroupList[0].ID, typeof(VEHICLE_TYPE)))).VehiclesFileName
            + VehicleList.DefaultCustomSuffix + VehicleList.DefaultDataFileExt;

            string vPathFileName = Path.Combine(ProtocolsDir, vehicleFile);
            string DevPathFileName = "USER\\" + vehicleFile;

            // Returns true when the device has the file and a matching local copy exists or is
            // downloaded. Returns false when the device lacks it or a device command fails.
            if(PWGIII.File_Exist(DeviceIndex, "USER", vehicleFile) == PWGCOMMSERR_NOERROR) {
                if(File.Exists(vPathFileName)) {
                    uint DeviceCRC32 = 0;

                    int Ret = PWGIII.File_CRC32(DeviceIndex, DevPathFileName, ref DeviceCRC32);
                    if(Ret != PWGCOMMSERR_NOERROR)
                        return false;

                    // The local CRC32 goes through ReverseUInt32 before it is compared with the
                    // value reported by the device.
                    uint vehListCRC32 = new ConvertValue().ReverseUInt32(new CRC32().Calculate(File.ReadAllBytes(vPathFileName)));

                    if(DeviceCRC32 != vehListCRC32) {
                        byte[] packBuffer = null;

                        Ret = PWGIII.DownloadFile(DeviceIndex, DevPathFileName, ref packBuffer);
                        if(Ret != PWGCOMMSERR_NOERROR)
                            return false;
                        // FileMode.Create truncates any older local copy before the device bytes
                        // are written.
                        FileStream vehFile = new FileStream(Path.Combine(ProtocolsDir, vehicleFile), FileMode.Create, FileAccess.ReadWrite);
                        vehFile.Write(packBuffer, 0, packBuffer.Length);
                        vehFile.Close();

                        return true;
                    }
                    else return true;
                }
                else {
                    byte[] packBuffer = null;

                    int Ret = PWGIII.DownloadFile(DeviceIndex, DevPathFileName, ref packBuffer);
                    if(Ret != PWGCOMMSERR_NOERROR)
                        return false;
                    FileStream vehFile = new FileStream(Path.Combine(ProtocolsDir, vehicleFile), FileMode.Create, FileAccess.ReadWrite);
                    vehFile.Write(packBuffer, 0, packBuffer.Length);
                    vehFile.Close();

                    return true;
                }
            }
            else {
                // When the device has no custom file, a stale local copy is removed, so later
                // checks agree with the device.
                if(File.Exists(vPathFileName))
                    File.Delete(vPathFileName);

                return false;
            }
        }

        /// <summary>
        /// Build complete list of available protocols
        /// </summary>
        /// <param name="ProtocolsList">List to fill</param>
        public static void MakeAvailableProtocolList(ref List<string> ProtocolsList) {
            // Reads the local custom data file chosen by GroupList[0]. The file must exist in
            // ProtocolsDir, or ReadAllLines throws.
            string vehicleFile = VehicleInfo.First(x => x.VehicleGroup.Equals((VEHICLE_TYPE)Common.GetEnumItemFromDefaultValue(GroupList[0].ID, typeof(VEHICLE_TYPE)))).VehiclesFileName
            + VehicleList.DefaultCustomSuffix + VehicleList.DefaultDataFileExt;

            foreach(string vehicleLine in File.ReadAllLines(Path.Combine(ProtocolsDir, vehicleFile))) {
                // Fields 13 and 14 of each semicolon-separated line hold the protocol and
                // subprotocol IDs, and a subprotocol of "000" is skipped. Every line needs at
                // least 15 fields, or indexing throws.
                string protocolID = vehicleLine.Split(';')[13];
                string subprotocolID = vehicleLine.Split(';')[14];
                ProtocolsList.Add(protocolID);
                if(!subprotocolID.Equals("000"))
                    ProtocolsList.Add(subprotocolID);
            }

            // New IDs are appended to whatever the list already held, and duplicates are then
            // removed. The reassignment through ref gives the caller a new list object.
            ProtocolsList = ProtocolsList.Distinct().ToList();
        }

        /// <summary>
        /// Check if a protocol file is installed and available
        /// </summary>
        public static bool IsProtocolInstalled(string FileName) {
            bool Result = false;
            // Returns true only for files whose name starts with PF, PI, RT or RI, ignoring case,
            // and whose name contains none of the entries in ProtocolsList. Example: with
            // ProtocolsList ["123"], "pf123.x" gives false, "PF456.x" gives true, and "AB456.x"
            // gives false.
            string[] ProtocolTestTypeArray = new String[] { "PF", "PI", "RT", "RI" };

            string myFile = Path.GetFileName(FileName);
            if(ProtocolTestTypeArray.Any(x => myFile.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
                Result = !ProtocolsList.Any(x => myFile.Contains(x));

            return Result;
        }

        /// <summary>
        /// Check if there's a wrong custom vehicle list for group installed
        /// </summary>
        public static bool IsWrongVehicleList(string FileName) {
            bool Result = false;
            // Compares the upper-cased base name against each VehiclesFileName, such as AUTO or
            // MOTO. There is no break, so when several entries match, the last one decides the
            // result.
            string myFile = Path.GetFileNameWithoutExtension(FileName).ToUpper();

            foreach(s_VEHICLE_INFO vehicle in VehicleInfo) {
                if(myFile.Contains(vehicle.VehiclesFileName)) {
                    Result = !GroupList.Any(x => x.ID == Common.GetEnumDefaultValue(vehicle.VehicleGroup));
                }
            }

            return Result;
        }

        public static string DefaultVehiclesFileName(string VehicleGroup) {
            // Maps a group ID string to its VEHICLE_TYPE through the enum default values, then
            // returns that entry's VehiclesFileName. It throws if no table entry has that type.
            var VehicleEnum = (VEHICLE_TYPE)Common.GetEnumItemFromDefaultValue(VehicleGroup, typeof(VEHICLE_TYPE));
            return StaticGlobals.VehicleInfo.First(x => x.VehicleGroup == VehicleEnum).VehiclesFileName;
        }

        /// <summary>
        /// Make multiline text with Vehicle List selected in template
        /// </summary>
        /// <param name="Data">Template structure</param>
        /// <param name="fullList">Force to returns all the line and decides the maximum vehicle list to return</param>
        /// <returns>Return string with vehicle brands</returns>
        public static string TemplateVehicleListInfo(s_TEMPLATE Data, bool fullList) {
            int i;
            int Counter;
            bool Expand;
            string Result = "";

            // Templates of version "1.00" list the brands stored in the template. Other versions
            // load the referenced or default vehicle list and show its distinct brands.
            if(Data.Version == "1.00") {
                // With maxVehicles = 5 and 7 brands, fullList false gives five lines followed by
                // "...", while fullList true gives all seven lines and no marker.
                Expand = (fullList) ? false : (Data.VehicleList.Count > maxVehicles);
                Counter = (Expand) ? maxVehicles : Data.VehicleList.Count;
                for(i = 0; i < Counter; i++) {
                    Result = Result + Data.VehicleList[i].Brand + Environment.NewLine;
                }

                if(Expand)
                    Result += "...";
            }
            else {
                string vFileName;
                if(!String.IsNullOrEmpty(Data.VehiclesFileName))
                    vFileName = Data.VehiclesFileName;
                else
                    vFileName = DefaultVehiclesFileName(Data.VehicleGroup);

                // The list file is read from ProtocolsDir with DefaultListFileExt appended, so
                // vFileName must not carry an extension.
                s_VEHICLE_FILE VehicleData = new s_VEHICLE_FILE(Data.VehicleGroup);
                VehicleList.LoadFromFile(ProtocolsDir + "\\" + vFileName + VehicleList.DefaultListFileExt, ref VehicleData);

                // Brands are listed in the order in which each brand first appears in the file.
                var group = VehicleData.Vehicles.GroupBy(x => x.Brand);

                Expand = (fullList) ? false : (group.Count() > maxVehicles);
                Counter = (Expand) ? maxVehicles : group.Count();

                for(i = 0; i < Counter; i++) {
                    Result = Result + group.ElementAt(i).Key + Environment.NewLine;
                }

                if(Expand)
                    Result += "...";
            }

            return Result;
        }

        public static int CreateCustomVehicleList() {
            int Ret;
            Byte[] packBuffer = null;

            // Downloads the device's custom data file for the first group, always from device 0.
            string DevPathFileName = "\\user\\" + DefaultVehiclesFileName(GroupList.ElementAt(0).ID) + VehicleList.DefaultCustomSuffix + VehicleList.DefaultDataFileExt;
            Ret = PWGIII.DownloadFile(0, DevPathFileName, ref packBuffer);
            if(Ret != PWGCOMMSERR_NOERROR) {
                // In this case the device has no custom file, so a leftover local custom list is
                // deleted and 0 is returned. Any other device error is returned as is.
                if(Ret == PWGCOMMSERR_INVALIDFILE) {      //not present in device
                    if(File.Exists(ProtocolsDir + "\\" + DefaultVehiclesFileName(GroupList.ElementAt(0).ID) + VehicleList.DefaultCustomSuffix + VehicleList.DefaultListFileExt))
                        File.Delete(ProtocolsDir + "\\" + DefaultVehiclesFileName(GroupList.ElementAt(0).ID) + VehicleList.DefaultCustomSuffix + VehicleList.DefaultListFileExt);
                    return 0;
                }
                else return Ret;
            }

            // The device file is decoded with the system default code page, and the first
            // semicolon field of each non-empty line is taken as a vehicle ID.
            string[] fileLines = Encoding.Default.GetString(packBuffer).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            List<string> filterCodes = new List<string>(fileLines.ToList().Select(x => x.Split(';')[0])).ToList();

            s_VEHICLE_FILE vehList = new s_VEHICLE_FILE(GroupList.ElementAt(0).ID);
            VehicleList.LoadFromFile(ProtocolsDir + "\\" + DefaultVehiclesFileName(GroupList.ElementAt(0).ID) + VehicleList.DefaultListFileExt, ref vehList);
            // Keeps only the vehicles of the full group list whose ID appears on the device. For
            // example, device IDs A1 and B2 keep just those two vehicles. The result is then saved
            // as the local custom list.
            vehList.Vehicles = vehList.Vehicles.Where(x => filterCodes.Contains(x.ID)).Select(y => y).ToList();
            VehicleList.SaveToFile(vehList, ProtocolsDir + "\\" + DefaultVehiclesFileName(GroupList.ElementAt(0).ID) + VehicleList.DefaultCustomSuffix + VehicleList.DefaultListFileExt);

            return 0;
        }

        /// <summary>
        /// Remove vehicle lists from Protocol directory if there's the associated group is not present in local Database
        /// </summary>
        public static void ClearUnusedVehicleList() {
            // A list file is deleted only when its base name equals a VehiclesFileName exactly,
            // ignoring case, and that vehicle's group is missing from GroupList. Any other name is
            // left alone.
            if(Directory.GetFiles(ProtocolsDir).Length != 0) {
                List<string> ProtocolList = Directory.GetFiles(ProtocolsDir, "*"+VehicleList.DefaultListFileExt).ToList();
                foreach(string ProtocolFile in ProtocolList) {
                    string FileName = Path.GetFileNameWithoutExtension(ProtocolFile);
                    if(VehicleInfo.Any(x => x.VehiclesFileName.Equals(FileName, StringComparison.OrdinalIgnoreCase))) {
                        string VehicleID = Common.GetEnumDefaultValue(VehicleInfo.First(v => v.VehiclesFileName.Equals(FileName, StringComparison.OrdinalIgnoreCase)).VehicleGroup);
                        if(!GroupList.Any(z => z.ID.Equals(VehicleID))) {
                            File.Delete(ProtocolFile);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Show help window on forground ready to display text dynamic info according to current module page/action being executed
        /// </summary>
        /// <param name="MessageText">Text to show</param>
        /// <param name="FileName">File name to find help strings</param>
        public static void ShowHelp(String MessageText, string FileName) {
            // Init runs before Show, so the window opens with the new text. BringToFront raises it
            // above the other windows.
            HelpForm.Init(MessageText, FileName);
            HelpForm.Show();
            HelpForm.BringToFront();
        }

        /// <summary>
        /// Handles main form messages from interface thrhough Class libraries
        /// </summary>
        public static void SetMessageHandle(IntPtr Handle) {
            // Both components get the same window handle for their messages.
            PWGIII.SetMessageHandle(Handle);
            PWGService.SetMessageHandle(Handle);
        }

        public static void ResetMessageHandle() {
            // Restores both components to the main form's handle. Main must already be set, or
            // this throws.
            PWGIII.SetMessageHandle(Main.Handle);
            PWGService.SetMessageHandle(Main.Handle);
        }

        public static void ForceDatabaseConversion() {
            // Prefixes are the first six characters of each .dat base name, without duplicates.
            // For example, "AUTO01a.dat" and "AUTO01b.dat" both give "AUTO01". A .dat base name
            // shorter than six characters makes Substring throw.
            string[] aList = Directory.GetFiles(DBDiffDir, "*.dat").Select(x => Path.GetFileNameWithoutExtension(x).Substring(0, 6)).Distinct().ToArray();
            bool NeedDiff = Directory.GetFiles(DBDiffDir, "*.dev").Length != 0;

            // Runs only when at least one .dat and at least one .dev file are present.
            if(aList.Length != 0 & NeedDiff) {
                foreach(string myAuto in aList) {
                    // A .pck is created for every prefix, even if no .dev file matches it. An
                    // existing .pck of the same name is replaced.
                    ZipOutputStream DiffPckFile = new ZipOutputStream(Path.Combine(DBDiffDir, myAuto+".pck"));
                    foreach(string MyNewData in Directory.GetFiles(DBDiffDir, "*.dev")) {
                        if(Path.GetFileName(MyNewData).StartsWith(myAuto)) {
                            MemoryStream inNewData = new MemoryStream(File.ReadAllBytes(MyNewData));
                            DiffPckFile.PutNextEntry(Path.GetFileName(MyNewData));
                            DiffPckFile.Write(inNewData.ToArray(), 0, (int)inNewData.Length);
                            // Each .dev file is deleted right after being added, so a .dev is
                            // packed into the archive of only the first prefix it starts with.
                            File.Delete(MyNewData);
                        }
                    }
                    
                    DiffPckFile.Close();
                }
            }
        }

        /// <summary>
        /// Upgrade graphic images on the device from local template ZIP data file
        /// </summary>
        /// <param name="dataPath">Template file path</param>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateGraphics(string dataPath, s_TEMPLATE TEMPLATE, int DeviceIndex) {
            int Ret = 0;

            // The graphics archive is named from the template's GraphicsFileName with a .GPH
            // extension inside dataPath. If that file does not exist the constructor throws.
            ZipFile dataFile = new ZipFile(dataPath + "\\" + TEMPLATE.GraphicsFileName + ".GPH");
            ZipEntry entry = null;

            for(int i = 0; i < dataFile.Entries.Count; i++) {
                entry = dataFile.Entries.ElementAt(i);
                if(entry == null)
                    break;

                String fileName = Path.GetFileName(entry.FileName);

                // Only .bmp entries, matched ignoring case, are uploaded. Each one is extracted to
                // memory and announced on the progress form first.
                if(Path.GetExtension(fileName).Equals(".bmp", StringComparison.OrdinalIgnoreCase)) {
                    MemoryStream packBuffer = new MemoryStream();
                    entry.Extract(packBuffer);
                    progressForm.SetMessage(fileName);
                    Ret = PWGIII.Upload_Image(DeviceIndex, packBuffer, fileName);
                    // The first upload failure stops the loop. The method returns the last Ret,
                    // which is 0 when the archive holds no bitmaps.
                    if(Ret != PWGCOMMSERR_NOERROR)
                        break;
                }
            }
            dataFile.Dispose();
            return Ret;
        }

        /// <summary>
        /// Upgrade language index with language list declared in template
        /// </summary>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateLanguageIndex(s_TEMPLATE TEMPLATE, int DeviceIndex) {
            int Ret, idx;

            idx = 8000; //AUTO
            MemoryStream IndexFile = new MemoryStream();
            foreach(s_TEMPLATE_LANGUAGE LNG in TEMPLATE.LanguageList) {
                // Each language gets a numbered line built from idx, the language's extension
                // followed by "1", and its description. The first line starts "M8000;", the next
                // "M8001;", in template order.
                String MyLang = "M" + idx.ToString("D4") + ";" + PWGTemplate.GetDefaultExtension(LNG.ID) + "1;" + PWGTemplate.GetDeviceDesc(LNG.ID) + Environment.NewLine;
                IndexFile.Write(Encoding.Default.GetBytes(MyLang), 0, Encoding.Default.GetByteCount(MyLang));
                idx++;
            }

            String outFile = PWGTemplate.DefaultLanguageFileName + ".IDX";
            progressForm.SetMessage(outFile);
            Ret = PWGIII.Upload_Language(DeviceIndex, IndexFile.ToArray(), outFile);
            if(Ret != PWGCOMMSERR_NOERROR)  //MANDATORY
                return Ret;

            return 0;
        }

        /// <summary>
        /// Upgrade custom language files from local template LNG/DLG
        /// </summary>
        /// <param name="dataPath">Template file path</param>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateCustomLanguages(string dataPath, s_TEMPLATE TEMPLATE, int DeviceIndex) {
            int Ret;

            foreach(s_TEMPLATE_LANGUAGE LNG in TEMPLATE.LanguageList) {
                // A language with no file name, or whose .LNG file is missing, is skipped
                // silently. Only an upload failure stops the method.
                if(!String.IsNullOrEmpty(LNG.FileName)) {
                    String sourceFile = (dataPath + "\\" + LNG.FileName) + ".LNG";
                    if(File.Exists(sourceFile)) {
                        progressForm.SetMessage(Path.GetFileName(sourceFile));
                        // On the device the file is named by the language extension followed by
                        // "2", while the index built by UpgradeTemplateLanguageIndex names each
                        // language with "1".
                        Ret = PWGIII.Upload_Language(DeviceIndex, sourceFile, PWGTemplate.GetDefaultExtension(LNG.ID) + "2");
                        if(Ret != PWGCOMMSERR_NOERROR)  //MANDATORY
                            return Ret;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Upgrade custom Datalogging language files from local template DLG
        /// </summary>
        /// <param name="dataPath">Template file path</param>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateCustomDatalogging(string dataPath, s_TEMPLATE TEMPLATE, int DeviceIndex) {
            int Ret;

            foreach(s_TEMPLATE_LANGUAGE LNG in TEMPLATE.LanguageList) {
                // Same flow as the custom languages, but it uses DlfileName, the .DLG extension
                // and the datalogging upload command.
                if(!String.IsNullOrEmpty(LNG.DlfileName)) {
                    String sourceFile = (dataPath + "\\" + LNG.DlfileName) + ".DLG";
                    if(File.Exists(sourceFile)) {
                        progressForm.SetMessage(Path.GetFileName(sourceFile));
                        Ret = PWGIII.Upload_Datalogging_Language(DeviceIndex, sourceFile, PWGTemplate.GetDefaultExtension(LNG.ID) + "2");
                        if(Ret != PWGCOMMSERR_NOERROR)  //MANDATORY
                            return Ret;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Upgrade device brightness with template value
        /// </summary>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateBrightness(s_TEMPLATE TEMPLATE, int DeviceIndex) {
            // An empty brightness string means "leave as is" and sends nothing. Any other value
            // must parse as a 16-bit integer, or Convert.ToInt16 throws.
            if(TEMPLATE.Brightness == "")
                return 0;

            int Ret = 0;

            Ret = PWGIII.Set_Brightness(DeviceIndex, Convert.ToInt16(TEMPLATE.Brightness));
            if(Ret != PWGCOMMSERR_NOERROR)
                return Ret;
            else
                return 0;
        }

        /// <summary>
        /// Upgrade ECU management flags with template value
        /// </summary>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateManagementEcu(s_TEMPLATE TEMPLATE, int DeviceIndex) {
            int Ret = 0;
            // The comparison is a case-insensitive string comparison, not a numeric one. "1.00" is
            // below "1.50" and skips the command, while "1.50" sends it.
            if(string.Compare(TEMPLATE.Version, "1.50", true) < 0)
                return 0;

            Ret = PWGIII.Set_EcuManagement(DeviceIndex, TEMPLATE.ManageEcu, TEMPLATE.ManageType);
            if(Ret != PWGCOMMSERR_NOERROR)
                return Ret;
            else
                return 0;
        }

        /// <summary>
        /// Upgrade device name with template value
        /// </summary>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateReseller(s_TEMPLATE TEMPLATE, int DeviceIndex) {
            int Ret;
            Byte[] packBuffer = null;
            string DevPathFileName = "\\user\\Reseller.dat";

            // The device name is stored as system default code page bytes in Reseller.dat. The
            // progress form shows "Reseller".
            packBuffer = Encoding.Default.GetBytes(TEMPLATE.DeviceName);

            progressForm.SetMessage(Path.GetFileNameWithoutExtension(DevPathFileName));
            Ret = PWGIII.UploadFile(DeviceIndex, DevPathFileName, packBuffer, packBuffer.Length);
            if(Ret != PWGCOMMSERR_NOERROR) //MANDATORY
                return Ret;

            return 0;
        }

        /// <summary>
        /// Upgrade language startup with template info
        /// </summary>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateStartupLanguage(s_TEMPLATE TEMPLATE, int DeviceIndex) {
            int Ret;

            // Picks the first language marked Startup and sends its extension as the device's
            // startup language.
            s_TEMPLATE_LANGUAGE StartLang = TEMPLATE.LanguageList.Find(x => x.Startup);
            progressForm.SetMessage("Startup: " + PWGTemplate.GetDeviceDesc(StartLang.ID));
            Ret = PWGIII.Set_Language(DeviceIndex, Encoding.Default.GetBytes(PWGTemplate.GetDefaultExtension(StartLang.ID)));
            if(Ret != PWGCOMMSERR_NOERROR)  //MANDATORY
                return Ret;

            return 0;
        }

        /// <summary>
        /// Set the vehicles list file in device to create restriction in the device
        /// </summary>
        /// <param name="TEMPLATE">Template structure</param>
        /// <returns>Returns 0 = Ok, others Error</returns>
        public static int UpgradeTemplateVehicleList(string dataPath, s_TEMPLATE TEMPLATE, int DeviceIndex, bool ToBeConfigured) {
            int Ret;
            Byte[] packBuffer = null;

            // The device-side custom data file name comes from the template's vehicle group. The
            // First lookup throws if no VehicleInfo entry matches that group.
            string vehicleFile = VehicleInfo.First(x => Common.GetEnumDefaultValue(x.VehicleGroup).Equals(TEMPLATE.VehicleGroup)).VehiclesFileName + VehicleList.DefaultCustomSuffix + VehicleList.DefaultDataFileExt;
            string DevPathFileName = "\\user\\" + vehicleFile;

            // An empty VehiclesFileName selects the older brand-list form. Otherwise the template
            // carries its own list file.
            if(String.IsNullOrEmpty(TEMPLATE.VehiclesFileName)) { //TYPE 1.00
                // Unless the device is still being configured, any old custom data file is
                // removed, and a missing file is tolerated.
                if(!ToBeConfigured) {
                    Ret = PWGIII.Delete_File(DeviceIndex, DevPathFileName);
                    if((Ret != PWGCOMMSERR_NOERROR) && (Ret != PWGCOMMSERR_FILENOTFOUND))
                        return Ret;
                }

                string ConfigFileName = "\\user\\Automfg.dat";
                // Writes Automfg.dat with one brand per line when the template lists brands.
                // Otherwise it deletes that file under the same ToBeConfigured rule.
                if(TEMPLATE.VehicleList.Count > 0) {
                    MemoryStream fileContent = new MemoryStream();
                    foreach(s_TEMPLATE_VEHICLE myVehicle in TEMPLATE.VehicleList) {
                        string Row = myVehicle.Brand + Environment.NewLine;
                        fileContent.Write(Encoding.Default.GetBytes(Row), 0, Encoding.Default.GetByteCount(Row));
                    }

                    progressForm.SetMessage(ConfigFileName);
                    Ret = PWGIII.UploadFile(DeviceIndex, ConfigFileName, fileContent.ToArray(), (int)fileContent.Length);
                    if(Ret != PWGCOMMSERR_NOERROR) //MANDATORY
                        return Ret;
                }
                else {
                    if(!ToBeConfigured) {
                        Ret = PWGIII.Delete_File(DeviceIndex, ConfigFileName);
                        if((Ret != PWGCOMMSERR_NOERROR) && (Ret != PWGCOMMSERR_FILENOTFOUND))
                            return Ret;
                    }
                }
            }
            else {      //TYPE 1.50
                // The template's list file is copied over the local custom list in ProtocolsDir,
                // so local lookups match what the device will get.
                string backupFilename = Path.Combine(dataPath, TEMPLATE.VehiclesFileName + VehicleList.DefaultListFileExt);
                string PathFileName = Path.Combine(ProtocolsDir, VehicleInfo.First(x => Common.GetEnumDefaultValue(x.VehicleGroup).Equals(TEMPLATE.VehicleGroup)).VehiclesFileName + VehicleList.DefaultCustomSuffix + VehicleList.DefaultListFileExt);
                File.Copy(backupFilename, PathFileName, true);

                s_VEHICLE_FILE vehList = new s_VEHICLE_FILE(TEMPLATE.VehicleGroup);
                VehicleList.LoadFromFile(backupFilename, ref vehList);

                // (0x02 << 8) | 0x00 is 0x0200, which is 512. It is split back into major 512 >> 8
                // = 2 and minor 512 & 0xFF = 0, so the DAT file is written as version 2.0.
                ushort Version = (0x02 << 8) | 0x00;
                string localFile = dataPath + "\\" + TEMPLATE.VehiclesFileName + VehicleList.DefaultDataFileExt;
                VehicleList.SaveToDAT(vehList, localFile, new System.Version(Version >> 8, Version & 0x00FF));

                progressForm.SetMessage(DevPathFileName);
                // The DAT file written just above, next to the template, is read back and uploaded
                // as the device's custom data file.
                packBuffer = new MemoryStream(File.ReadAllBytes(localFile)).ToArray();
                Ret = PWGIII.UploadFile(DeviceIndex, DevPathFileName, packBuffer, packBuffer.Length);
                if(Ret != PWGCOMMSERR_NOERROR) //MANDATORY
                    return Ret;
            }

            return 0;
        }

        public static void SetLanguage(string currentLanguage) {
            // The language is set before TranslateAll, so the texts are redrawn in the new
            // language.
            LOC.SetLanguage(currentLanguage);
            LOC.TranslateAll();
        }

        public static Image MakePreview(string FileName) {
            ImageAttributes ia = new ImageAttributes();

            // The canvas size is chosen by whether the file name contains the second screen-size
            // tag. Every other name gets the first size.
            Image im = (FileName.Contains(PWGScreenDimension.ScreenSize[1])) ?
                  new Bitmap(PWGScreenDimension.ImageDimensions[1, (int)PWGScreenDimension.Dim.Width],
                      PWGScreenDimension.ImageDimensions[1, (int)PWGScreenDimension.Dim.Height])
                      : new Bitmap(PWGScreenDimension.ImageDimensions[0, (int)PWGScreenDimension.Dim.Width],
                      PWGScreenDimension.ImageDimensions[0, (int)PWGScreenDimension.Dim.Height]);

            // Black pixels in the drawn bitmaps become transparent, so the parts of the canvas
            // behind them stay visible.
            ia.SetColorKey(Color.Black, Color.Black, ColorAdjustType.Default);

            // The preview is a quarter of the canvas in each dimension. For example, a 400x240
            // canvas gives a 100x60 thumbnail.
            Size newSize = new Size((im.Width / 4), (im.Height / 4));

            ZipFile file = new ZipFile(FileName);
            foreach(ZipEntry entry in file) {
                if(Path.GetFileName(entry.FileName).Equals("logo.bmp", StringComparison.OrdinalIgnoreCase)) {
                    MemoryStream myStream = new MemoryStream();
                    entry.Extract(myStream);
                    Image myLogo = new Bitmap(myStream);
                    using(Graphics graphics = Graphics.FromImage(im)) {
                        graphics.DrawImage(myLogo, new Rectangle(0, 0, myLogo.Width, myLogo.Height), 0, 0, myLogo.Width, myLogo.Height, GraphicsUnit.Pixel, ia);
                        // The break exits the foreach after the first matching logo. The using
                        // block disposes the Graphics object on the way out.
                        break;
                    }
                }
            }

            foreach(ZipEntry entry in file) {
                if(Path.GetFileName(entry.FileName).Equals("Cmmnu01.bmp", StringComparison.OrdinalIgnoreCase)) {
                    MemoryStream myStream = new MemoryStream();
                    entry.Extract(myStream);
                    Image mySplash = new Bitmap(myStream);
                    using(Graphics graphics = Graphics.FromImage(im)) {
                        // The menu bitmap is drawn at offset (20,10) over the logo, and only its
                        // first match is used.
                        graphics.DrawImage(mySplash, new Rectangle(20, 10, mySplash.Width, mySplash.Height), 0, 0, mySplash.Width, mySplash.Height, GraphicsUnit.Pixel, ia);
                        break;
                    }
                }
            }

            var myCallBack = new Image.GetThumbnailImageAbort(ThumbnailCallback);
            file.Dispose();
            // The archive is disposed before the thumbnail is made. The drawing is already in the
            // in-memory canvas, so the thumbnail does not need the archive.
            return im.GetThumbnailImage((int)newSize.Width, (int)newSize.Height, myCallBack, IntPtr.Zero);
        }

        /// <summary>
        /// Returning false means thumbnail creation is never aborted.
        /// </summary>
        private static bool ThumbnailCallback() { return false; }

        /// <summary>
        /// Save software error log in a Zipped file for software enhacement
        /// </summary>
        /// <param name="Ex">Exception to log</param>
        public static void WriteSoftwareLog(Exception Ex) {
            string sLogName = "SwLog.err";
            bool isSwLogPresent = false;

            if(File.Exists(sLogName))
                isSwLogPresent = true;

            string Logtext = Ex.Message;
            // The file name uses day, month, year, then hours, minutes and seconds without
            // padding. Two errors within the same second share a name, and the second overwrites
            // the first.
            string myErrFile = DateTime.Now.ToString("ddMMyyyyHms") + ".log";
            StreamWriter file = new StreamWriter(myErrFile, false, Encoding.Default);
            file.WriteLine(DateTime.Now.ToString());
            file.WriteLine("");
            file.WriteLine("Exception: " + Ex.GetType().ToString());
            file.WriteLine("Error: " + Ex.Message);
            file.WriteLine("Source: " + Ex.Source);
            file.WriteLine("Inner: " + Ex.InnerException);
            file.WriteLine("Stack: " + Ex.StackTrace);
            file.Close();

            ZipFile zipFile;
            // The details are added to the password-protected SwLog.err archive, which is opened
            // if present or created if not. The relative paths resolve against the current
            // directory.
            if(isSwLogPresent) {
                zipFile = ZipFile.Read(sLogName);
                zipFile.Password = "<ZIP_PASSWORD>";
                zipFile.AddFile(myErrFile);
                zipFile.Save();
            }
            else {
                zipFile = new ZipFile();
                zipFile.Password = "<ZIP_PASSWORD>";
                zipFile.AddFile(myErrFile);
                zipFile.Save(sLogName);
            }
            zipFile.Dispose();

            // The temporary text log is removed once it is stored in the archive.
            File.Delete(myErrFile);

            MessageBox.Show(Logtext, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // After showing the error, the user is asked whether to keep a copy. A cancelled save
            // dialog returns without copying, and a chosen file is overwritten with the whole
            // archive.
            if(LOC.QuestionMessage("IDS_SAVE_LOG").Equals(DialogResult.Yes)) {
                SaveFileDialog mySaveDialog = new SaveFileDialog();

                mySaveDialog.AddExtension = true;
                mySaveDialog.Filter = "Log file (.Err)|*.Err";
                if(!mySaveDialog.ShowDialog().Equals(DialogResult.OK))
                    return;

                File.Copy(sLogName, mySaveDialog.FileName, true);
            }
        }
    }
}
