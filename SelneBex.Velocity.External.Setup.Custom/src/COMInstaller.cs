/*
 * Registers an assembly for COM on install and unregisters it on uninstall by running the .NET
 * Framework's regasm.exe on a DLL that sits in the installer's own folder. The constructor starts
 * logging. Install and Uninstall each call RegAsm and log any exception instead of rethrowing it,
 * so a failed registration does not stop setup. RegAsm picks the 32-bit or 64-bit regasm from the
 * DLL's processor architecture, waits for it to exit, and throws if the exit code is not zero.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Configuration.Install;
using System.Collections;
using System.Reflection;
using PluginCommon;

namespace SelneBex.Velocity.External.Setup.Custom
{
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using Gurock.SmartInspect;
    using System.Security.Permissions;

    [RunInstaller(true)]
    public partial class COMInstaller : Installer
    {
        public COMInstaller()
        {
            InitializeComponent();
            SiLogHelper.TryInitializeLog("ExternalInstaller", "127.0.0.1", 4228, true);
        }

        [SecurityPermission(SecurityAction.Demand)]
        public override void Install(IDictionary stateSaver)
        {
            // The base installer runs before registration.
            base.Install(stateSaver);
            try
            {
                RegAsm("/codebase /tlb:", "SelneBex.Velocity.External64.dll");
            }
            catch (Exception ex)
            {
                SiAuto.Main.LogException(ex);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // Unregistration runs before the base uninstall.
                RegAsm("/unregister", "SelneBex.Velocity.External64.dll");
            }
            catch (Exception ex)
            {
                SiAuto.Main.LogException(ex);
            }
            base.Uninstall(savedState);
        }

        private static void RegAsm(string parameters, string dll)
        {
            // Going up two levels from a runtime directory such as ...\Framework64\<version>\
            // gives the shared parent folder. Both the Framework and Framework64 regasm paths are
            // then built from that folder and the same version folder.
            var basedir = Path.GetFullPath(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "..\\.."));
            string[] frameworkPaths = new string[] { basedir + @"\Framework\" + RuntimeEnvironment.GetSystemVersion() + @"\regasm.exe", basedir + @"\Framework64\" + RuntimeEnvironment.GetSystemVersion() + @"\regasm.exe" };
            SiAuto.Main.LogMessage(frameworkPaths[0]);
            SiAuto.Main.LogMessage(frameworkPaths[1]);

            // The CodeBase URI is unescaped into a local file path, so the DLL and type library
            // are looked for beside this assembly.
            var codeBase = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
            string execPath = Uri.UnescapeDataString(codeBase.Path);
            var dllPath = Path.Combine(Path.GetDirectoryName(execPath), dll);
            // The type library is named after the DLL, for example
            // SelneBex.Velocity.External64.tlb.
            var tlb = Path.Combine(Path.GetDirectoryName(execPath), Path.GetFileNameWithoutExtension(dllPath) + ".tlb");
            ProcessorArchitecture architecture;
            // If the 64 DLL cannot be read, the path is uppercased and "64" is dropped, for
            // example ...\SELNEBEX.VELOCITY.EXTERNAL.DLL. If that read also fails, the exception
            // reaches the caller's log.
            try { architecture = AssemblyName.GetAssemblyName(dllPath).ProcessorArchitecture; }
            catch (Exception) { dllPath = dllPath.ToUpper(); dllPath = dllPath.Replace("64.DLL", ".DLL"); tlb = tlb.ToUpper(); tlb = tlb.Replace("64.TLB", ".TLB"); architecture = AssemblyName.GetAssemblyName(dllPath).ProcessorArchitecture; }
            // Only X86 uses the 32-bit regasm. MSIL and any other architecture use Framework64.
            if (architecture == ProcessorArchitecture.X86)
            {
                // With "/codebase /tlb:", the quoted .tlb path is appended right after "tlb:",
                // giving "dll" /codebase /tlb:"tlb". "/unregister" is passed unchanged.
                var regasm86 = new Process()
                {
                    StartInfo =
                        new ProcessStartInfo()
                        {
                            CreateNoWindow = false,
                            ErrorDialog = true,
                            UseShellExecute = false,
                            FileName = frameworkPaths[0],
                            Arguments = string.Format(
                                "\"{0}\" {1}",
                                dllPath,
                                parameters.Contains("tlb:") ? string.Format("{0}\"{1}\"", parameters, tlb) : parameters)
                        }
                };
                SiAuto.Main.LogMessage("Starting ReagAsm86 {0} {1}", regasm86.StartInfo.FileName, regasm86.StartInfo.Arguments);
                using (regasm86)
                {
                    regasm86.Start();
                    // The process must finish before its exit code can be read, so a regasm
                    // failure surfaces as an exception.
                    regasm86.WaitForExit();
                    if (regasm86.ExitCode != 0) throw new Exception(string.Format("RegAsm86 exited with code {0}", regasm86.ExitCode));
                }
            }
            else
            {
                // Built the same way as the 32-bit branch, but it runs the Framework64 regasm.
                var regasm64 = new Process()
                {
                    StartInfo =
                        new ProcessStartInfo()
                        {
                            CreateNoWindow = false,
                            ErrorDialog = true,
                            UseShellExecute = false,
                            FileName = frameworkPaths[1],
                            Arguments = string.Format(
                                "\"{0}\" {1}",
                                dllPath,
                                parameters.Contains("tlb:") ? string.Format("{0}\"{1}\"", parameters, tlb) : parameters)
                        }
                };
                SiAuto.Main.LogMessage("Starting ReagAsm64 {0} {1}", regasm64.StartInfo.FileName, regasm64.StartInfo.Arguments);
                using (regasm64)
                {
                    regasm64.Start();
                    regasm64.WaitForExit();
                    if (regasm64.ExitCode != 0) throw new Exception(string.Format("RegAsm64 exited with code {0}", regasm64.ExitCode));
                }
            }
        }
    }
}
