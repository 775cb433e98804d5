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
                    outDict.Add(args[i].ToLower(), "");
                    continue;
                }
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

    static void Main(string[] stringArguments)
    {
        Dictionary<string, string> nArgs = ParseArguments(stringArguments);

        if (nArgs.ContainsKey("-h") || nArgs.ContainsKey("--help")) {
            new Worker().PrintHelp();
            return;
        }
        if (!nArgs.ContainsKey("-cmd")) {
            Console.WriteLine("No command specified.");
            new Worker().PrintHelp();
            return;
        }

        // Threads count
        uint nThreadsCount = 1;         // default 
        if (string.Equals(nArgs["-cmd"], "speed", StringComparison.OrdinalIgnoreCase)
            && nArgs.ContainsKey("-threads")) {
            uint.TryParse(nArgs["-threads"], out nThreadsCount);
        }

        // Single-thread run
        if (nThreadsCount < 2) {
                Worker nWorker = new Worker(nArgs, 0);
                nWorker.DoWork();
                return;
            }


        // Multi-thread run
        Worker[] elWorkers = new Worker[nThreadsCount];
        for (uint i = 0; i < nThreadsCount; i++) {
            elWorkers[i] = new Worker(nArgs, i);
            // init context object in main thread - do no init in all running threads
            if (!elWorkers[i].InitializeContext()) {
                // Console output is already done
                return;
            }
        }

        Thread[] elThreads = new Thread[nThreadsCount];
        for (uint i = 0; i < nThreadsCount; i++) {
            elThreads[i] = new Thread(elWorkers[i].DoWork);
            elThreads[i].Start();
        }

        // wait for all threads
        for (uint i = 0; i < nThreadsCount; i++) {
            elThreads[i].Join();
        }

        Console.WriteLine("All threads finished execution.");
    }
}
