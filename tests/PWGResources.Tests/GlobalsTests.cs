/*
 * Exercises the shared static state and helpers of StaticGlobals. Each test runs on the single GUI
 * thread through OnGui, sets static fields such as GroupList, ProtocolsDir or DBDiffDir, calls the
 * method under test, and then checks files, controls or recorded calls. StaticGlobals keeps its
 * state across tests, so several tests put it back at the end (language en-US, theme index 0, help
 * form hidden) before the next test runs. Small builders make the fixtures: Vehicle writes one
 * list line, UseGroup installs a single group, and Bmp with Gph packs images into a zip.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DALVINEX;
using Ionic.Zip;
using PWGGlobals;
using PWGSERVICE;
using PWGTEMPLATE;
using Xunit;
using static Helpers;

public class GlobalsTests
{
    /// <summary>
    /// Records each call that StaticGlobals makes back on the main form as a string in Calls, so
    /// the test can check both their order and their arguments.
    /// </summary>
    public class MainForm : Form
    {
        public List<string> Calls = new List<string>();
        public void DisplayStatus(string text) { Calls.Add("status " + text); }
        public void DisplayDeviceInfo(string text) { Calls.Add("info " + text); }
        public void DisplayBackground(bool visible) { Calls.Add("background " + visible); }
        public void EnableTreeMenu(byte flag) { Calls.Add("enable " + flag); }
        public void DisableTreeMenu() { Calls.Add("disable"); }
        public void ResetTreeMenu() { Calls.Add("reset"); }
    }

    /// <summary>A vehicle line of a list file (FIELD_LST columns)</summary>
    public static string Vehicle(string id, string brand, string protocol = "087", string subProtocol = "000")
    {
        // Twenty fields joined by ';', with the protocol and sub-protocol at indexes 13 and 14,
        // the same columns the AUTO_C.dat lines use.
        return string.Join(";", id, brand, "Model", "Desc", "1.9", "150", "D", "JTD", "EDC16", "1", "", "", "", protocol, subProtocol, "", "", "", "M", "DB");
    }

    /// <summary>
    /// Replaces the whole group list with one group and points ProtocolsDir at the folder; both are
    /// static, so every later call in the test reads them.
    /// </summary>
    public static void UseGroup(string id, string protocolsDir)
    {
        StaticGlobals.GroupList = new List<s_GROUP> { new s_GROUP { ID = id } };
        StaticGlobals.ProtocolsDir = protocolsDir;
    }

    [Fact]
    public void CallsBackTheMainForm() => OnGui(() =>
    {
        MainForm main = new MainForm();
        StaticGlobals.SetGlobalMain(main);
        // Italian is set before DisplayStatus, so the form receives the translated text ("Moto")
        // while lastStatusMessage keeps the untranslated key.
        StaticGlobals.SetLanguage("it-IT");
        StaticGlobals.DisplayStatus("IDS_VEHICLES_BIKES");
        StaticGlobals.DisplayDeviceInfo("SN 42");
        StaticGlobals.DisplayBackground(true);
        StaticGlobals.EnableTreeMenu(3);
        StaticGlobals.DisableTreeMenu();
        StaticGlobals.ResetTreeMenu();
        // The message-handle calls add nothing to Calls, which holds exactly six entries in the
        // expected list.
        StaticGlobals.SetMessageHandle(new IntPtr(7));
        StaticGlobals.ResetMessageHandle();
        // Restores English so later tests start from the same language.
        StaticGlobals.SetLanguage("en-US");
        Assert.Equal(new[] { "status Moto", "info SN 42", "background True", "enable 3", "disable", "reset" }, main.Calls);
        Assert.Equal("IDS_VEHICLES_BIKES", StaticGlobals.lastStatusMessage);
        main.Dispose();
    });

    [Fact]
    public void ThemesPanelsAndTheirTitles() => OnGui(() =>
    {
        Panel formPanel = new Panel(), childPanel = new Panel();
        Label formTitle = new Label(), childTitle = new Label();
        List<StaticGlobals.s_PANEL> panels = new List<StaticGlobals.s_PANEL> { new StaticGlobals.s_PANEL(formPanel, formTitle), new StaticGlobals.s_PANEL(childPanel, childTitle) };
        // Index 0 is the built-in theme: the first s_PANEL gets the form colours and a framed
        // bold-italic title, and the second gets a silver, regular title.
        StaticGlobals.SetThemeIndex(0);
        StaticGlobals.SetTheme(panels);
        Assert.Equal(Color.FromArgb(233, 241, 252), formPanel.BackColor);
        Assert.Equal(Color.FromArgb(191, 219, 255), formTitle.BackColor);
        Assert.Equal(BorderStyle.FixedSingle, formTitle.BorderStyle);
        Assert.Equal(FontStyle.Bold | FontStyle.Italic, formTitle.Font.Style);
        Assert.Equal(Color.Silver, childTitle.BackColor);
        Assert.Equal(FontStyle.Regular, childTitle.Font.Style);

        StaticGlobals.s_THEME_LABEL plain = new StaticGlobals.s_THEME_LABEL(Color.Blue, Color.White, BorderStyle.None, FontStyle.Regular);
        // AssignTheme supplies a custom theme that index 1 then selects; each panel takes its own
        // panel colour, and the titles take the label's back colour.
        StaticGlobals.AssignTheme(new StaticGlobals.s_THEME(new StaticGlobals.s_THEME_PANEL(Color.Red, plain), new StaticGlobals.s_THEME_PANEL(Color.Green, plain)));
        StaticGlobals.SetThemeIndex(1);
        StaticGlobals.SetTheme(panels);
        Assert.Equal(new[] { Color.Red, Color.Blue, Color.Green }, new[] { formPanel.BackColor, formTitle.BackColor, childPanel.BackColor });
        // Back to index 0 so the custom theme does not carry into other tests.
        StaticGlobals.SetThemeIndex(0);
    });

    [Fact]
    public void SwitchesTheLanguageOfTextsAndOpenForms() => OnGui(() =>
    {
        Form form = new Form();
        // The label's Tag holds the text key; the form is shown first so that SetLanguage finds it
        // among the open forms and rewrites the label's text.
        Label label = new Label { Tag = "IDS_VEHICLES_CARS" };
        form.Controls.Add(label);
        form.Show();
        StaticGlobals.SetLanguage("de-DE");
        Assert.Equal("Autos", label.Text);
        Assert.Equal("Boote", StaticGlobals.LOC.GetString("IDS_VEHICLES_BOATS"));
        StaticGlobals.SetLanguage("it-IT");
        Assert.Equal("Auto", label.Text);
        // A key with no text is returned unchanged by GetString.
        Assert.Equal("IDS_WITH_NO_TEXT", StaticGlobals.LOC.GetString("IDS_WITH_NO_TEXT"));
        StaticGlobals.SetLanguage("en-US");
        Assert.Equal("Cars", label.Text);
        form.Close();
        // Returns true for PWGManager and false for System.Windows.Forms.
        Assert.True(StaticGlobals.translateRuleFunction("PWGManager"));
        Assert.False(StaticGlobals.translateRuleFunction("System.Windows.Forms"));
    });

    [Fact]
    public void ManagesTheVehicleListsOfTheGroups() => OnGui(() =>
    {
        string dir = TempDir();
        UseGroup("CAR", dir);
        // AUTO.lst holds the CAR vehicles, with Fiat twice; MOTO.lst belongs to a group that is
        // not in GroupList.
        File.WriteAllText(Path.Combine(dir, "AUTO.lst"), Vehicle("V1", "Fiat") + "\r\n" + Vehicle("V2", "Fiat") + "\r\n" + Vehicle("V3", "Alfa") + "\r\n");
        File.WriteAllText(Path.Combine(dir, "MOTO.lst"), Vehicle("B1", "Ducati") + "\r\n");
        // AUTO_C.dat gives each vehicle's protocol and sub-protocol: 087 with 000, 087 with 112,
        // and 045 with 000.
        File.WriteAllText(Path.Combine(dir, "AUTO_C.dat"), "V1;Fiat;;;;;;;;;;;;087;000;;;\r\nV2;Fiat;;;;;;;;;;;;087;112;;;\r\nV3;Alfa;;;;;;;;;;;;045;000;;;\r\n");

        Assert.Equal("MOTO", StaticGlobals.DefaultVehiclesFileName("BIKE"));
        s_TEMPLATE template = new s_TEMPLATE { Version = "1.50", VehicleGroup = "CAR", VehiclesFileName = "" };
        // With an empty VehiclesFileName the CAR group's list AUTO.lst is read, and its brands are
        // listed once each in file order: Fiat, then Alfa.
        Assert.Equal("Fiat" + Environment.NewLine + "Alfa" + Environment.NewLine, StaticGlobals.TemplateVehicleListInfo(template, false));

        List<string> protocols = new List<string>();
        StaticGlobals.MakeAvailableProtocolList(ref protocols);
        // Duplicates are dropped and the 000 values do not appear, giving 087, 112, 045 in the
        // order they occur in the file.
        Assert.Equal(new[] { "087", "112", "045" }, protocols);

        // Only the list of a group in GroupList survives: MOTO.lst is deleted and AUTO.lst is
        // kept.
        StaticGlobals.ClearUnusedVehicleList();
        Assert.True(File.Exists(Path.Combine(dir, "AUTO.lst")));
        Assert.False(File.Exists(Path.Combine(dir, "MOTO.lst")));
    });

    [Fact]
    public void ShowsAtMostFiveBrandsOfATemplate() => OnGui(() =>
    {
        string[] brands = { "A", "B", "C", "D", "E", "F", "G" };
        s_TEMPLATE template = new s_TEMPLATE { Version = "1.00", VehicleList = brands.Select(x => new s_TEMPLATE_VEHICLE { Brand = x }).ToList() };
        string nl = Environment.NewLine;
        // Seven brands: without the full flag the text stops after five and ends with "..." and no
        // trailing newline; with the flag, every brand is followed by a newline.
        Assert.Equal("A" + nl + "B" + nl + "C" + nl + "D" + nl + "E" + nl + "...", StaticGlobals.TemplateVehicleListInfo(template, false));
        Assert.Equal(string.Concat(brands.Select(x => x + nl)), StaticGlobals.TemplateVehicleListInfo(template, true));
    });

    [Fact]
    public void FiltersProtocolsAndListsOfOtherGroups() => OnGui(() =>
    {
        UseGroup("CAR", TempDir());
        // Only protocol 087 is enabled, and CAR is the single group.
        StaticGlobals.ProtocolsList = new List<string> { "087" };
        // A protocol under Protocol\Bike counts as disabled, while the Car one and a path outside
        // a Protocol folder do not.
        Assert.True(StaticGlobals.IsProtocolOfDisabledVehicle(@"C:\PWG\Protocol\Bike\PF112.prt"));
        Assert.False(StaticGlobals.IsProtocolOfDisabledVehicle(@"C:\PWG\Protocol\Car\PF087.prt"));
        Assert.False(StaticGlobals.IsProtocolOfDisabledVehicle(@"C:\PWG\Other\PF087.prt"));
        // PF112_1.prt counts as installed; the ri-prefixed 087 file and the XX-prefixed 112 file
        // do not.
        Assert.True(StaticGlobals.IsProtocolInstalled("PF112_1.prt"));
        Assert.False(StaticGlobals.IsProtocolInstalled("ri087_1.prt"));
        Assert.False(StaticGlobals.IsProtocolInstalled("XX112_1.prt"));
        // A MOTO list counts as wrong for the CAR group even in lower case; the AUTO list does
        // not.
        Assert.True(StaticGlobals.IsWrongVehicleList("moto_C.lst"));
        Assert.False(StaticGlobals.IsWrongVehicleList("AUTO_C.lst"));
    });

    /// <summary>
    /// Fills a width x height bitmap with one colour and returns its bytes in BMP format.
    /// </summary>
    static byte[] Bmp(int width, int height, Color color)
    {
        using (Bitmap bmp = new Bitmap(width, height))
        using (MemoryStream ms = new MemoryStream())
        {
            using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
            bmp.Save(ms, ImageFormat.Bmp);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Builds a .GPH zip with a 16x16 red logo, an 80x40 blue menu image and a text entry that is
    /// not an image.
    /// </summary>
    public static string Gph(string dir, string name)
    {
        string file = Path.Combine(dir, name + ".GPH");
        using (ZipFile zip = new ZipFile())
        {
            zip.AddEntry("img/logo.bmp", Bmp(16, 16, Color.Red));
            zip.AddEntry("img/Cmmnu01.bmp", Bmp(80, 40, Color.Blue));
            zip.AddEntry("notes.txt", "not an image");
            zip.Save(file);
        }
        return file;
    }

    [Fact]
    public void PreviewsATemplate() => OnGui(() =>
    {
        string dir = TempDir();
        using (Bitmap preview = (Bitmap)StaticGlobals.MakePreview(Gph(dir, "Template43")))
        {
            // The Template43 preview is 120x68, with the red logo at the top left, the blue menu
            // image reaching (15,8), and fully transparent pixels where nothing is drawn.
            Assert.Equal(new Size(120, 68), preview.Size);
            Assert.Equal(Color.Red.ToArgb(), preview.GetPixel(1, 1).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), preview.GetPixel(15, 8).ToArgb());
            Assert.Equal(0, preview.GetPixel(100, 60).A);
        }
        using (Image preview = StaticGlobals.MakePreview(Gph(dir, "Template35")))
            Assert.Equal(new Size(80, 60), preview.Size);
    });

    [Fact]
    public void PacksDeviceDatabasesOfEachVehicle() => OnGui(() =>
    {
        string dir = TempDir();
        StaticGlobals.DBDiffDir = dir;
        foreach (string name in new[] { "ABC123_x.dat", "ABC123_1.dev", "ABC123_2.dev", "XYZ999_1.dev" })
            File.WriteAllText(Path.Combine(dir, name), name);
        StaticGlobals.ForceDatabaseConversion();
        using (ZipFile pack = ZipFile.Read(Path.Combine(dir, "ABC123.pck")))
            Assert.Equal(new[] { "ABC123_1.dev", "ABC123_2.dev" }, pack.EntryFileNames.OrderBy(x => x));
        Assert.Equal(new[] { "ABC123.pck", "ABC123_x.dat", "XYZ999_1.dev" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(x => x));
    });

    [Fact]
    public void LogsASoftwareErrorAndAsksToSaveIt() => OnGui(() =>
    {
        string previous = Environment.CurrentDirectory;
        // WriteSoftwareLog writes SwLog.err in the current directory, so the test moves into an
        // empty folder and restores the old one in finally.
        Environment.CurrentDirectory = TempDir();
        // Each error shows an Error box and then a Question box; the answers are OK to the first
        // and No to the second, twice.
        Queue<DialogResult> answers = new Queue<DialogResult>(new[] { DialogResult.OK, DialogResult.No, DialogResult.OK, DialogResult.No });
        List<string> shown = new List<string>();
        // The modal boxes keep pumping messages on this thread, so each tick of this timer finds
        // the open modal form, records its title and closes it with the next queued answer.
        Timer answerer = new Timer { Interval = 100 };
        answerer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Modal);
            if (dialog != null && answers.Count > 0)
            {
                shown.Add(dialog.Text);
                dialog.DialogResult = answers.Dequeue();
            }
        };
        answerer.Start();
        try
        {
            StaticGlobals.WriteSoftwareLog(new InvalidOperationException("first failure"));
            System.Threading.Thread.Sleep(1100);
            StaticGlobals.WriteSoftwareLog(new InvalidOperationException("second failure"));
            Assert.Equal(new[] { "Error", "Question", "Error", "Question" }, shown);
            using (ZipFile log = ZipFile.Read("SwLog.err"))
            {
                // The archive holds one password-protected entry per error, and the first entry's
                // text contains the exception message after "Error: ".
                Assert.Equal(2, log.Count);
                MemoryStream text = new MemoryStream();
                log.Entries.First().ExtractWithPassword(text, "<ZIP_PASSWORD>");
                Assert.Contains("Error: first failure", System.Text.Encoding.Default.GetString(text.ToArray()));
            }
            // SwLog.err is the only file left in the folder.
            Assert.Single(Directory.GetFiles("."));
        }
        finally
        {
            answerer.Dispose();
            Environment.CurrentDirectory = previous;
        }
    });

    [Fact]
    public void ShowsHelpWithTheStringsOfItsFile() => OnGui(() =>
    {
        string file = Path.Combine(TempDir(), "help.txt");
        File.WriteAllText(file, "Press START to read the ECU.");
        // ShowHelp puts the title first and then the file's text in HelpForm's single TextBox.
        StaticGlobals.ShowHelp("Reading the ECU", file);
        TextBox text = StaticGlobals.HelpForm.Controls.OfType<TextBox>().Single();
        Assert.True(StaticGlobals.HelpForm.Visible);
        Assert.StartsWith("Reading the ECU", text.Text);
        Assert.Contains("Press START to read the ECU.", text.Text);
        StaticGlobals.HelpForm.Close();
        // After Close, the same TextBox is still used, and a missing file leaves only the title.
        StaticGlobals.ShowHelp("Writing the ECU", file + ".missing");
        Assert.Equal("Writing the ECU", text.Text);
        StaticGlobals.HelpForm.Hide();
    });
}
