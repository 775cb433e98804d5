/*
 * Exercises the vctest key commands through the shared Cryptobase fixture. Each test calls Run,
 * which invokes the program's Main in-process with a captured console. It then checks the printed
 * text, the written files, or openssl's reading of those files. Tests that change a cryptobase
 * work on a Copy, so the fixture's user, responder and ca folders stay unchanged for the other
 * test classes.
 */
using System;
using System.IO;
using Xunit;
using static Cryptobase;

// Jobs 7 to 10: request and revocation request, cryptobase creation, import, export to the system store.
[Collection("cryptobase")]
public class KeyTests
{
    /// <summary>
    /// The fixture is shared by the whole "cryptobase" collection; its folders and port are only
    /// read here, never replaced.
    /// </summary>
    readonly Cryptobase cb;
    public KeyTests(Cryptobase fixture) { cb = fixture; }

    [Fact]
    public void RequestWizardMakesKeyAndRequestThatOpensslAccepts()
    {
        string carrier = cb.NewDir();
        // The input lines answer the wizard's prompts in order: the subject name, the folder that
        // receives the new key, and the key's PIN. With -minctx no profile is opened.
        string output = Run("-minctx -cmd ExportMem -exptype 0 -out " + cb.File("req.der"), "CN=New User, O=Org\n" + carrier + "\n4321\n");
        Assert.Contains("key written to '" + carrier + "/private.key'", output);
        Assert.Contains("ENCRYPTED PRIVATE KEY", File.ReadAllText(Path.Combine(carrier, "private.key")));
        Assert.Contains("verify OK", Exec("openssl", "req -engine gost -inform DER -in " + cb.File("req.der") + " -verify -noout"));
        // asn1parse printing a context tag 0 shows that the request carries an attributes field.
        Assert.Contains("cont [ 0 ]", Exec("openssl", "asn1parse -inform DER -in " + cb.File("req.der")));   // the attributes field
        Assert.Contains("Subject..: CN=New User,O=Org", Run("-minctx -cmd ShowRequestEx -in " + cb.File("req.der")));

        // A lone newline answers the first prompt with nothing, which cancels the wizard, so no
        // request file may be written.
        Assert.Contains("Operation cancelled by user.", Run("-minctx -cmd ExportFile -exptype 0 -out " + cb.File("none.der"), "\n"));
        Assert.False(File.Exists(cb.File("none.der")));
    }

    [Fact]
    public void RevocationRequestIsSignedByTheOwner()
    {
        // The "1\n" answers the reason prompt, which ShowRevocationEx later reports as Reason 1.
        Run(cb.UserCtx + " -cmd ExportFile -exptype 1 -out " + cb.File("rev.p7"), "1\n");
        string shown = Run("-minctx -cmd ShowRevocationEx -in " + cb.File("rev.p7"));
        Assert.Contains("Signer.: CN=Test User,O=Validata Test", shown);
        Assert.Contains("Serial.: 1000", shown);
        Assert.Contains("Reason.: 1", shown);
        // With only a minimal context there is no owner key to sign with, so the same export fails
        // with this code.
        Assert.Contains("0xE0720002", Run("-minctx -cmd ExportMem -exptype 1 -out " + cb.File("rev2.p7")));
    }

    [Fact]
    public void CreateCertStoreNeedsWorkCerCrlsAndTheCarriersKey()
    {
        string dir = cb.Copy(cb.User);
        // Removing the PSE leaves the folder's certificate and CRL files for CreateCertStore to
        // build from.
        File.Delete(Path.Combine(dir, "local.pse"));
        Assert.Contains("PSE '" + dir + "/local.pse' and local store '" + dir + "/local.gdbm' created.", Run("-minctx -cmd CreateCertStore -in " + dir));
        Assert.Contains("Profile from basePath", Run("-basepath " + dir + " -pin 1234 -cmd EnumObjects"));

        // Each later step removes the cause of the previous error to reach the next check: first a
        // work.cer whose key is not on the carrier, then a missing CRL, then a missing work.cer.
        File.Copy(Path.Combine(cb.Responder, "work.cer"), Path.Combine(dir, "work.cer"), true);
        Assert.Contains("0xE0720003: the key of 'CN=Test TSA,O=Validata Test' is not on the carrier", Run("-minctx -cmd CreateCertStore -in " + dir));
        File.Delete(Path.Combine(dir, "ca.crl"));
        Assert.Contains("No *.crl files found.", Run("-minctx -cmd CreateCertStore -in " + dir));
        File.Delete(Path.Combine(dir, "work.cer"));
        Assert.Contains("File 'work.cer' not found.", Run("-minctx -cmd CreateCertStore -in " + dir));
    }

    [Fact]
    public void ImportIntoStoreAndPse()
    {
        string dir = cb.Copy(cb.User), ctx = "-basepath " + dir + " -pin 1234";
        Assert.Contains("Subject: CN=Test TSA", Run(ctx + " -cmd ImportFile -imptype 0 -in " + cb.Responder + "/work.cer"));
        Assert.Contains("certificate [1]: CN=Test TSA", Run(ctx + " -cmd FindCert -psubj tsa"));

        // imptype 2 imports a CRL. foreign.crl is rejected because no CA in the store has signed
        // it.
        Assert.Contains("Revoked....: 1002 reason 1", Run(ctx + " -cmd ImportMem -imptype 2 -in " + cb.Ca + "/ca.crl"));
        Assert.Contains("0xE0720014: no known CA has signed the CRL", Run(ctx + " -cmd ImportMem -imptype 2 -in " + cb.Ca + "/foreign.crl"));

        // imptype 1 installs the certificate into the PSE, so only the certificate that matches
        // the carrier's key is accepted.
        Assert.Contains("0xE0720003: the certificate does not match the carrier's key", Run(ctx + " -cmd ImportMem -imptype 1 -in " + cb.Responder + "/work.cer"));
        Assert.Contains("Subject: CN=Test User", Run(ctx + " -cmd ImportMem -imptype 1 -in " + cb.User + "/work.cer"));

        // an update bundle: the certificates of a CMS message go to the store
        string other = cb.Copy(cb.User), otherCtx = "-basepath " + other + " -pin 1234";
        // Signing with the responder's context yields a CMS message that carries the TSA
        // certificate, and that certificate is what the bundle import must add.
        Run(cb.ResponderCtx + " -cmd BlkAttSignMem -in " + cb.Ca + "/ca.cer -out " + cb.File("bundle.p7"));
        Assert.DoesNotContain("CN=Test TSA", Run(otherCtx + " -cmd EnumObjects"));
        Run(otherCtx + " -cmd ImportFile -imptype 3 -in " + cb.File("bundle.p7"));
        Assert.Contains("CN=Test TSA", Run(otherCtx + " -cmd EnumObjects"));
        // With only a minimal context there is no store to import into.
        Assert.Contains("0xE0720002", Run("-minctx -cmd ImportMem -imptype 0 -in " + cb.Ca + "/ca.cer"));
    }

    [Fact]
    public void ExportToSystemStore()
    {
        // The certificate goes into the CurrentUser My store, so the test reads that store back
        // through X509Store to confirm the certificate is there.
        Assert.Contains("Certificate 'CN=Test User,O=Validata Test' added to the CurrentUser\\My store.", Run(cb.UserCtx + " -cmd ExportToSysStore"));
        using (var store = new System.Security.Cryptography.X509Certificates.X509Store("My", System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser))
        {
            store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly);
            Assert.Contains(store.Certificates, c => c.Subject.Contains("CN=Test User"));
        }
        Assert.Contains("0xE0720002", Run("-minctx -cmd ExportToSysStore"));
    }
}
