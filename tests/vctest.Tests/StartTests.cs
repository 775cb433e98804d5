/*
 * Checks command-line handling and the commands that need little or no key material: usage and
 * dispatch errors, the ways a context is opened (minimal, base path, registered profile), hashing,
 * base64 and random data. Like the other classes, it runs Main in-process through Run. It compares
 * the printed text or the written bytes, some of them against openssl or .NET's Convert.
 */
using System;
using System.IO;
using System.Text;
using Xunit;
using static Cryptobase;

// Jobs 1 to 6: usage and dispatch, context start, registry profiles, hashing, base64, random data.
[Collection("cryptobase")]
public class StartTests
{
    readonly Cryptobase cb;
    public StartTests(Cryptobase fixture) { cb = fixture; }

    [Fact]
    public void UsageAndDispatch()
    {
        Assert.Contains("GetRandom          - generate random data", Run("-h"));
        Assert.Contains("Commands:", Run("--help"));
        // An empty command line yields no arguments at all, and this message must be the very
        // first output.
        Assert.StartsWith("No command specified." + Environment.NewLine + "Usage:", Run(""));
        string unknown = Run("-minctx -cmd NoSuchCommand");
        Assert.Contains("Error: unknown command 'NoSuchCommand'.", unknown);
        Assert.Contains("Usage:", unknown);
        // A word that is not an option is reported even when a valid command is given.
        Assert.Contains("Incorrect param: 'stray'.", Run("-minctx stray -cmd GetRandom -out " + cb.File("stray.bin")));
    }

    [Fact]
    public void ContextStart()
    {
        Assert.Contains("Minimal context initialized.", Run("-minctx -cmd GetRandom -out " + cb.File("r.bin")));
        Assert.Contains("Profile from basePath '" + cb.User + "' initialized.", Run(cb.UserCtx + " -cmd EnumObjects"));
        // A wrong PIN fails the context start, and the error code is printed as well.
        string wrongPin = Run("-basepath " + cb.User + " -pin 9999 -cmd EnumObjects");
        Assert.Contains("Initialize error - wrong PIN", wrongPin);
        Assert.Contains("0xE0720003: wrong PIN", wrongPin);
        // A base path without a local.pse fails with the path of the missing PSE.
        Assert.Contains("Initialize error - PSE '" + cb.Dir + "/none/local.pse' not found", Run("-basepath " + cb.Dir + "/none -cmd EnumObjects"));
        // a PIN that is not given is asked; no answer cancels
        Assert.Contains("Initialize error - Operation cancelled by user.", Run("-basepath " + cb.User + " -cmd EnumObjects"));

        // cfg.ini inside the folder points the local store elsewhere
        string dir = cb.Copy(cb.User);
        // cfg.ini holds key=value lines. Here it points the local store at the responder's
        // local.gdbm, so the responder's TSA certificate shows in the listing.
        File.WriteAllText(Path.Combine(dir, "cfg.ini"), "local.gdbm_type=2\nlocal.gdbm=file://" + cb.Responder + "/local.gdbm\n");
        string withCfg = Run("-basepath " + dir + " -pin 1234 -cmd EnumObjects");
        Assert.Contains("gdbm_type = 2", withCfg);
        Assert.Contains("gdbm_path = file://" + cb.Responder + "/local.gdbm", withCfg);
        Assert.Contains("CN=Test TSA", withCfg);
        // Pointing the store at a path that holds no store leaves the TSA certificate out of the
        // listing.
        File.WriteAllText(Path.Combine(dir, "cfg.ini"), "local.gdbm_type=1\nlocal.gdbm=file:///elsewhere\n");
        Assert.DoesNotContain("CN=Test TSA", Run("-basepath " + dir + " -pin 1234 -cmd EnumObjects"));
    }

