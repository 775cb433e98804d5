using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Once for all tests: a home folder of their own (profiles, system store), the cryptobases that
// stubs/make-cryptobase.sh makes through vctest, and the responder stand-in on a free local port.
public sealed class Cryptobase : IDisposable
{
    /// <summary>
    /// Everything the tests write lives under this folder, and Dispose deletes it with all its
    /// contents, including the copies from NewDir and Copy.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("vctest-").FullName;
    public readonly string User, Responder, Ca;
    public readonly int Port;
    readonly Process m_responder;

    public Cryptobase()
    {
        // This is set before any process is started, so vctest, the script and the responder all
        // inherit this HOME, and the profiles and system store land inside Dir.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Dir, "home"));
        // Port 0 makes the OS pick a free loopback port. The listener is stopped again so that the
        // responder can bind that port itself.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        Port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        string bin = AppContext.BaseDirectory;
        string script = Path.GetFullPath(Path.Combine(bin, "../../../../../stubs/make-cryptobase.sh"));
        // The script gets the folder and the port. VCTEST tells it how to start vctest.
        Exec("bash", script + " " + Dir + " " + Port, "dotnet " + Path.Combine(bin, "vctest.dll"));
        User = Path.Combine(Dir, "user");
        Responder = Path.Combine(Dir, "responder");
        Ca = Path.Combine(Dir, "ca");
        m_responder = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(bin, "responder.dll") + " " + Responder + " " + Port)
        {
            RedirectStandardOutput = true,
        });
        // Blocks until the responder prints its first line, so no test talks to it before then.
        // Nothing else of its output is read.
        m_responder.StandardOutput.ReadLine();
    }

    /// <summary>
    /// Fails the calling test unless the exit code is 0. The returned text is all of stdout
    /// followed by all of stderr, not interleaved.
    /// </summary>
    public static string Exec(string file, string args, string vctest = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        if (vctest != null)
        {
            psi.Environment["VCTEST"] = vctest;
        }
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, file + " " + args + ": " + output);
            return output;
        }
    }

    public void Dispose()
    {
        // The responder works from files inside Dir, so it is stopped before the folder is
        // deleted.
        m_responder.Kill();
        Directory.Delete(Dir, true);
    }

    public string Url => "http://localhost:" + Port + "/";
    public string UserCtx => "-basepath " + User + " -pin 1234";
    public string ResponderCtx => "-basepath " + Responder;

    /// <summary>
    /// Writes only when content is given. Without content it just returns the path, which tests use
    /// for output files. The same name always gives the same path, so a later write overwrites an
    /// earlier one.
    /// </summary>
    public string File(string name, byte[] content = null)
    {
        string path = Path.Combine(Dir, name);
        if (content != null)
        {
            System.IO.File.WriteAllBytes(path, content);
        }
        return path;
    }

    // A new folder inside the tests' own, removed with it
    public string NewDir()
    {
        return Directory.CreateDirectory(Path.Combine(Dir, Guid.NewGuid().ToString("N"))).FullName;
    }

    // A copy of a cryptobase, for the calls that change it
    public string Copy(string from)
    {
        // Copies only the top-level files of the folder; subfolders are not copied.
        string to = NewDir();
        foreach (string f in Directory.GetFiles(from))
        {
            System.IO.File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        }
        return to;
    }

    // vctest as a user starts it: Main with the words of the command line (split on spaces; a word in
    // single quotes keeps its spaces), answers to prompts on standard input; returns what it printed.
    public static string Run(string commandLine, string input = "")
    {
        System.Collections.Generic.List<string> args = new System.Collections.Generic.List<string>();
        // After splitting on quotes, the odd indexes are the quoted parts. For example, "a 'b c'
        // d" gives ["a ", "b c", " d"], so the args are a, "b c" and d. An empty pair '' adds an
        // empty argument.
        string[] quoted = commandLine.Split('\'');
        for (int i = 0; i < quoted.Length; i++)
        {
            if (i % 2 == 1)
                args.Add(quoted[i]);
            else
                args.AddRange(quoted[i].Split(' ', StringSplitOptions.RemoveEmptyEntries));
        }
        TextWriter stdout = Console.Out;
        TextReader stdin = Console.In;
        StringWriter output = new StringWriter();
        // The console is swapped for the whole process, which is why the assembly turns off
        // parallel test runs.
        Console.SetOut(output);
        Console.SetIn(new StringReader(input));
        try
        {
            // Main is a non-public static method, found by name in the assembly of Worker.
            // Anything it throws comes back wrapped in a TargetInvocationException, and finally
            // still restores the console.
            typeof(Worker).Assembly.GetType("TestVcert").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args.ToArray() });
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetIn(stdin);
        }
        return output.ToString();
    }
}

[CollectionDefinition("cryptobase")]
public class CryptobaseCollection : ICollectionFixture<Cryptobase> { }
