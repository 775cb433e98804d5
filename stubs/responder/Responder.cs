// Stand-in for the certification authority's servers: one HTTP program on 127.0.0.1 that is the TSA
// (a POSTed timestamp query is answered with VcertObject.TspSignResponse), the OCSP responder (a POSTed
// OCSP request is answered with VcertObject.OcspSignResponse) and the CRL distribution point (a GET is
// answered with that file of its cryptobase folder, e.g. /ca.crl).
//   usage: responder CRYPTOBASE_DIR PORT [PIN]
using System;
using System.IO;
using System.Net;
using Validata.PKI;

/// <summary>
/// Requests are served one at a time in an endless loop. Unlike the OCSP standard, which also lets
/// a client send a request by GET, this responder treats every GET as a request for a file by name,
/// so such an OCSP query is answered from the folder or with 404.
/// </summary>
class Responder
{
    static void Main(string[] args)
    {
        string dir = Path.GetFullPath(args[0]);
        VcertObject ctx = new VcertObject();
        ctx.Initialize("pse://signed/" + dir + "/local.pse", "file://" + dir + "/local.gdbm", "",
            args.Length > 2 ? args[2] : "", VcertObject.InitializeFlags.kInitFlagDefault);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        listener.Prefixes.Add("http://localhost:" + args[1] + "/");
        listener.Start();
        Console.WriteLine("Responder on http://127.0.0.1:{0}/ for '{1}'", args[1], dir);
        while (true)
        {
            HttpListenerContext http = listener.GetContext();
            byte[] answer = null;
            string type = "application/octet-stream";
            try
            {
                if (http.Request.HttpMethod == "POST")
                {
                    MemoryStream body = new MemoryStream();
                    http.Request.InputStream.CopyTo(body);
                    if (http.Request.ContentType == "application/timestamp-query")
                    {
                        answer = ctx.TspSignResponse(new TspResponseParameters { Flags = TspResponseParameters.TspResponseFlags.kResponseAddCert }, body.ToArray());
                        type = "application/timestamp-reply";
                    }
                    else if (http.Request.ContentType == "application/ocsp-request")
                    {
                        answer = ctx.OcspSignResponse(new OcspResponseParameters(), body.ToArray());
                        type = "application/ocsp-response";
                    }
                }
                else
                {
                    string path = Path.Combine(dir, Path.GetFileName(http.Request.Url.AbsolutePath));
                    answer = File.Exists(path) ? File.ReadAllBytes(path) : null;
                }
                http.Response.StatusCode = answer == null ? 404 : 200;
            }
            catch (VcertException e)
            {
                http.Response.StatusCode = 400;
                Console.WriteLine("{0} {1}: {2}", http.Request.HttpMethod, http.Request.Url, e.Message);
            }
            http.Response.ContentType = type;
            if (answer != null)
            {
                http.Response.OutputStream.Write(answer, 0, answer.Length);
            }
            http.Response.Close();
            Console.WriteLine("{0} {1} {2}", http.Request.HttpMethod, http.Request.Url.AbsolutePath, http.Response.StatusCode);
        }
    }
}
