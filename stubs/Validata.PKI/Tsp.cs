// Stand-in for the Validata PKI library's timestamp (RFC 3161) and OCSP (RFC 6960) calls, on BouncyCastle.
// Requests go over plain HTTP POST; the TSA and the OCSP responder are the context's own key when it signs a
// response. Left out: the real library's request extensions and its TSA policies (the policy is anyPolicy).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Validata.PKI
{
    public partial class VcertObject
    {
        // ---- timestamps ----

        SignerInformation FirstSigner(CmsSignedData sd)
        {
            return sd.GetSignerInfos().GetSigners().FirstOrDefault() ?? throw Fail(ErrData, "the message has no signer");
        }

        TimeStampRequest TspRequest(TspRequestParameters param, byte[] cms)
        {
            byte[] imprint = DigestUtilities.CalculateDigest(HashOid, FirstSigner(ParseSigned(cms)).GetSignature());
            TimeStampRequestGenerator gen = new TimeStampRequestGenerator();
            gen.SetCertReq((param.Flags & TspRequestParameters.TspRequestFlags.kRequestCert) != 0);
            BigInteger nonce = (param.Flags & TspRequestParameters.TspRequestFlags.kRequestNoNonce) != 0 ? null : new BigInteger(64, m_random);
            return gen.Generate(HashOid, imprint, nonce);
        }

        public byte[] TspBlkRequestFromCmsMem(TspRequestParameters param, byte[] cms) { return TspRequest(param, cms).GetEncoded(); }
        public byte[] TspBlkRequestFromCmsFile(TspRequestParameters param, string path) { return TspBlkRequestFromCmsMem(param, File.ReadAllBytes(path)); }

        public byte[] TspSignResponse(TspResponseParameters param, byte[] request)
        {
            TimeStampRequest req = Guard(() => new TimeStampRequest(request), "not a timestamp request");
            SignerInfoGenerator signer = new SignerInfoGeneratorBuilder().Build(new Asn1SignatureFactory(SigAlg, Key(), m_random), Owner());
            TimeStampTokenGenerator gen = Guard(() => new TimeStampTokenGenerator(signer,
                Asn1DigestFactory.Get(OiwObjectIdentifiers.IdSha1), new DerObjectIdentifier("2.5.29.32.0"), true), "the owner's certificate is no TSA certificate");
            if ((param.Flags & TspResponseParameters.TspResponseFlags.kResponseAddCert) != 0)
            {
                gen.SetCertificates(CollectionUtilities.CreateStore(new[] { Owner() }));
            }
            TimeStampResponseGenerator respGen = new TimeStampResponseGenerator(gen, new List<string> { HashOid, "1.2.643.7.1.1.2.3", "1.2.643.2.2.9" });
            return Guard(() => respGen.Generate(req, new BigInteger(64, m_random), DateTime.UtcNow).GetEncoded(), "cannot make the timestamp");
        }

        TspVerifyResult VerifyToken(TimeStampToken token)
        {
            List<X509Certificate> certs = token.GetCertificates().EnumerateMatches(null).ToList();
            X509Certificate tsa = Pool(certs).FirstOrDefault(c => token.SignerID.Match(c)) ?? throw Fail(ErrChain, "the TSA certificate is not found");
            if (!Verifies(() => token.Validate(tsa)))
            {
                throw Fail(ErrSignature, "the timestamp of '" + tsa.SubjectDN + "' does not verify");
            }
            CheckChain(tsa, certs, token.TimeStampInfo.GenTime);
            return new TspVerifyResult { time = token.TimeStampInfo.GenTime, cert = ToInfo(tsa) };
        }

        public TspVerifyResult TspVerifyResponse(TspVerifyParameters param, byte[] response)
        {
            TimeStampResponse resp = Guard(() => new TimeStampResponse(response), "not a timestamp response");
            return VerifyToken(resp.TimeStampToken ?? throw Fail(ErrData, "the timestamp was refused: " + resp.GetStatusString()));
        }

        public byte[] TspBlkUrlStampCmsMem(TspRequestParameters param, string url, byte[] cms)
        {
            TimeStampRequest req = TspRequest(param, cms);
            TimeStampResponse resp = Guard(() => new TimeStampResponse(Http(url, req.GetEncoded(), "application/timestamp-query")), "not a timestamp response");
            Guard(() => { resp.Validate(req); return true; }, "the timestamp response does not answer the request");
            TimeStampToken token = resp.TimeStampToken ?? throw Fail(ErrData, "the timestamp was refused: " + resp.GetStatusString());
            CmsSignedData sd = ParseSigned(cms);
            SignerInformation si = FirstSigner(sd);
            Org.BouncyCastle.Asn1.Cms.AttributeTable attrs = (si.UnsignedAttributes ?? new Org.BouncyCastle.Asn1.Cms.AttributeTable(new Asn1EncodableVector()))
                .Add(PkcsObjectIdentifiers.IdAASignatureTimeStampToken, token.ToCmsSignedData().ContentInfo);
            List<SignerInformation> signers = sd.GetSignerInfos().GetSigners().ToList();
            signers[0] = SignerInformation.ReplaceUnsignedAttributes(si, attrs);
            return CmsSignedData.ReplaceSigners(sd, new SignerInformationStore(signers)).GetEncoded(Asn1Encodable.DL);
        }

        public void TspBlkUrlStampCmsFile(TspRequestParameters param, string url, string inPath, string outPath)
        {
            File.WriteAllBytes(outPath, TspBlkUrlStampCmsMem(param, url, File.ReadAllBytes(inPath)));
        }

        public TspVerifyResult TspBlkVerifyCmsMem(TspVerifyParameters param, byte[] cms)
        {
            SignerInformation si = FirstSigner(ParseSigned(cms));
            Org.BouncyCastle.Asn1.Cms.Attribute attr = si.UnsignedAttributes?[PkcsObjectIdentifiers.IdAASignatureTimeStampToken]
                ?? throw Fail(ErrNotFound, "the signature has no timestamp");
            TimeStampToken token = Guard(() => new TimeStampToken(Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(attr.AttrValues[0])), "damaged timestamp");
            byte[] imprint = DigestUtilities.CalculateDigest(token.TimeStampInfo.MessageImprintAlgOid, si.GetSignature());
            if (!imprint.SequenceEqual(token.TimeStampInfo.GetMessageImprintDigest()))
            {
                throw Fail(ErrSignature, "the timestamp is not over this signature");
            }
            return VerifyToken(token);
        }

        public TspVerifyResult TspBlkVerifyCmsFile(TspVerifyParameters param, string path) { return TspBlkVerifyCmsMem(param, File.ReadAllBytes(path)); }

        public byte[] TspStrUrlStampCmsMem(CmsStrUrlStampMemCtx ctx, byte[] block, bool final)
        {
            byte[] all = ctx.Gather(block, final);
            TspRequestParameters param = new TspRequestParameters { Flags = TspRequestParameters.TspRequestFlags.kRequestCert };
            return all == null ? null : TspBlkUrlStampCmsMem(param, ctx.url, all);
        }

        public void TspStrUrlStampCmsFile(TspRequestParameters param, string url, string inPath, string outPath)
        {
            TspBlkUrlStampCmsFile(param, url, inPath, outPath);
        }

        public TspVerifyResult TspStrVerifyCmsMem(CmsStrTspVerifyMemCtx ctx, byte[] block, bool final)
        {
            byte[] all = ctx.Gather(block, final);
            return all == null ? null : TspBlkVerifyCmsMem(new TspVerifyParameters(), all);
        }

        public TspVerifyResult TspStrVerifyCmsFile(TspVerifyParameters param, string path) { return TspBlkVerifyCmsFile(param, path); }

        // ---- OCSP ----

        public byte[] OcspCreateRequest(OcspRequestParameters param, byte[] cert)
        {
            RequireStore();
            X509Certificate c = ParseX509(cert);
            X509Certificate issuer = FindIssuer(c.IssuerDN, k => Verifies(() => c.Verify(k)))
                ?? throw Fail(ErrNotFound, "the issuer of '" + c.SubjectDN + "' is not in the store");
            OcspReqGenerator gen = new OcspReqGenerator();
            gen.AddRequest(new CertificateID(CertificateID.DigestSha1, issuer, c.SerialNumber));
            return gen.Generate().GetEncoded();
        }

        // Status from the CA's CRL in the store: good, revoked with time and reason, or unknown for another CA.
        public byte[] OcspSignResponse(OcspResponseParameters param, byte[] request)
        {
            OcspReq req = Guard(() => new OcspReq(request), "not an OCSP request");
            BasicOcspRespGenerator gen = new BasicOcspRespGenerator(new RespID(Owner().SubjectDN));
            foreach (Req r in req.GetRequestList())
            {
                CertificateID id = r.GetCertID();
                X509Certificate issuer = Pool().FirstOrDefault(c => Verifies(() => id.MatchesIssuer(c)));
                X509Crl crl = issuer == null ? null : CrlOf(issuer);
                X509CrlEntry entry = crl?.GetRevokedCertificate(id.SerialNumber);
                CertificateStatus status = issuer == null ? new UnknownStatus() : CertificateStatus.Good;
                if (entry != null)
                {
                    int reason = entry.GetExtensionValue(X509Extensions.ReasonCode) is Asn1OctetString rc
                        ? DerEnumerated.GetInstance(Asn1Object.FromByteArray(rc.GetOctets())).IntValueExact : 0;
                    status = new RevokedStatus(entry.RevocationDate, reason);
                }
                gen.AddResponse(id, status, DateTime.UtcNow, crl?.NextUpdate, null);
            }
            BasicOcspResp basic = gen.Generate(new Asn1SignatureFactory(SigAlg, Key(), m_random), new[] { Owner() }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded();
        }

        public OcspVerifyResult OcspVerifyResponse(OcspVerifyParameters param, byte[] response)
        {
            OcspResp resp = Guard(() => new OcspResp(response), "not an OCSP response");
            if (resp.Status != OcspRespStatus.Successful)
            {
                throw Fail(ErrData, "the OCSP responder answered status " + resp.Status);
            }
            BasicOcspResp basic = (BasicOcspResp)resp.GetResponseObject();
            X509Certificate signer = basic.GetCerts().FirstOrDefault() ?? throw Fail(ErrChain, "the responder's certificate is not in the response");
            if (!Verifies(() => basic.Verify(signer.GetPublicKey())))
            {
                throw Fail(ErrSignature, "the OCSP response of '" + signer.SubjectDN + "' does not verify");
            }
            CheckChain(signer, basic.GetCerts(), DateTime.UtcNow);
            SingleResp single = basic.Responses[0];
            OcspVerifyResult result = new OcspVerifyResult
            {
                thisUpdate = single.ThisUpdate,
                nextUpdate = single.NextUpdate ?? DateTime.MinValue,
                cert = ToInfo(signer),
            };
            object status = single.GetCertStatus();
            if (status is RevokedStatus revoked)
            {
                result.status = OcspCertStatus.Revoked;
                result.revTime = revoked.RevocationTime;
                result.reason = revoked.HasRevocationReason ? revoked.RevocationReason : 0;
            }
            else if (status is UnknownStatus)
            {
                result.status = OcspCertStatus.Unknown;
            }
            return result;
        }

        public byte[] OcspUrlObtainResponse(OcspRequestParameters param, string url, byte[] cert)
        {
            return Http(url, OcspCreateRequest(param, cert), "application/ocsp-request");
        }
    }
}
