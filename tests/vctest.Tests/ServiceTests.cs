/*
 * Covers the timestamp, OCSP and TLS commands end to end. The user context makes requests, the
 * responder context or the responder process at cb.Url answers them, and the user context verifies
 * the replies, with openssl cross-checking the formats. xUnit builds a new instance for each test,
 * so the constructor signs ca.cer into signed.p7 every time, giving each test the same signed
 * message to stamp.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using static Cryptobase;

// Jobs 26 to 30: timestamps, OCSP, offline and through the responder stand-in, and the TLS session.
[Collection("cryptobase")]
public class ServiceTests
{
    readonly Cryptobase cb;
    readonly string sign;
    public ServiceTests(Cryptobase fixture)
    {
        cb = fixture;
        sign = cb.File("signed.p7");
        // Rewriting signed.p7 for every test keeps the tests independent of one another's order.
        Run(cb.UserCtx + " -cmd BlkAttSignMem -in " + cb.Ca + "/ca.cer -out " + sign);
    }

    [Fact]
    public void TimestampRequestResponseVerify()
    {
        // Both forms of request must yield a query the responder accepts; the second pass leaves
        // tsq.bin behind for the openssl check below.
        foreach (string cmd in new[] { "TspBlkRequestMem", "TspBlkRequestFile" })
        {
            Run(cb.UserCtx + " -cmd " + cmd + " -in " + sign + " -out " + cb.File("tsq.bin"));
            Run(cb.ResponderCtx + " -cmd TspSignResponse -in " + cb.File("tsq.bin") + " -out " + cb.File("tsr.bin"));
            Assert.Contains("Timestamp verify result:" + Environment.NewLine + "  time: ", Run(cb.UserCtx + " -cmd TspVerifyResponse -in " + cb.File("tsr.bin")));
            Assert.Contains("Status: Granted.", Exec("openssl", "ts -reply -in " + cb.File("tsr.bin") + " -text"));
        }
        // openssl shows that the query carries no nonce.
        Assert.Contains("Nonce: unspecified", Exec("openssl", "ts -query -in " + cb.File("tsq.bin") + " -text"));
        // the user's certificate is no TSA certificate
        Assert.Contains("0xE0720001: the owner's certificate is no TSA certificate", Run(cb.UserCtx + " -cmd TspSignResponse -in " + cb.File("tsq.bin") + " -out " + cb.File("x.bin")));
    }

    [Fact]
    public void StampThroughTheTsaAndVerify()
    {
        // The two arrays are paired by index, so each stamp command's output is checked by the
        // matching verify command: block or stream, memory or file.
        string[] stamp = { "TspBlkUrlStampMem", "TspBlkUrlStampFile", "TspStrUrlStampMem", "TspStrUrlStampFile" };
        string[] verify = { "TspBlkVerifyMem", "TspBlkVerifyFile", "TspStrVerifyMem", "TspStrVerifyFile" };
        for (int i = 0; i < 4; i++)
        {
            string stamped = cb.File("stamped" + i + ".p7");
            Run(cb.UserCtx + " -cmd " + stamp[i] + " -in " + sign + " -url " + cb.Url + " -out " + stamped);
            // The verify output must name the TSA certificate that signed the stamp, and the
            // stamped message must still pass as a signature.
            Assert.Contains("  cert: CN=Test TSA,O=Validata Test", Run(cb.UserCtx + " -cmd " + verify[i] + " -blksize 300 -in " + stamped));
            Assert.Contains("Verify sign succeeded.", Run(cb.UserCtx + " -cmd BlkAttVerifyMem -in " + stamped));
        }
        // The plain signed message carries no timestamp to verify.
        Assert.Contains("0xE0720004: the signature has no timestamp", Run(cb.UserCtx + " -cmd TspBlkVerifyMem -in " + sign));
        // Nothing is expected to listen on port 1, so the request fails and the error names the
        // URL.
        Assert.Contains("0xE0720020: http://localhost:1/", Run(cb.UserCtx + " -cmd TspBlkUrlStampMem -in " + sign + " -url http://localhost:1/ -out " + cb.File("y.p7")));
    }

    [Fact]
    public void OcspGoodAndRevoked()
    {
        // The offline round trip passes the request and the response through files. revoked.cer is
        // the certificate the responder reports as revoked.
        Run(cb.UserCtx + " -cmd OcspCreateRequest -in " + cb.Ca + "/revoked.cer -out " + cb.File("ocsp.req"));
        Run(cb.ResponderCtx + " -cmd OcspSignResponse -in " + cb.File("ocsp.req") + " -out " + cb.File("ocsp.resp"));
        string revoked = Run(cb.UserCtx + " -cmd OcspVerifyResponse -in " + cb.File("ocsp.resp"));
        Assert.Contains("status.....: Revoked", revoked);
        Assert.Contains("ocsp cert..: CN=Test TSA,O=Validata Test", revoked);
        Assert.Contains("reason code: 1", revoked);

        // Through the URL, the responder process answers directly. A Good status must print no
        // revocation date.
        string good = Run(cb.UserCtx + " -cmd OcspUrlObtainResp -in " + cb.User + "/work.cer -url " + cb.Url);
        Assert.Contains("status.....: Good", good);
        Assert.DoesNotContain("revoke date", good);
        Assert.Contains("status.....: Revoked", Run(cb.UserCtx + " -cmd OcspUrlObtainResp -in " + cb.Ca + "/revoked.cer -url " + cb.Url));
        // foreign.cer's issuer is not in the user's store, so no request can be built for it.
        Assert.Contains("0xE0720004: the issuer of 'CN=Validata Test CA,O=Validata Test' is not in the store", Run(cb.UserCtx + " -cmd OcspCreateRequest -in " + cb.Ca + "/foreign.cer -out " + cb.File("x.req")));
        // A request fed back as a response must be refused.
        Assert.Contains("0xE0720001: not an OCSP response", Run(cb.UserCtx + " -cmd OcspVerifyResponse -in " + cb.File("ocsp.req")));
    }

    [Fact]
    public void TlsSessionWithNginx()
    {
        // Before nginx is started nothing listens, so the connection is refused.
        Assert.Contains("Connection refused", Run("-minctx -cmd TlsSession -url localhost"));
        string dir = cb.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "html"));
        File.WriteAllText(Path.Combine(dir, "html", "index.html"), "<html>vctest page</html>");
        File.Copy(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/nginx.conf")), Path.Combine(dir, "nginx.conf"));
        // This writes a self-signed P-256 certificate for localhost, with an unencrypted key, into
        // the folder that nginx is started in with -p.
        Exec("openssl", "req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -subj /CN=localhost -keyout " + dir + "/server.key -out " + dir + "/server.crt");
        using (Process nginx = Process.Start("nginx", "-p " + dir + " -c " + dir + "/nginx.conf"))
        {
            try
            {
                string output = "";
                // nginx starts in the background, so the session is retried every 100 ms, at most
                // 50 times (about 5 seconds), until the handshake shows in the output.
                for (int i = 0; i < 50 && !output.Contains("handshake completed"); i++)
                {
                    System.Threading.Thread.Sleep(100);
                    output = Run("-minctx -cmd TlsSession -url localhost");
                }
                Assert.Contains("TLS handshake completed." + Environment.NewLine + "Server certificate: CN=localhost", output);
                Assert.Contains("HTTP/1.1 200 OK", output);
                Assert.Contains("<html>vctest page</html>", output);
            }
            finally
            {
                // Killing the process in finally stops it even when an assertion fails.
                nginx.Kill();
            }
        }
    }
}
