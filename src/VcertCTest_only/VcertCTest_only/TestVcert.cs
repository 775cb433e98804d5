/*
 * Parses command-line arguments into a map with lowercase keys, then either prints help or runs
 * one or more Worker instances. Names in a fixed flag list map to empty strings, and any other
 * dash option takes the next argument as its value. For the speed command with a -threads value of
 * 2 or more, every worker's context is initialized on the main thread before any thread starts,
 * and then all threads are joined.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Validata.PKI;

delegate void CmdFuncT();

class TestVcert
{
    static bool IsFlag(string param)
    {
        string[] flags = {
            "-minctx",
            "-h", "--help",
            "-stream",
            "-hash", "-encrypt", "-decrypt", "-sign", "-verify",
            "-detached",
            "-1215mg", "-1215gh", "-1215mac"
        };
        foreach (string flag in flags) {
            // Matching ignores case, so "-HASH" counts as a flag.
            if (string.Equals(flag, param, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    static Dictionary<string, string> ParseArguments(string[] args)
    {
        Dictionary<string, string> outDict = new Dictionary<string, string>();

        for (int i = 0; i < args.Length; i++) {
            if (args[i].StartsWith("-")) {
                if (IsFlag(args[i])) {
                    // Keys are lowercased, so a repeated option in any casing, such as "-cmd a
                    // -CMD b", makes Add throw.
                    outDict.Add(args[i].ToLower(), "");
                    continue;
                }
                // An argument without a leading dash, or a trailing option with no value, falls
                // through to the error message and is skipped.
                if (i + 1 < args.Length) {
                    outDict.Add(args[i].ToLower(), args[i + 1]);
                    ++ i;
                    continue;
                }
            }
            Console.WriteLine(string.Format("Incorrect param: '{0}'.", args[i]));
        }
        return outDict;
    }

    static void Main(string[] args)
    {
        Dictionary<string, string> argsMap = ParseArguments(args);

        if (argsMap.ContainsKey("-h") || argsMap.ContainsKey("--help")) {
            new Worker().PrintHelp();
            return;
        }
        if (!argsMap.ContainsKey("-cmd")) {
            Console.WriteLine("No command specified.");
            new Worker().PrintHelp();
            return;
        }

        // Threads count
        uint nThreadsCount = 1;         // default 
        if (string.Equals(argsMap["-cmd"], "speed", StringComparison.OrdinalIgnoreCase)
            && argsMap.ContainsKey("-threads")) {
            // A failed parse sets nThreadsCount to 0, which takes the single-thread path below.
            uint.TryParse(argsMap["-threads"], out nThreadsCount);
        }

        // Single-thread run
        if (nThreadsCount < 2) {
                Worker worker = new Worker(argsMap, 0);
                worker.DoWork();
                return;
            }


        // Multi-thread run
        Worker[] workers = new Worker[nThreadsCount];
        for (uint i = 0; i < nThreadsCount; i++) {
            workers[i] = new Worker(argsMap, i);
            // init context object in main thread - do no init in all running threads
            if (!workers[i].InitializeContext()) {
                // Console output is already done
                return;
            }
        }

        Thread[] threads = new Thread[nThreadsCount];
        for (uint i = 0; i < nThreadsCount; i++) {
            threads[i] = new Thread(workers[i].DoWork);
            threads[i].Start();
        }

        // wait for all threads
        for (uint i = 0; i < nThreadsCount; i++) {
            threads[i].Join();
        }

        Console.WriteLine("All threads finished execution.");
    }
}
