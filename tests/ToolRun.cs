/*
 * Gives each test its own temporary working folder and runs the built tool there as a child
 * process. Card and Firmware lay out the inputs before Run, Images reads back what the tool wrote,
 * and Dispose deletes everything.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CIUFirmwareTool.Tests
{
    /// <summary>
    /// A temporary working folder holding stand-in CIUs (ciu/[address]/[card]) and firmware files,
    /// in which the built tool runs as a child process.
    /// </summary>
    public sealed class ToolRun : IDisposable
    {
        /// <summary>
        /// Created with a unique name under the system temp folder, so tests running in parallel
        /// don't share CIU folders.
        /// </summary>
        public String Folder { get; } = Directory.CreateTempSubdirectory("ciufirmwaretool-").FullName;

        public String Card(String ipAddress, String card)
        {
            // CreateDirectory also creates the ciu and address folders when they are missing.
            return Directory.CreateDirectory(Path.Combine(Folder, "ciu", ipAddress, card)).FullName;
        }

        public Byte[] Firmware(String path)
        {
            // A Guid gives 16 random bytes, so each firmware file's content is distinct and a
            // copied image can be matched to its source.
            var bytes = Guid.NewGuid().ToByteArray();
            var fullPath = Path.Combine(Folder, path);
            // Needed for nested paths such as Firmware/5D/... For a bare name this is Folder
            // itself, which already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllBytes(fullPath, bytes);
            return bytes;
        }

        public String[] Images()
        {
            // Throws when no ciu folder exists. Every test creates a card first.
            return Directory.GetFiles(Path.Combine(Folder, "ciu"), "*.bit", SearchOption.AllDirectories);
        }

        /// <summary>
        /// Runs the tool with arguments. Keys, when given, are typed into a pseudo-terminal
        /// (util-linux script) because Console.ReadKey needs one.
        /// </summary>
        public (Int32 ExitCode, String Output) Run(String arguments, String keys = null)
        {
            // The tool's dll is expected beside the test assembly. Quoting keeps a path with
            // spaces as one argument.
            var toolArguments = String.Format("\"{0}\" {1}", Path.Combine(AppContext.BaseDirectory, "CIUFirmwareTool.dll"), arguments);
            // For script, -q silences its messages, -e passes on the command's exit code, -c gives
            // the command, and /dev/null discards the typescript.
            var start = null == keys
                ? new ProcessStartInfo("dotnet", toolArguments)
                : new ProcessStartInfo("script", new[] { "-qec", "dotnet " + toolArguments, "/dev/null" });
            start.WorkingDirectory = Folder;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(keys ?? "");
                // Closing stdin lets a read for further input see end of stream instead of
                // waiting.
                process.StandardInput.Close();
                // Both streams are read concurrently, so a full pipe buffer can't stall the child
                // before it exits.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    process.Kill(true);
                }
                process.WaitForExit();
                // Stderr is appended after stdout, so the tests' StartsWith and EndsWith checks
                // see stdout first.
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