    [Fact]
    public void RegistryProfiles()
    {
        string home = Environment.GetEnvironmentVariable("HOME");
        // Profiles are registered under HOME, so a fresh folder starts with an empty registry.
        // HOME is restored in finally because the fixture's other tests rely on it.
        Environment.SetEnvironmentVariable("HOME", cb.NewDir());
        try
        {
            Assert.Contains("Initialize error - no profile is registered", Run("-cmd EnumObjects"));
            Run("-minctx -cmd CreateProfile -in " + cb.User + " -name user");
            Run("-minctx -cmd CreateProfileEx -in " + cb.Responder + " -name responder");
            // Profiles are indexed from 0 in order of creation, so index 1 is responder and index
            // 2 does not exist.
            Assert.Contains("Profile name: responder", Run("-minctx -cmd QueryProfile -index 1"));
            string info = Run("-minctx -cmd QueryProfileEx -index 0");
            // The folder and the file name are joined with a backslash in the reported paths.
            Assert.Contains("Pse path....: pse://signed/" + cb.User + "\\local.pse", info);
            Assert.Contains("Local store.: file://" + cb.User + "\\local.gdbm", info);
            Assert.Contains("0xE0720004: no profile with index 2", Run("-minctx -cmd QueryProfile -index 2"));

            Assert.Contains("Profile 'responder' initialized.", Run("-profile responder -cmd EnumObjects"));
            Assert.Contains("Initialize error - profile 'nobody' not found", Run("-profile nobody -cmd EnumObjects"));
            // the default profile is the first one; its key asks for the PIN
            string byDefault = Run("-cmd FindCert -psubj user", "1234\n");
            Assert.Contains("PIN of the key carrier: ", byDefault);
            Assert.Contains("certificate [1]: CN=Test User", byDefault);
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void HashingGivesTheSameBytesInEveryFormAsOpenssl()
    {
        string data = cb.File("abc.txt", Encoding.ASCII.GetBytes("abc"));
        string[] expected = {
            "b285056dbf18d7392d7677369524dd14747459ed8143997e163b2986f92fd42c",
            "4e2919cf137ed41ec4fb6270c61826cc4fffb660341e0af3688cd0626d23b481",
            "28156e28317da7c98f4fe2bed6b542d0dab85bb224445fcedaf75d46e26d7eb8d5997f3e0915dd6b7f0aab08d9c8beb0d8c64bae2ab8b3c8c6bc53b3bf0db728",
        };
        // expected is indexed by -alg. Every form (block or stream, memory or file) must write the
        // same bytes for the same algorithm, and the memory stream form also gets a block size
        // smaller than the three-byte input.
        for (int alg = 0; alg < 3; alg++)
        {
            foreach (string cmd in new[] { "BlkHashMem", "BlkHashFile", "StrHashMem -blksize 2", "StrHashFile" })
            {
                // One output file is reused, and each run overwrites it before it is read.
                string output = cb.File("hash.bin");
                Run("-minctx -cmd " + cmd + " -alg " + alg + " -in " + data + " -out " + output);
                Assert.Equal(expected[alg], Convert.ToHexString(File.ReadAllBytes(output)).ToLower());
            }
        }
        // Run returns only after Main finishes, so the captured text must end with the line that
        // says all threads are done.
        string speed = Run("-minctx -cmd Speed -hash -stream -alg 1 -repeat 3 -threads 2 -in " + data);
        Assert.Contains("[2] Stream hash calculation:", speed);
        Assert.EndsWith("All threads finished execution." + Environment.NewLine, speed);
    }

    [Fact]
    public void Base64AndRandom()
    {
        string random = cb.File("random.bin"), other = cb.File("random2.bin");
        // -blksize sets the amount of random data; without it, 1024 bytes are written.
        Run("-minctx -cmd GetRandom -blksize 3000 -out " + random);
        Run("-minctx -cmd GetRandom -out " + other);
        Assert.Equal(3000, File.ReadAllBytes(random).Length);
        Assert.Equal(1024, File.ReadAllBytes(other).Length);
        // The first 1024 bytes of the two runs must differ, so two runs do not give the same data.
        Assert.NotEqual(File.ReadAllBytes(random)[..1024], File.ReadAllBytes(other));

        Run("-minctx -cmd ToBase64 -in " + random + " -out " + cb.File("b64.txt"));
        // The output must equal .NET's base64 of the bytes exactly, with no line breaks and no
        // trailing newline.
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(random)), File.ReadAllText(cb.File("b64.txt")));
        Run("-minctx -cmd FromBase64 -in " + cb.File("b64.txt") + " -out " + cb.File("back.bin"));
        Assert.Equal(File.ReadAllBytes(random), File.ReadAllBytes(cb.File("back.bin")));
        // Raw random bytes are not base64, so FromBase64 must refuse them.
        Assert.Contains("0xE0720001: the data is not base64", Run("-minctx -cmd FromBase64 -in " + random + " -out " + cb.File("x.bin")));
    }
}
