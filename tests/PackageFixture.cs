/*
 * Builds, once per test class, a temporary folder holding three copies of the library assembly.
 * One is unsigned, one is Authenticode-signed in place with a freshly made test certificate, and
 * one has its middle byte flipped after signing so its hash no longer matches. The tools must run
 * in this order, since cert2spc needs the .cer from makecert and signcode needs both the .spc and
 * the private key file.
 */
using System;
using System.Diagnostics;
using System.IO;
using HotFix;

namespace HFCopyOperation.Tests
{
    /// <summary>
    /// Signs a copy of HFCopyOperation.dll (file version 1.0.0.0) with a test certificate
    /// CN=Cyleno, using mono-devel's makecert, cert2spc and signcode.
    /// </summary>
    public sealed class PackageFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "hfcopy-" + Guid.NewGuid());
        public readonly string Signed, Unsigned, Altered;

        public PackageFixture()
        {
            Directory.CreateDirectory(Folder);
            Unsigned = Path.Combine(Folder, "unsigned.dll");
            Signed = Path.Combine(Folder, "package.dll");
            Altered = Path.Combine(Folder, "altered.dll");
            File.Copy(typeof(HfCopyOperation).Assembly.Location, Unsigned);
            File.Copy(Unsigned, Signed);
            Run("makecert", "-n \"CN=Cyleno\" -sv cyleno.pvk cyleno.cer");
            Run("cert2spc", "cyleno.cer cyleno.spc");
            Run("signcode", "-spc cyleno.spc -v cyleno.pvk -a sha1 package.dll");
            byte[] bytes = File.ReadAllBytes(Signed);
            // XOR with 0xFF inverts every bit of that byte; for a 10,000-byte file, byte 5,000
            // changes.
            bytes[bytes.Length / 2] ^= 0xFF;
            File.WriteAllBytes(Altered, bytes);
        }

        private void Run(string tool, string arguments)
        {
            var start = new ProcessStartInfo(tool, arguments) { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Draining redirected output before waiting keeps a tool from blocking on a full
                // pipe, and a nonzero exit code fails the whole fixture.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(tool + " failed");
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
