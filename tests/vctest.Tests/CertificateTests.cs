/*
 * Runs the command-line tool through Run with certificate, CRL and key-store commands, then checks
 * its printed text for expected lines and error codes. Paths and context flags come from the
 * shared Cryptobase fixture passed to the constructor. Tests that change a store first work on a
 * copy made by cb.Copy, and the one that changes process-wide state puts it back. The class is in
 * the "cryptobase" xUnit collection, so its tests do not run in parallel with other classes of
 * that collection.
 */
using System;
using System.IO;
using Xunit;
using static Cryptobase;

// Jobs 11 to 18: show dialogs, wizards, XML request, parsing, checks, hash signature, find and enumerate.
[Collection("cryptobase")]
public class CertificateTests
{
    /// <summary>
    /// The shared fixture; its User, Ca and Responder directories and its UserCtx string are read
    /// by every test here.
    /// </summary>
    readonly Cryptobase cb;
    public CertificateTests(Cryptobase fixture) { cb = fixture; }

    [Fact]
    public void ShowDialogsPrintTheObject()
    {
        // Each Show command prints the object it is given; passing a CRL to ShowCertificate, or a
        // certificate to ShowCrl, must fail with 0xE0720001 and name the expected type.
        Assert.Contains("Serial.: 1000", Run("-minctx -cmd ShowCertificateEx -in " + cb.User + "/work.cer"));
        Assert.Contains("Revoked....: 1002 reason 1", Run("-minctx -cmd ShowCrlEx -in " + cb.Ca + "/ca.crl"));
        Assert.Contains("0xE0720001: not a certificate", Run("-minctx -cmd ShowCertificate -in " + cb.Ca + "/ca.crl"));
        Assert.Contains("0xE0720001: not a CRL", Run("-minctx -cmd ShowCrl -in " + cb.Ca + "/ca.cer"));
    }

