/*
 * Drives StaticGlobals against a fresh PWGCommand device and package folders on disk: signing in,
 * package downloads, starting an installation, the custom vehicle list, and writing a template's
 * settings to the device. Each test runs inside OnGui. Most start with NewDevice, which replaces
 * the shared StaticGlobals.PWGIII, so DeviceFile and PutOnDevice reach the current test's device.
 * Package writes under the folder named by PWGSERVICE_DIR, creating a temp folder and setting the
 * variable on first use, so packages last for the whole process unless rewritten under the same
 * id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PWGCOMMAND;
using PWGGlobals;
using PWGSERVICE;
using PWGTEMPLATE;
using Xunit;
using static GlobalsTests;
using static Helpers;

public class DeviceTests
{
    static string DeviceFile(string path)
    {
        byte[] data = null;
        // Device files are read as Encoding.Default text. A nonzero DownloadFile result gives
        // null, which tests use to assert a file was not written.
        return StaticGlobals.PWGIII.DownloadFile(0, path, ref data) == 0 ? Encoding.Default.GetString(data) : null;
    }

    static void PutOnDevice(string path, string text)
    {
        byte[] data = Encoding.Default.GetBytes(text);
        StaticGlobals.PWGIII.UploadFile(0, path, data, data.Length);
    }

    static PWGCommand NewDevice()
    {
        ForgetSignature();
        // Replaces the shared device used by StaticGlobals. Call it before any helper that reads
        // or writes device files.
        return StaticGlobals.PWGIII = new PWGCommand();
    }

    /// <summary>A package of the service stand-in: a folder under PWGSERVICE_DIR with its files and VERSION</summary>
    static void Package(string id, string version, params string[] files)
    {
        string root = Environment.GetEnvironmentVariable("PWGSERVICE_DIR");
        // The folder is created once and kept in the environment variable for later calls.
        if (root == null)
            Environment.SetEnvironmentVariable("PWGSERVICE_DIR", root = TempDir());
        string dir = Path.Combine(root, id);
        // Deleting the package folder first makes a second call with the same id replace its files
        // rather than add to them, as the move from 0100 to 0102 needs.
        if (Directory.Exists(dir))
            Directory.Delete(dir, true);
        foreach (string file in files)
        {
            // File names may hold subfolders such as lib/ or Languages/. Each file's content is
            // "content of " plus its relative name, so tests can tell which file arrived.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file)));
            File.WriteAllText(Path.Combine(dir, file), "content of " + file);
        }
        File.WriteAllText(Path.Combine(dir, "VERSION"), version);
    }

    [Fact]
    public void SignsInAndEndsUnlockAndEraseAtTheLicenceRefusal() => OnGui(() =>
    {
        NewDevice();
        string error = "";
        // After signing in, the device log holds the single line FE0000.
        Assert.Equal(0, StaticGlobals.MakeSignature(0, ref error));
        Assert.Equal("FE0000\r\n", DeviceFile("LOG/PWG.LOG"));

        // Unlock and erase both stop with PWGSERR_LICENSE and the same message. error is reset
        // between them so the second message is not the first one left over.
        Assert.Equal(CPWGService.PWGSERR_LICENSE, StaticGlobals.UnlockDevice(0, ref error));
        Assert.Equal("Licence refused", error);
        error = "";
        Assert.Equal(CPWGService.PWGSERR_LICENSE, StaticGlobals.EraseDevice(0, ref error));
        Assert.Equal("Licence refused", error);
    });

    [Fact]
    public void DownloadsUpdaterDllsAndTestProtocolsThatChanged() => OnGui(() =>
    {
        NewDevice();
        Package("PWG3Updater", "0100", "Updater.exe", "lib/Updater.dll");
        Package("PWG3dll", "0100", "Protocol087.dll");
        Package("PWG3Test", "0100", "PF087_1.tst", "PF112_1.tst");
        string dir = TempDir(), error = "";
        File.WriteAllText(Path.Combine(dir, "Updater.exe"), "content of Updater.exe");
        // The local Updater.exe already has the package's content, and its write time staying
        // unchanged shows DownloadUpdater leaves it alone. Updater.dll has other content and is
        // replaced by lib/Updater.dll, placed directly in dir.
        File.SetLastWriteTimeUtc(Path.Combine(dir, "Updater.exe"), new DateTime(2020, 1, 1));
        File.WriteAllText(Path.Combine(dir, "Updater.dll"), "old");

        Assert.Equal(0, StaticGlobals.DownloadUpdater("PWG3Updater", dir, ref error));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(Path.Combine(dir, "Updater.exe")));
        Assert.Equal("content of lib/Updater.dll", File.ReadAllText(Path.Combine(dir, "Updater.dll")));

        Assert.Equal(0, StaticGlobals.DownloadDLLs(dir));
        Assert.Equal("content of Protocol087.dll", File.ReadAllText(Path.Combine(dir, "Protocol087.dll")));

        // The report names PF087_1 with the CRC of the package copy, in upper case and under
        // another folder, yet it still matches. So only PF112_1 is downloaded.
        uint crc = new CRCCOMPUTE.CRC32().Calculate(Encoding.Default.GetBytes("content of PF087_1.tst"));
        Assert.Equal(0, StaticGlobals.DownloadTestProtocols(dir, new List<s_REPORT> { new s_REPORT { FileName = @"C:\Reports\PF087_1.TST", CRC32 = crc } }));
        Assert.False(File.Exists(Path.Combine(dir, "PF087_1.tst")));
        Assert.Equal("content of PF112_1.tst", File.ReadAllText(Path.Combine(dir, "PF112_1.tst")));
    });

    [Fact]
    public void DownloadsAnInstallationOnlyWhenItIsNewer() => OnGui(() =>
    {
        NewDevice();
        string dir = TempDir(), error = "";
        Package("PWG3Setup", "0100", "Old.exe");
        // Version 0100 puts no files into the empty folder, while 0102 below arrives with its
        // subfolders kept.
        Assert.Equal(0, StaticGlobals.DownloadInstallation("PWG3Setup", dir, ref error));
        Assert.Empty(Directory.GetFileSystemEntries(dir));

        Package("PWG3Setup", "0102", "PWG3.exe", "Languages/it-IT.txt");
        Assert.Equal(0, StaticGlobals.DownloadInstallation("PWG3Setup", dir, ref error));
        Assert.Equal("content of Languages/it-IT.txt", File.ReadAllText(Path.Combine(dir, "Languages", "it-IT.txt")));
        Assert.True(File.Exists(Path.Combine(dir, "PWG3.exe")));

        // An unknown id returns PWGSERR_NOPACKAGE, with the id in the message.
        Assert.Equal(CPWGService.PWGSERR_NOPACKAGE, StaticGlobals.DownloadInstallation("NoSuchPackage", dir, ref error));
        Assert.Equal("Package not found: NoSuchPackage", error);
    });

    [Fact]
    public void StartsTheUpdaterWithTheDownloadedInstallation() => OnGui(() =>
    {
        // A unique name keeps a run from seeing a file left by an earlier one.
        string name = "installed-" + Guid.NewGuid().ToString("N") + ".txt";
        StaticGlobals.UpdateDir = TempDir();
        File.WriteAllText(Path.Combine(StaticGlobals.UpdateDir, name), "new version");
        StaticGlobals.StartInstallation("PWG3Setup");
        string installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        Stopwatch wait = Stopwatch.StartNew();
        // StartInstallation can return before the copy is done. The loop polls up to 60 seconds
        // for the file in the application folder, then waits 200 ms more before reading it.
        while (!File.Exists(installed) && wait.Elapsed < TimeSpan.FromSeconds(60))
            Thread.Sleep(100);
        Thread.Sleep(200);
        Assert.Equal("new version", File.ReadAllText(installed));
        File.Delete(installed);
    });

    [Fact]
    public void KeepsTheCustomVehicleListOfTheDevice() => OnGui(() =>
    {
        NewDevice();
        string dir = TempDir(), local = Path.Combine(dir, "AUTO_C.dat");
        UseGroup("CAR", dir);
        File.WriteAllText(local, "stale");
        // With no list on the device, the stale local AUTO_C.dat is deleted and false is returned.
        Assert.False(StaticGlobals.IsCustomVehicleListPresent(0));
        Assert.False(File.Exists(local));

        PutOnDevice("USER/AUTO_C.dat", "V1;Fiat\r\nV3;Alfa\r\n");
        Assert.True(StaticGlobals.IsCustomVehicleListPresent(0));
        Assert.Equal("V1;Fiat\r\nV3;Alfa\r\n", File.ReadAllText(local));
        // The local copy keeps its backdated write time, so an existing local copy is not written
        // again.
        File.SetLastWriteTimeUtc(local, new DateTime(2020, 1, 1));
        Assert.True(StaticGlobals.IsCustomVehicleListPresent(0));
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTimeUtc(local));

        // AUTO.lst lists three vehicles. Only V1 and V3, named in the device list, end up in
        // AUTO_C.lst, one per line with a trailing CRLF.
        File.WriteAllText(Path.Combine(dir, "AUTO.lst"), string.Join("\r\n", Vehicle("V1", "Fiat"), Vehicle("V2", "Fiat"), Vehicle("V3", "Alfa")));
        Assert.Equal(0, StaticGlobals.CreateCustomVehicleList());
        Assert.Equal(Vehicle("V1", "Fiat") + "\r\n" + Vehicle("V3", "Alfa") + "\r\n", File.ReadAllText(Path.Combine(dir, "AUTO_C.lst")));

        // Once the device list is gone, CreateCustomVehicleList still returns 0 but removes
        // AUTO_C.lst.
        StaticGlobals.PWGIII.Delete_File(0, "USER/AUTO_C.dat");
        Assert.Equal(0, StaticGlobals.CreateCustomVehicleList());
        Assert.False(File.Exists(Path.Combine(dir, "AUTO_C.lst")));
    });

    /// <summary>A template folder of the given version, with a new device and the car group to write it to</summary>
    static s_TEMPLATE Template(string version, out string dir)
    {
        NewDevice();
        UseGroup("CAR", TempDir());
        dir = TempDir();
        Gph(dir, "Graphics");
        File.WriteAllText(Path.Combine(dir, "Custom_ITA.LNG"), "menu texts");
        File.WriteAllText(Path.Combine(dir, "Custom_ITA.DLG"), "datalog texts");
        File.WriteAllText(Path.Combine(dir, "MyCars.lst"), Vehicle("V1", "Fiat") + "\r\n" + Vehicle("V3", "Alfa") + "\r\n");
        // Version 1.00 gets no vehicles file name, which in the 1.00 test leads to a brand list
        // being written instead. it-IT has custom menu and datalog files, fr-FR has none, and
        // de-DE is the startup language.
        return new s_TEMPLATE
        {
            Version = version, VehicleGroup = "CAR", VehiclesFileName = version == "1.00" ? "" : "MyCars", GraphicsFileName = "Graphics",
            VehicleList = new List<s_TEMPLATE_VEHICLE> { new s_TEMPLATE_VEHICLE { Brand = "Citro\u00ebn" }, new s_TEMPLATE_VEHICLE { Brand = "Alfa" } },
            LanguageList = new List<s_TEMPLATE_LANGUAGE> {
                new s_TEMPLATE_LANGUAGE { ID = "it-IT", FileName = "Custom_ITA", DlfileName = "Custom_ITA" },
                new s_TEMPLATE_LANGUAGE { ID = "fr-FR" },
                new s_TEMPLATE_LANGUAGE { ID = "de-DE", Startup = true } },
            Brightness = "7", ManageEcu = 1, ManageType = 2, DeviceName = "Garage Rossi"
        };
    }

    [Fact]
    public void WritesATemplateToTheDevice() => OnGui(() =>
    {
        string dir;
        s_TEMPLATE t = Template("1.50", out dir);
        Assert.Equal(0, StaticGlobals.UpgradeTemplateGraphics(dir, t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateLanguageIndex(t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateCustomLanguages(dir, t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateCustomDatalogging(dir, t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateBrightness(t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateManagementEcu(t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateReseller(t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateStartupLanguage(t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateVehicleList(dir, t, 0, false));

        Assert.NotNull(DeviceFile("IMAGES/logo.bmp"));
        Assert.NotNull(DeviceFile("IMAGES/Cmmnu01.bmp"));
        Assert.Null(DeviceFile("IMAGES/notes.txt"));
        // Language.IDX gets one line per template language in list order, numbered from M8000.
        // Each line holds a three-letter code plus 1 and the language's native name.
        string[] index = DeviceFile("LANGUAGE/Language.IDX").Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("M8000;ITA1;", index[0]);
        Assert.Equal("M8001;FRA1;fran\u00e7ais (France)", index[1]);
        Assert.StartsWith("M8002;DEU1;", index[2]);
        // Custom files land in LANGUAGE and DATALOG as the code plus 2. de-DE has no file name, so
        // no DEU2 is written.
        Assert.Equal("menu texts", DeviceFile("LANGUAGE/ITA2"));
        Assert.Equal("datalog texts", DeviceFile("DATALOG/ITA2"));
        Assert.Null(DeviceFile("LANGUAGE/DEU2"));
        Assert.Equal("7", DeviceFile("SETTINGS/BRIGHTNESS"));
        // ManageEcu and ManageType are written as two raw bytes, 1 then 2.
        Assert.Equal("\u0001\u0002", DeviceFile("SETTINGS/ECUMANAGEMENT"));
        Assert.Equal("Garage Rossi", DeviceFile("USER/Reseller.dat"));
        // The startup language is stored as its three-letter code.
        Assert.Equal("DEU", DeviceFile("SETTINGS/LANGUAGE"));
        // The local AUTO_C.lst is a copy of MyCars.lst, while the device copy keeps only the first
        // 18 fields of each vehicle line.
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "MyCars.lst")), File.ReadAllText(Path.Combine(StaticGlobals.ProtocolsDir, "AUTO_C.lst")));
        Assert.Equal(string.Join(";", Vehicle("V1", "Fiat").Split(';').Take(18)) + "\r\n" + string.Join(";", Vehicle("V3", "Alfa").Split(';').Take(18)) + "\r\n",
                     DeviceFile("USER/AUTO_C.dat"));
    });

    [Fact]
    public void AVersion100TemplateKeepsBrandsAndSkipsEcuManagement() => OnGui(() =>
    {
        string dir;
        s_TEMPLATE t = Template("1.00", out dir);
        // An empty brightness writes no setting, and version 1.00 skips ECU management as well.
        t.Brightness = "";
        // A device list is put in place first, so the call can be seen to delete it when writing
        // brands.
        PutOnDevice("USER/AUTO_C.dat", "V1");
        Assert.Equal(0, StaticGlobals.UpgradeTemplateBrightness(t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateManagementEcu(t, 0));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateVehicleList(dir, t, 0, false));
        Assert.Null(DeviceFile("SETTINGS/BRIGHTNESS"));
        Assert.Null(DeviceFile("SETTINGS/ECUMANAGEMENT"));
        Assert.Null(DeviceFile("USER/AUTO_C.dat"));
        // Brands are written in template order, one per line with Environment.NewLine, and
        // non-ASCII letters are kept.
        Assert.Equal("Citro\u00ebn" + Environment.NewLine + "Alfa" + Environment.NewLine, DeviceFile("USER/Automfg.dat"));

        t.VehicleList.Clear();
        // With an empty vehicle list, true leaves the existing brand file, while false deletes it.
        Assert.Equal(0, StaticGlobals.UpgradeTemplateVehicleList(dir, t, 0, true));
        Assert.NotNull(DeviceFile("USER/Automfg.dat"));
        Assert.Equal(0, StaticGlobals.UpgradeTemplateVehicleList(dir, t, 0, false));
        Assert.Null(DeviceFile("USER/Automfg.dat"));
    });
}
