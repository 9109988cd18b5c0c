/*
 * Decides at startup where standard output and error go. When DALVIVIA_CONSOLE is "1" or any
 * argument equals "console" (case-insensitive), it opens a console on Windows and writes both
 * streams there as auto-flushed UTF-8. Otherwise both streams are replaced with writers that
 * discard everything.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DALVALIX;

internal static class DalviViaProcessConsole
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AllocConsole();

    internal static void Prepare(string[] args)
    {
        var wantsConsole = string.Equals(Environment.GetEnvironmentVariable("DALVIVIA_CONSOLE"), "1", StringComparison.OrdinalIgnoreCase)
            || args.Any(static a => string.Equals(a, "console", StringComparison.OrdinalIgnoreCase));

        if (wantsConsole)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) AllocConsole(); // elsewhere (Mono) the console is there already
            try
            {
                // AutoFlush makes each write appear immediately instead of waiting in the writer's
                // buffer.
                var stdout = new StreamWriter(Console.OpenStandardOutput(), Encoding.UTF8) { AutoFlush = true };
                var stderr = new StreamWriter(Console.OpenStandardError(), Encoding.UTF8) { AutoFlush = true };
                Console.SetOut(stdout);
                Console.SetError(stderr);
            }
            catch
            {
            }
            return;
        }

        try
        {
            // Synchronized wraps each writer so that console writes from several threads are
            // serialized.
            Console.SetOut(TextWriter.Synchronized(new SilentWriter()));
            Console.SetError(TextWriter.Synchronized(new SilentWriter()));
        }
        catch
        {
        }
    }

    /// <summary>
    /// The other TextWriter overloads in the base class end up in Write(char), so overriding these
    /// few makes every write a no-op.
    /// </summary>
    private sealed class SilentWriter : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { }
        public override void Write(string? value) { }
        public override void WriteLine(string? value) { }
    }
}