    [Fact]
    public void ControlExWizards()
    {
        // A copy is used because later steps change the PIN and erase the key, which must not
        // touch the shared user base.
        string dir = cb.Copy(cb.User), ctx = "-basepath " + dir + " -pin 1234";
        // With a CRL past its next update in the store, the first ControlEx -ctrl 1 fetches a new
        // one from cb.Url; the second finds it current, so these two runs must stay in this order.
        Run(ctx + " -cmd ImportMem -imptype 2 -in " + cb.Ca + "/stale.crl");   // past its next update
        Assert.Contains("updated from " + cb.Url + "ca.crl", Run(ctx + " -cmd ControlEx -ctrl 1"));
        Assert.Contains("is up to date", Run(ctx + " -cmd ControlEx -ctrl 1"));
        Assert.Contains("updated from", Run(ctx + " -cmd ControlEx -ctrl 0"));

        string data = cb.File("wizard.txt", new byte[] { 1, 2, 3 });
        // The second argument to Run is given to the wizard as input; the ctrl 2 run must leave
        // its signature at the data path plus ".sig", which the ctrl 3 run then verifies.
        Run(ctx + " -cmd ControlEx -ctrl 2", data + "\n");
        Assert.Contains("Signature is valid.", Run(ctx + " -cmd ControlEx -ctrl 3", data + ".sig\n"));
        Assert.Contains("<attribute oid=\"2.5.4.3\" type=\"CN\">Wizard</attribute>", Run(ctx + " -cmd ControlEx -ctrl 4", "CN=Wizard\n"));
        // An empty reply to the subject prompt cancels the request wizard.
        Assert.Contains("Operation cancelled by user.", Run(ctx + " -cmd ControlEx -ctrl 4", "\n"));
        Assert.Contains("Algorithm: 1.2.643.7.1.1.1.1", Run(ctx + " -cmd ControlEx -ctrl 6"));

        // ctrl 7 sets the PIN to 5678 while ctx still passes 1234, so the next run fails with a
        // wrong PIN, and every later run passes -pin 5678 instead.
        Run(ctx + " -cmd ControlEx -ctrl 7", "5678\n");
        Assert.Contains("Initialize error - wrong PIN", Run(ctx + " -cmd ControlEx -ctrl 6"));
        Assert.Contains("Operation cancelled by user.", Run("-basepath " + dir + " -pin 5678 -cmd ControlEx -ctrl 8", "no\n"));
        Assert.Contains("erased", Run("-basepath " + dir + " -pin 5678 -cmd ControlEx -ctrl 8", "yes\n"));
        // The erase needs the reply "yes"; after it, a run with no PIN reports that the owner's
        // key is gone from the carrier.
        Assert.Contains("0xE0720003: the owner's key is not on the carrier", Run("-basepath " + dir + " -cmd ControlEx -ctrl 6"));

        // HOME is process-wide, so the finally block restores it even when an assertion fails, and
        // later tests see the original value.
        string home = Environment.GetEnvironmentVariable("HOME");
        Environment.SetEnvironmentVariable("HOME", cb.NewDir());
        try
        {
            Run("-minctx -cmd CreateProfile -in " + cb.User + " -name Профиль");
            // The reply "0" picks the first listed profile, which is the one just created under
            // the empty HOME.
            Assert.Contains("Selected profile: Профиль", Run("-minctx -cmd ControlEx -ctrl 5", "0\n"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("HOME", home);
        }
    }

    [Fact]
    public void CreateXmlRequest()
    {
        // The Cyrillic common name checks that the request is written as UTF-8 and that the name
        // keeps its text.
        Run("-minctx -cmd CreateXmlRequest -subj 'CN=Иван Петров, O=Org' -out " + cb.File("req.xml"));
        string xml = File.ReadAllText(cb.File("req.xml"), System.Text.Encoding.UTF8);
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", xml);
        Assert.Contains("<attribute oid=\"2.5.4.3\" type=\"CN\">Иван Петров</attribute>", xml);
        Assert.Contains("<attribute oid=\"2.5.4.10\" type=\"O\">Org</attribute>", xml);
    }

    [Fact]
    public void ParseCertAndCrl()
    {
        string cert = Run("-minctx -cmd ParseCert -in " + cb.User + "/work.cer");
        Assert.Contains("Subject......: CN=Test User,O=Validata Test", cert);
        Assert.Contains("ExtKeyUsage..: 1.3.6.1.5.5.7.3.2, 1.3.6.1.5.5.7.3.4", cert);
        Assert.Contains("Policy.......: 1.2.643.100.113.1", cert);
        Assert.Contains("1.2.643.100.1: 1027700132195", cert);
        Assert.Contains("CA.....: false", cert);
        // The key identifier must print as 20 colon-separated hex bytes: 19 "XX:" groups and a
        // final pair.
        Assert.Matches("Issuer key identifier:\\s+Value: ([0-9A-F]{2}:){19}[0-9A-F]{2}", cert);
        Assert.Contains("CA.....: true", Run("-minctx -cmd ParseCert -in " + cb.Ca + "/ca.cer"));

        string crl = Run("-minctx -cmd ParseCrl -in " + cb.Ca + "/ca.crl");
        Assert.Contains("Issuer.......: CN=Validata Test CA,O=Validata Test", crl);
        Assert.Contains("Number.......: 1", crl);
        Assert.Contains("Serial.: 1002", crl);
        Assert.Contains("Reason.: 1", crl);
        // This rewrites crlnumber in the shared CA directory. The 20 hex digits give
        // 0x0123456789ABCDEF0123, which is about 73 bits and too large for a 64-bit integer, so
        // ParseCrl must print the full decimal 5373003642731685151011.
        File.WriteAllText(cb.Ca + "/crlnumber", "0123456789ABCDEF0123\n");   // RFC 5280 allows 20 octets
        Exec("openssl", "ca -engine gost -config " + cb.Ca + "/ca.cnf -gencrl -out " + cb.File("long.crl"));
        Assert.Contains("Number.......: 5373003642731685151011", Run("-minctx -cmd ParseCrl -in " + cb.File("long.crl")));
    }

    [Fact]
    public void CertificateAndCrlChecks()
    {
        Assert.Contains("Verify certificate (CN=Test User,O=Validata Test) succeeded.", Run(cb.UserCtx + " -cmd VerifyCert -in " + cb.User + "/work.cer"));
        Assert.Contains("Verify certificate policy succeeded.", Run(cb.UserCtx + " -cmd VerifyCertPolicy -in " + cb.Responder + "/work.cer"));
        Assert.Contains("0xE0720012: certificate 'CN=Revoked User' is revoked", Run(cb.UserCtx + " -cmd VerifyCert -in " + cb.Ca + "/revoked.cer"));
        Assert.Contains("0xE0720011: certificate 'CN=Revoked User' is not valid", Run(cb.UserCtx + " -cmd VerifyCertPolicy -in " + cb.Ca + "/expired.cer"));
        Assert.Contains("0xE0720010: no trusted chain", Run(cb.UserCtx + " -cmd VerifyCert -in " + cb.Ca + "/foreign.cer"));
        // With -minctx and no user context, verification fails with 0xE0720002.
        Assert.Contains("0xE0720002", Run("-minctx -cmd VerifyCert -in " + cb.User + "/work.cer"));

        Assert.Contains("Verify CRL policy succeeded.", Run(cb.UserCtx + " -cmd VerifyCrlPolicy -in " + cb.Ca + "/ca.crl"));
        Assert.Contains("0xE0720014: the CRL is past its next update", Run(cb.UserCtx + " -cmd VerifyCrlPolicy -in " + cb.Ca + "/stale.crl"));
        Assert.Contains("0xE0720014: no known CA has signed the CRL", Run(cb.UserCtx + " -cmd VerifyCrlPolicy -in " + cb.Ca + "/foreign.crl"));
    }

    [Fact]
    public void SignHashAndVerifyHash()
    {
        string data = cb.File("hashed.bin", new byte[] { 9, 8, 7 }), sign = cb.File("hash.sig");
        Run(cb.UserCtx + " -cmd SignHash -in " + data + " -out " + sign);
        // SignHash writes a bare 64-byte signature value, not a CMS message.
        Assert.Equal(64, File.ReadAllBytes(sign).Length);
        Assert.Contains("Verify hash succeeded.", Run("-minctx -cmd VerifyHash -in " + sign + " -data " + data + " -signer " + cb.User + "/work.cer"));
        // Verification must fail both for other data under the right signer and for the right data
        // under another signer's certificate.
        Assert.Contains("0xE0720013", Run("-minctx -cmd VerifyHash -in " + sign + " -data " + cb.Ca + "/ca.cer -signer " + cb.User + "/work.cer"));
        Assert.Contains("0xE0720013", Run("-minctx -cmd VerifyHash -in " + sign + " -data " + data + " -signer " + cb.Responder + "/work.cer"));
    }

    [Fact]
    public void FindAndEnumerate()
    {
        // The lower-case pattern 'test ca' still finds the CA subject "Test CA" and only that
        // certificate; the bracketed value is 40 hex digits.
        string found = Run(cb.UserCtx + " -cmd FindCert -psubj 'test ca'");
        Assert.Matches("certificate \\[1\\]: CN=Validata Test CA,O=Validata Test \\([0-9A-F]{40}\\)", found);
        Assert.DoesNotContain("certificate [2]", found);
        // The user store lists exactly two certificates, so there is no "[3]".
        string all = Run(cb.UserCtx + " -cmd EnumObjects");
        Assert.Contains("certificate [2]: CN=Validata Test CA", all);
        Assert.DoesNotContain("certificate [3]", all);
        Assert.Contains("certificate [1]: CN=Test TSA", Run("-minctx -cmd EnumObjectsEx -uri file://" + cb.Responder + "\\local.gdbm"));
        // A store URI that does not exist fails with 0xE0720004.
        Assert.Contains("0xE0720004: store", Run("-minctx -cmd EnumObjectsEx -uri file:///nowhere"));
    }
}
