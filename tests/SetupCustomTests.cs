/*
 * Exercises the setup custom action end to end and in parts, all under a fresh temp root with
 * Mono's LocalMachine registry redirected there. One test runs installutil as a child process
 * against a copied setup folder, with registry values pointing at fake folders, then reads back
 * the ini files and copied plugins. Another drives the folder dialog from a WinForms timer. The
 * rest call the path helpers, CopyPlugIn and the machine-type check directly. Tests share Root and
 * the registry, and the dialog test changes the process's current directory.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using SelneBex.Velocity.Setup.Custom;
using Xunit;
using SetupAction = SelneBex.Velocity.Setup.Custom.SelneBex;

namespace SelneBex.Velocity.Tests
{
    // Needs MONO_IOMAP=all, so that the code's backslashes and C:\Windows work (README).
    public class SetupCustomTests
    {
        /// <summary>
        /// A new GUID per run keeps leftovers from earlier runs out of the way.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "selnebex-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Setup = Path.GetDirectoryName(typeof(SetupAction).Assembly.Location);

        /// <summary>
        /// Runs before any member of this class is used, so the registry path is set before the
        /// first Registry call here.
        /// </summary>
        static SetupCustomTests()
        {
            // Mono keeps LocalMachine in files under this folder.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        private static string Folder(string path)
        {
            // CreateDirectory also succeeds for an existing folder, so repeated calls are
            // harmless; FullName gives the absolute path the assertions compare with.
            return Directory.CreateDirectory(Path.Combine(Root, path)).FullName;
        }

        private static void Write(string path, string text)
        {
            // Parent folders are created first because File.WriteAllText fails when the directory
            // is missing.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void Install_run_by_installutil_writes_the_settings_and_copies_each_plugin()
        {
            string work = Folder("install");
            string setup = Folder("install/setup");
            // installutil loads the action from setup/, and the ini check below expects that
            // folder as startpath.
            foreach (string file in new[] { "SelneBex.Velocity.Setup.Custom.dll", "Stubs.dll", "NinjaTrader 8 Plugin/SelneBex.Velocity.NinjaTrader.dll" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(setup, file)));
                File.Copy(Path.Combine(Setup, file), Path.Combine(setup, file));
            }
            // Each file holds only a marker text, so the assertions can tell which copy landed
            // where.
            Write(setup + "/AmiBroker Plugins/x86/SelneBex.Velocity.Ab.Plugin.dll", "x86");
            Write(setup + "/AmiBroker Plugins/x64/SelneBex.Velocity.Ab.Plugin.dll", "x64");
            Write(setup + "/AB_LDB_format files/selnebexeod.format", "eod");
            Write(setup + "/AB_LDB_format files/selnebexintraday.format", "intraday");
            Folder("install/AmiBroker/Plugins");
            Folder("install/AmiBroker/Formats");
            Folder("install/home/NinjaTrader 8/bin/Custom");
            Folder("install/C:/Windows");

            using (RegistryKey ab = Registry.LocalMachine.CreateSubKey(@"Software\TJP\Broker\Defaults"))
            using (RegistryKey nt = Registry.LocalMachine.CreateSubKey(@"Software\NinjaTrader, LLC\NinjaTrader 8"))
            {
                // The plugins and formats are expected in the parent of this Data folder, matching
                // the MakePluginsPath rule checked in a later test.
                ab.SetValue("DataDir", work + @"\AmiBroker\Data");
                nt.SetValue("InstallDir", work);
            }
            try
            {
                // installutil takes an argument that starts with / as an option.
                ProcessStartInfo start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe setup/SelneBex.Velocity.Setup.Custom.dll")
                {
                    UseShellExecute = false,
                    WorkingDirectory = work
                };
                // HOME points below work, so the plugin copy lands in work/home and can be read
                // back.
                start.EnvironmentVariables["HOME"] = work + "/home";
                using (Process installutil = Process.Start(start))
                {
                    // After a minute the child is killed so a hung install cannot stall the run;
                    // the second wait makes ExitCode readable either way.
                    if (!installutil.WaitForExit(60000))
                    {
                        installutil.Kill();
                    }
                    installutil.WaitForExit();
                    Assert.Equal(0, installutil.ExitCode);
                }
            }
            finally
            {
                // Removed even on failure, so the dialog test, which needs no data folder setting,
                // starts without these keys.
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\TJP");
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\NinjaTrader, LLC");
            }

            string winros = File.ReadAllText(work + "/C:/Windows/Winros.ini");
            // startpath is the setup folder with a trailing backslash, and the ini lines end in
            // CRLF.
            Assert.Contains("startpath=" + setup + "\\\r\n", winros);
            Assert.Contains("[TickApp]\r\nStart=0\r\nDays=1\r\nVisible=0\r\n[NewsApp]\r\nDays=5\r\nVisible=0\r\nStart=1\r\n", winros);
            Assert.Contains("[LAYOUTFRAME]\r\nHostIPAddress=cm1.esignal.com", File.ReadAllText(work + "/C:/Windows/reader.ini"));
            Assert.Contains("IntlTicHost=127.0.0.1", File.ReadAllText(work + "/C:/Windows/WinSig.ini"));
            // Mono reads one key for both registry views, so the 64-bit build's copy comes last.
            Assert.Equal("x64", File.ReadAllText(work + "/AmiBroker/Plugins/SelneBex.Velocity.Ab.Plugin.dll"));
            Assert.Equal("eod", File.ReadAllText(work + "/AmiBroker/Formats/selnebexeod.format"));
            Assert.Equal("intraday", File.ReadAllText(work + "/AmiBroker/Formats/selnebexintraday.format"));
            Assert.Equal(File.ReadAllBytes(setup + "/NinjaTrader 8 Plugin/SelneBex.Velocity.NinjaTrader.dll"),
                         File.ReadAllBytes(work + "/home/NinjaTrader 8/bin/Custom/SelneBex.Velocity.NinjaTrader.dll"));
        }

        [Theory]
        [InlineData((ushort)0x8664, "x64")]
        [InlineData((ushort)0x014c, "base")]
        public void Install_without_AmiBroker_opens_the_dialog_whose_Copy_takes_the_plugin_of_Brokers_build(ushort machine, string expected)
        {
            string work = Folder("dialog" + machine);
            Folder("dialog" + machine + "/C:/Windows");
            Folder("dialog" + machine + "/AmiBroker/Plugins");
            Folder("dialog" + machine + "/AmiBroker/Formats");
            // A minimal PE header: offset 0x3c holds 0x80, where the 4-byte signature goes, so the
            // COFF Machine field falls at 0x84. 0x8664 is AMD64 and 0x014c is i386.
            byte[] broker = new byte[0x100];
            BitConverter.GetBytes(0x80).CopyTo(broker, 0x3c);
            BitConverter.GetBytes(machine).CopyTo(broker, 0x84);
            File.WriteAllBytes(work + "/AmiBroker/Broker.exe", broker);
            // These markers go into the real build output folder, not under Root: the base copy at
            // its top and the x64 copy in its x64 subfolder.
            Write(Setup + "/SelneBex.Velocity.Ab.Plugin.dll", "base");
            Write(Setup + "/x64/SelneBex.Velocity.Ab.Plugin.dll", "x64");
            Write(Setup + "/AB_LDB_format files/selnebexeod.format", "eod");
            Write(Setup + "/AB_LDB_format files/selnebexintraday.format", "intraday");
            // The C:/Windows folder created above is resolved against this directory, as with
            // installutil's working directory.
            Environment.CurrentDirectory = work;

            bool opened = false;
            // A WinForms timer ticks on this thread, so its handler runs only while Install is
            // pumping messages for a form.
            using (Timer timer = new Timer { Interval = 100 })
            {
                // A person types the folder and clicks Copy, then OK on the message box it shows.
                timer.Tick += (sender, e) =>
                {
                    // A snapshot, since closing forms changes OpenForms during the loop.
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (!(form is AbPathSelectDlg))
                        {
                            // Every form except the folder dialog is closed.
                            form.Close();
                        }
                        else if (!opened)
                        {
                            // The flag makes the path get typed and Copy get clicked only once
                            // while the dialog stays open over many ticks.
                            opened = true;
                            form.Controls["textBox_Path"].Text = work + "/AmiBroker";
                            // Posted, so that this tick returns and the next can close the message box.
                            form.BeginInvoke((Action)((Button)form.Controls["button_Copy"]).PerformClick);
                        }
                    }
                };
                timer.Start();
                // Install blocks here until its forms close, and the timer keeps firing inside it.
                new SetupAction().Install(new Hashtable());
            }

            Assert.True(opened);
            // Machine 0x8664 must pick the x64 marker and 0x014c the base one.
            Assert.Equal(expected, File.ReadAllText(work + "/AmiBroker/Plugins/SelneBex.Velocity.Ab.Plugin.dll"));
            Assert.Equal("eod", File.ReadAllText(work + "/AmiBroker/Formats/selnebexeod.format"));
            Assert.Equal("intraday", File.ReadAllText(work + "/AmiBroker/Formats/selnebexintraday.format"));
        }

        [Fact]
        public void Paths_end_in_Plugins_or_Formats_only_below_a_backslash_and_a_missing_source_is_not_copied()
        {
            SetupAction setup = new SetupAction();
            // Without a backslash there is nothing to cut, so the result is empty; with C:\X\Data\
            // the text after the last backslash (here empty) gives way to Plugins.
            Assert.Equal("", setup.MakePluginsPath("Data"));
            Assert.Equal(@"C:\X\Data\Plugins", setup.MakePluginsPath(@"C:\X\Data\"));
            Assert.Equal("", setup.MakeFormatsPath("Data"));
            Assert.Equal(@"C:\X\Data\Formats", setup.MakeFormatsPath(@"C:\X\Data\"));
            // The source folder does not exist, so CopyPlugIn must return false.
            Assert.False(setup.CopyPlugIn(Folder("copy") + "/missing", Folder("copy"), "SelneBex.Velocity.Ab.Plugin.dll"));
        }

        [Fact]
        public void Machine_type_is_Unknown_for_a_file_too_short_or_not_PE()
        {
            string folder = Folder("machine");
            // Two bytes end long before the header offset at 0x3c.
            File.WriteAllBytes(folder + "/short.exe", new byte[] { 0x4d, 0x5a });
            // 256 bytes are long enough to hold the header fields but are not a PE image.
            File.WriteAllText(folder + "/text.exe", new string('x', 0x100));
            using (AbPathSelectDlg dialog = new AbPathSelectDlg())
            {
                Assert.Equal(AbPathSelectDlg.MachineType.Unknown, dialog.GetAppCompiledMachineType(folder + "/short.exe"));
                Assert.Equal(AbPathSelectDlg.MachineType.Unknown, dialog.GetAppCompiledMachineType(folder + "/text.exe"));
            }
        }
    }
}
