/*
 * Parses the command line into an HfCopyOperation built from console-backed logging and progress
 * delegates and a settings function that supplies the package path. It then runs Backup and
 * Install, followed by Commit, or by Rollback when either of them throws. The argument count picks
 * the constructor overload, so each extra argument fills one more parameter. Exit codes are 0 on
 * success, 1 when construction or an install phase throws, and 2 on a bad argument count.
 */
using System;
using HotFix;

namespace HFCopyExample
{
    /// <summary>
    /// Does the installer's part for one HfCopyOperation: hands in the logger, progress and
    /// settings functions, then drives backup, install and commit, or rollback on a failure.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Only two to seven arguments get past this check, which is why the switch below can
            // treat every other count as seven.
            if (args.Length < 2 || args.Length > 7)
            {
                Console.WriteLine("Usage: HFCopyExample <package> <destination folder> [force replace: true|false] [registry value] [file name] [remove old files: true|false] [files to keep, '|'-separated full paths]");
                return 2;
            }

            LoggerFunc log = Console.WriteLine;
            // An event built from flags alone has a null Message, which concatenates as empty, so
            // it prints as "Progress:  [OutOfOrder]".
            ProgressEventFunc progress = e => Console.WriteLine("Progress: " + e.Message +
                (e.Flags != ProgressEvent.ProgressEventFlags.None ? " [" + e.Flags + "]" : ""));
            // Only the "packedpath" setting answers, with the package path; every other name gets
            // "".
            GetSettingFunc setting = name => name == "packedpath" ? args[0] : "";

            HfCopyOperation operation;
            try
            {
                string dst = args[1];
                bool force = args.Length > 2 && bool.Parse(args[2]);
                switch (args.Length)
                {
                    case 2: operation = new HfCopyOperation(log, progress, setting, dst); break;
                    case 3: operation = new HfCopyOperation(log, progress, setting, dst, force); break;
                    case 4: operation = new HfCopyOperation(log, progress, setting, dst, force, args[3]); break;
                    case 5: operation = new HfCopyOperation(log, progress, setting, dst, force, args[3], args[4]); break;
                    case 6: operation = new HfCopyOperation(log, progress, setting, dst, force, args[3], args[4], bool.Parse(args[5])); break;
                    default: operation = new HfCopyOperation(log, progress, setting, dst, force, args[3], args[4], bool.Parse(args[5]), args[6]); break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }

            Console.WriteLine("Operation: " + operation.GetTypeString());
            Console.WriteLine("File to check: " + (operation.GetFileToCheckPath() ?? "(none)"));
            try
            {
                operation.Backup();
                operation.Install();
            }
            catch (Exception ex)
            {
                operation.Rollback();
                Console.WriteLine("Error: " + ex.Message);
                return 1;
            }
            operation.Commit();
            Console.WriteLine("Done.");
            return 0;
        }
    }
}
