/*
 * Runs the tool's CMS commands on a fixed 5000-byte file and checks signing, co-signing,
 * verification, attach and detach conversion, message info, encryption, decryption and speed runs.
 * Checks cover both the printed output and the bytes each command writes. Most commands exist in
 * block (Blk) and stream (Str) forms, over memory (Mem) or files (File). The tests cross each
 * producing form with each consuming form and compare the recovered content with the original
 * bytes. Sign, OpensslSign and KeyId wrap repeated steps, and file paths come from the shared
 * Cryptobase fixture through cb.File.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;
using static Cryptobase;

// Jobs 19 to 25 and 31: signing, verification, attach / detach, message info, encryption, decryption, speed.
[Collection("cryptobase")]
public class CmsTests
{
    readonly Cryptobase cb;
    readonly string data;
    /// <summary>
    /// xUnit builds a new instance for each test, so data.bin is rewritten every time; the fixed
    /// seed 7 makes it the same 5000 bytes in every test.
    /// </summary>
    public CmsTests(Cryptobase fixture)
    {
        cb = fixture;
        byte[] bytes = new byte[5000];
        new Random(7).NextBytes(bytes);
        data = cb.File("data.bin", bytes);
    }

    /// <summary>
    /// Runs a signing command in the user context and returns the output path; with -blksize 700,
    /// the 5000 bytes take eight 700-byte blocks, the last holding only 100 bytes.
    /// </summary>
    string Sign(string cmd, string output, string extra = "")
    {
        Run(cb.UserCtx + " -cmd " + cmd + " " + extra + " -blksize 700 -out " + cb.File(output));
        return cb.File(output);
    }

    // a signature that openssl makes with the key of the CA's revoked and expired certificates
    string OpensslSign(string signer, string output, string flags = "")
    {
        // -nodetach embeds the content in the message, and other.key is used as the private key
        // for the named certificate from the CA directory.
        Exec("openssl", "cms -engine gost -sign " + flags + " -binary -nodetach -outform DER -in " + data + " -signer " + cb.Ca + "/" + signer + " -inkey " + cb.Ca + "/other.key -out " + cb.File(output));
        return cb.File(output);
    }

    static string KeyId(string cert)
    {
        // Takes the 40 characters after the first "KeyId........: " label in ParseCert output; if
        // the label is absent, index 1 throws.
        return Run("-minctx -cmd ParseCert -in " + cert).Split("KeyId........: ")[1].Substring(0, 40);
    }

    [Fact]
    public void AttachedSigningInEveryFormVerifiesInEveryForm()
    {
        // Every signing form is checked against every verifying form, 16 pairs in all;
        // verification uses -blksize 1000, unlike the 700 used to sign.
        foreach (string cmd in new[] { "BlkAttSignMem", "BlkAttSignFile", "StrAttSignMem", "StrAttSignFile" })
        {
            string sign = Sign(cmd, cmd + ".p7", "-in " + data);
            foreach (string verify in new[] { "BlkAttVerifyMem", "BlkAttVerifyFile", "StrAttVerifyMem", "StrAttVerifyFile" })
            {
                string output = Run(cb.UserCtx + " -cmd " + verify + " -blksize 1000 -in " + sign + " -out " + cb.File("content.bin"));
                Assert.Contains("Verify sign succeeded." + Environment.NewLine + "Sign [1]: CN=Test User,O=Validata Test (", output);
                Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(cb.File("content.bin")));
            }
            string info = Run("-minctx -cmd BlkMsgInfMem -in " + sign);
            // Only the stream forms produce indefinite-length (Ndef) encoding; the block forms
            // report "undefined".
            Assert.Contains("Message flag: " + (cmd.StartsWith("Str") ? "Ndef" : "undefined"), info);
            Assert.Contains("DigestAlg..: 1.2.643.7.1.1.2.2", info);
        }
    }

    [Fact]
    public void DetachedSigningCoSigningAndDeleteSign()
    {
        // Each co-signature builds on the last: first holds one signature, both adds a second
        // through -in, and third holds three; det4 is a separate single-signature message.
        string first = Sign("BlkDetSignFile", "det1.p7", "-data " + data);
        string both = Sign("StrDetSignMem", "det2.p7", "-data " + data + " -in " + first);
        string third = Sign("BlkDetSignMem", "det3.p7", "-data " + data + " -in " + both);
        Sign("StrDetSignFile", "det4.p7", "-data " + data);
        foreach (string verify in new[] { "BlkDetVerifyMem", "BlkDetVerifyFile", "StrDetVerifyMem", "StrDetVerifyFile" })
        {
            Assert.Contains("Sign [3]: CN=Test User", Run(cb.UserCtx + " -cmd " + verify + " -data " + data + " -in " + third));
            Assert.Contains("Sign [1]: CN=Test User", Run(cb.UserCtx + " -cmd " + verify + " -data " + data + " -in " + cb.File("det4.p7")));
        }
        // both comes from StrDetSignMem, so it must be reported as both Ndef and Detach.
        Assert.Contains("Message flag: Ndef Detach", Run("-minctx -cmd StrMsgInfMem -blksize 100 -in " + both));

        // -delsign 2 targets the second signature and writes the result to kept.p7; this run still
        // lists the third signature, and the saved message is then checked for "Sign [1]" and no
        // "Sign [2]".
        string output = Run(cb.UserCtx + " -cmd BlkDetVerifyMem -data " + data + " -in " + third + " -delsign 2 -out " + cb.File("kept.p7"));
        Assert.Contains("Sign [3]", output);
        string kept = Run(cb.UserCtx + " -cmd StrDetVerifyMem -data " + data + " -in " + cb.File("kept.p7"));
        Assert.Contains("Sign [1]", kept);
        Assert.DoesNotContain("Sign [2]", kept);
    }

    [Fact]
    public void ChangedDataOrSignatureOrUntrustedSignerFails()
    {
        string sign = Sign("BlkAttSignMem", "att.p7", "-in " + data);
        byte[] changed = File.ReadAllBytes(sign);
        changed[200] ^= 1;   // a byte of the content
        Assert.Contains("Verify sign failed:" + Environment.NewLine + "Sign [1]: the signature of 'CN=Test User,O=Validata Test' does not verify (0xE0720013)",
            Run(cb.UserCtx + " -cmd BlkAttVerifyMem -in " + cb.File("changed.p7", changed)));
        changed = File.ReadAllBytes(sign);
        changed[changed.Length - 10] ^= 1;   // a byte of the signature value
        Assert.Contains("(0xE0720013)", Run(cb.UserCtx + " -cmd StrAttVerifyMem -in " + cb.File("changed.p7", changed)));
        Assert.Contains("0xE0720001: not a CMS signed message", Run(cb.UserCtx + " -cmd BlkAttVerifyMem -in " + data));

        // a cryptobase that does not trust the CA
        string dir = cb.Copy(cb.User);
        // Replacing the copy's local.pse with the user certificate leaves the copy without the CA,
        // so the signer's chain cannot be built.
        File.Copy(Path.Combine(cb.User, "work.cer"), Path.Combine(dir, "local.pse"), true);
        Assert.Contains("no trusted chain for 'CN=Validata Test CA,O=Validata Test' (0xE0720010)", Run("-basepath " + dir + " -pin 1234 -cmd BlkAttVerifyMem -in " + sign));

        // a sound signature whose signer's certificate has expired
        Assert.Matches("Sign \\[1\\]: certificate 'CN=Revoked User' is not valid on .* \\(0xE0720011\\)", Run(cb.UserCtx + " -cmd BlkAttVerifyMem -in " + OpensslSign("expired.cer", "expired.p7")));
    }

    [Fact]
    public void AttachDetachConversion()
    {
        string attached = Sign("StrAttSignFile", "conv.p7", "-in " + data);
        foreach (string cmd in new[] { "BlkSignDetachMem", "BlkSignDetachFile", "StrSignDetachMem", "StrSignDetachFile" })
        {
            // Each form splits the signed message into content in plain.bin and a detached
            // signature in detached.p7, overwriting both each time; the attach loop below
            // therefore uses the output of StrSignDetachFile.
            Run("-minctx -cmd " + cmd + " -blksize 300 -in " + attached + " -data " + cb.File("plain.bin") + " -out " + cb.File("detached.p7"));
            Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(cb.File("plain.bin")));
            Assert.Contains("Verify sign succeeded.", Run(cb.UserCtx + " -cmd BlkDetVerifyMem -data " + data + " -in " + cb.File("detached.p7")));
        }
        foreach (string cmd in new[] { "BlkSignAttachMem", "BlkSignAttachFile" })
        {
            Run("-minctx -cmd " + cmd + " -in " + cb.File("detached.p7") + " -data " + data + " -out " + cb.File("again.p7"));
            Assert.Contains("Verify sign succeeded.", Run(cb.UserCtx + " -cmd BlkAttVerifyFile -in " + cb.File("again.p7")));
        }
    }

    [Fact]
    public void MessageInfo()
    {
        string sign = Sign("BlkAttSignMem", "info.p7", "-in " + data);
        foreach (string cmd in new[] { "BlkMsgInfMem", "BlkMsgInfFile", "StrMsgInfMem", "StrMsgInfFile" })
        {
            string info = Run("-minctx -cmd " + cmd + " -blksize 512 -in " + sign);
            Assert.Contains("Message type: signed CMS message", info);
            Assert.Contains("SignAlg....: 1.2.643.7.1.1.3.2", info);
            Assert.Contains("Issuer.....: CN=Validata Test CA,O=Validata Test" + Environment.NewLine + "  Serial.....: 1000", info);
        }
        Assert.Contains("Message type: undefined", Run("-minctx -cmd BlkMsgInfMem -in " + data));
        // With -keyid, openssl names the signer by subject key identifier; the trailing NewLine
        // makes the whole 40-character identifier from revoked.cer match exactly.
        Assert.Contains("SubjectKeyId: " + KeyId(cb.Ca + "/revoked.cer") + Environment.NewLine, Run("-minctx -cmd BlkMsgInfFile -in " + OpensslSign("revoked.cer", "keyid.p7", "-keyid")));
    }

    [Fact]
    public void EncryptionAndDecryptionInEveryForm()
    {
        // Index 4, the -1215mac form, is damaged and reused after the loop.
        string[] encrypt = { "BlkEncryptMem", "BlkEncryptFile", "StrEncryptMem -1215mg", "StrEncryptFile -1215gh", "BlkEncryptMem -1215mac" };
        for (int i = 0; i < encrypt.Length; i++)
        {
            string message = cb.File("enc" + i + ".p7");
            Run(cb.UserCtx + " -cmd " + encrypt[i] + " -blksize 999 -in " + data + " -out " + message);
            string info = Run("-minctx -cmd BlkMsgInfMem -in " + message);
            Assert.Contains("Cipher algorithm: 1.2.643.2.2.21", info);
            Assert.Contains("Serial [1]: 1000", info);
            // Comparing booleans checks both directions: the attribute appears exactly for the
            // form ending in "mac", and Ndef appears exactly for the Str forms.
            Assert.Equal(encrypt[i].EndsWith("mac"), info.Contains("unprot attributes: 1.2.643.7.1.0.6.1.1"));
            Assert.Equal(encrypt[i].StartsWith("Str"), info.Contains("Message flag: Ndef"));
            foreach (string decrypt in new[] { "BlkDecryptMem", "BlkDecryptFile", "StrDecryptMem", "StrDecryptFile" })
            {
                // Deleting dec.bin first means output left by the previous decryption cannot make
                // the comparison pass.
                File.Delete(cb.File("dec.bin"));
                Run(cb.UserCtx + " -cmd " + decrypt + " -blksize 777 -in " + message + " -out " + cb.File("dec.bin"));
                Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(cb.File("dec.bin")));
            }
        }
        // enc4.p7 is the output of encrypt[4], BlkEncryptMem -1215mac.
        byte[] changed = File.ReadAllBytes(cb.File("enc4.p7"));
        changed[2500] ^= 1;   // a content byte of the -1215mac message
        Assert.Contains("0xE0720013: the message's MAC does not match", Run(cb.UserCtx + " -cmd StrDecryptMem -in " + cb.File("mac.p7", changed) + " -out " + cb.File("dec.bin")));
    }

    [Fact]
    public void StreamFormsEndOnAnEmptyFile()
    {
        string empty = cb.File("empty.bin", new byte[0]);
        string[] runs = {
            "StrAttSignMem -in " + empty + " -out " + cb.File("empty-att.p7"),
            "StrAttVerifyMem -in " + cb.File("empty-att.p7") + " -out " + cb.File("empty-out.bin"),
            "StrDetSignMem -data " + empty + " -out " + cb.File("empty-det.p7"),
            "StrDetVerifyMem -data " + empty + " -in " + cb.File("empty-det.p7"),
            "StrEncryptMem -in " + empty + " -out " + cb.File("empty-enc.p7"),
            "StrDecryptMem -in " + cb.File("empty-enc.p7") + " -out " + cb.File("empty-dec.bin"),
        };
        foreach (string run in runs)
        {
            // Each stream run gets 60 seconds on its own task, so a run that waits for more input
            // fails the test instead of blocking it; the Result is read only after Wait returns
            // true.
            Task<string> task = Task.Run(() => Run(cb.UserCtx + " -cmd " + run));
            Assert.True(task.Wait(TimeSpan.FromSeconds(60)), run + " does not end");
            Assert.Contains("All done", task.Result);
        }
        // Empty content must come back as empty files after both verification and decryption.
        Assert.Empty(File.ReadAllBytes(cb.File("empty-out.bin")));
        Assert.Empty(File.ReadAllBytes(cb.File("empty-dec.bin")));
    }

    [Fact]
    public void EncryptionForAnotherRecipient()
    {
        // A copy keeps the imported responder certificate out of the shared user store.
        string dir = cb.Copy(cb.User), ctx = "-basepath " + dir + " -pin 1234";
        Run(ctx + " -cmd ImportFile -imptype 0 -in " + cb.Responder + "/work.cer");
        string keyId = KeyId(cb.Responder + "/work.cer");
        // The message is encrypted only for the responder's key identifier, so the user context
        // cannot decrypt it and the responder context can.
        Run(ctx + " -cmd StrEncryptMem -reckeyid " + keyId + " -in " + data + " -out " + cb.File("other.p7"));
        Assert.Contains("0xE0720004: the message is not encrypted for 'CN=Test User,O=Validata Test'", Run(ctx + " -cmd BlkDecryptMem -in " + cb.File("other.p7") + " -out " + cb.File("x.bin")));
        Run(cb.ResponderCtx + " -cmd BlkDecryptFile -in " + cb.File("other.p7") + " -out " + cb.File("theirs.bin"));
        Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(cb.File("theirs.bin")));

        // Key identifier 00 matches no certificate in the store.
        Assert.Contains("is not in the store", Run(cb.UserCtx + " -cmd BlkEncryptMem -reckeyid 00 -in " + data + " -out " + cb.File("y.p7")));
        // With -minctx there is no user context, and encryption fails with 0xE0720002.
        Assert.Contains("0xE0720002", Run("-minctx -cmd BlkEncryptMem -in " + data + " -out " + cb.File("y.p7")));
        // Keeping only the first 300 bytes cuts the message short, so it no longer parses as an
        // enveloped message.
        byte[] damaged = File.ReadAllBytes(cb.File("other.p7"))[..300];
        Assert.Contains("0xE0720001: not a CMS enveloped message", Run(cb.ResponderCtx + " -cmd StrDecryptMem -in " + cb.File("damaged.p7", damaged) + " -out " + cb.File("z.bin")));
    }

    [Fact]
    public void SpeedOfSigningAndEncryption()
    {
        string sign = Sign("BlkAttSignMem", "speed.p7", "-in " + data);
        string detached = Sign("BlkDetSignMem", "speed-det.p7", "-data " + data);
        string message = cb.File("speed-enc.p7");
        Run(cb.UserCtx + " -cmd BlkEncryptMem -in " + data + " -out " + message);
        // Each entry pairs Speed arguments with the expected label; the number in brackets follows
        // -threads, so 2 gives "[2]" and the default gives "[1]".
        string[][] runs = {
            new[] { "-sign -stream -threads 2 -in " + data, "[2] Stream attached signing" },
            new[] { "-sign -detached -stream -in " + data, "[1] Stream detached signing" },
            new[] { "-verify -in " + sign, "[1] Block attached signature verification" },
            new[] { "-verify -detached -stream -in " + detached + " -data " + data, "[1] Stream detached signature verification" },
            new[] { "-encrypt -stream -in " + data, "[1] Stream encryption" },
            new[] { "-decrypt -stream -threads 2 -in " + message, "[2] Stream decryption" },
        };
        foreach (string[] run in runs)
        {
            string output = Run(cb.UserCtx + " -cmd Speed -repeat 2 " + run[0]);
            Assert.Contains(run[1], output);
            // Any output containing the lower-case word "error" fails the run, even if the label
            // is present.
            Assert.DoesNotContain("error", output);
        }
    }
}
