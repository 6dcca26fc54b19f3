/*
 * Tests the COM installer by compiling a throwaway assembly beside the setup DLL, running Install
 * or Uninstall with standard error captured, and matching the command lines it logs. Run does the
 * compiling, capturing and cleanup in one place. Each test only chooses the file name, the
 * /platform flag and which step runs, then looks for substrings of the returned log.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.CSharp;
using SelneBex.Velocity.External.Setup.Custom;
using Xunit;

namespace SelneBex.Velocity.Tests
{
    // regasm's stand-in must stand at both of Mono's regasm paths (README); a failed start is logged as an error.
    public class ExternalSetupCustomTests
    {
        /// <summary>
        /// The folder holding the installer's DLL; the test assemblies are written there, so it
        /// must be writable.
        /// </summary>
        private static readonly string Setup = Path.GetDirectoryName(typeof(COMInstaller).Assembly.Location);
        /// <summary>
        /// The expected command text after the framework folder: a backslash, the runtime's version
        /// string, then regasm.exe with the trailing space that precedes the quoted assembly path.
        /// </summary>
        private static readonly string Regasm = @"\" + RuntimeEnvironment.GetSystemVersion() + @"\regasm.exe ";

        /// <summary>
        /// Builds an assembly for the platform under the given name beside the setup DLL, runs the
        /// installer step with its log caught, and removes the assembly again.
        /// </summary>
        private static string Run(string name, string platform, Action<COMInstaller> step)
        {
            string dll = Path.Combine(Setup, name);
            // The assembly holds only an empty class; the tests vary just its file name and
            // /platform flag.
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { OutputAssembly = dll, CompilerOptions = "/platform:" + platform }, "public class Registered { }");
            // A compile failure stops here, before standard error is swapped, so nothing needs
            // restoring.
            Assert.False(built.Errors.HasErrors);

            // Console.SetError is process-wide, so the original writer is kept and put back in
            // finally.
            TextWriter stderr = Console.Error;
            StringWriter log = new StringWriter();
            Console.SetError(log);
            try
            {
                step(new COMInstaller());
            }
            finally
            {
                Console.SetError(stderr);
                // Deleting in finally keeps a failed step from leaving the DLL behind; the last
                // test depends on the 64 file being absent.
                File.Delete(dll);
            }
            // Any log containing the word Error fails the test.
            Assert.DoesNotContain("Error", log.ToString());
            return log.ToString();
        }

        [Fact]
        public void Install_and_Uninstall_start_regasm_with_the_assembly_and_their_options()
        {
            string dll = "\"" + Path.Combine(Setup, "SelneBex.Velocity.External64.dll") + "\"";
            string tlb = "\"" + Path.Combine(Setup, "SelneBex.Velocity.External64.tlb") + "\"";

            // For an AnyCPU build, install must log the Framework64 path, the quoted DLL,
            // /codebase and /tlb with the quoted .tlb beside it; uninstall ends in /unregister
            // instead.
            Assert.Contains("Starting ReagAsm64 /usr/lib\\Framework64" + Regasm + dll + " /codebase /tlb:" + tlb,
                Run("SelneBex.Velocity.External64.dll", "anycpu", installer => installer.Install(new Hashtable())));
            Assert.Contains("Starting ReagAsm64 /usr/lib\\Framework64" + Regasm + dll + " /unregister",
                Run("SelneBex.Velocity.External64.dll", "anycpu", installer => installer.Uninstall(new Hashtable())));
        }

        [Fact]
        public void An_x86_assembly_goes_to_the_Framework_regasm()
        {
            // Compiling as x86 moves the expected folder from Framework64 to Framework.
            Assert.Contains("Starting ReagAsm86 /usr/lib\\Framework" + Regasm,
                Run("SelneBex.Velocity.External64.dll", "x86", installer => installer.Install(new Hashtable())));
        }

        [Fact]
        public void Without_the_64_assembly_the_plain_one_and_its_TLB_are_used()
        {
            // The fallback paths are expected fully upper-cased, including the TLB extension.
            string dll = "\"" + Path.Combine(Setup, "SelneBex.Velocity.External.dll").ToUpper() + "\"";
            string tlb = "\"" + Path.Combine(Setup, "SelneBex.Velocity.External.TLB").ToUpper() + "\"";

            Assert.Contains(dll + " /codebase /tlb:" + tlb,
                Run("SelneBex.Velocity.External.dll", "anycpu", installer => installer.Install(new Hashtable())));
        }
    }
}
