// Stand-in for regasm.exe, the .NET Framework's COM registration tool, a Windows program that is
// not rebuilt: it says what it was asked to do and changes nothing.
using System;
using System.Linq;

static class Program
{
    static void Main(string[] args)
    {
        string assembly = args[0];
        string tlb = args.Where(a => a.StartsWith("/tlb:")).Select(a => ", type library " + a.Substring(5)).FirstOrDefault();

        Console.WriteLine(args.Contains("/unregister")
            ? "regasm: unregister " + assembly
            : "regasm: register " + assembly + (args.Contains("/codebase") ? " with /codebase" : "") + tlb);
    }
}
