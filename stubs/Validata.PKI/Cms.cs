// Stand-in for the Validata PKI library's CMS calls, on BouncyCastle: SignedData with GOST R 34.10-2012
// (256 bit) and GOST R 34.11-2012, EnvelopedData with key agreement on the recipient's GOST key and
// GOST 28147-89 content encryption. Left out: BouncyCastle has no GOST R 34.12-2015 cipher, so -1215mg and
// -1215gh are a plain stand-in (the content stays GOST 28147-89); -1215mac adds the OMAC attribute as a
// GOST 28147 MAC under the content key, which decryption checks. Stream verifying, decrypting and message
// info gather the blocks until the final one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;

namespace Validata.PKI
{
    public partial class VcertObject
    {
        const string CipherOid = "1.2.643.2.2.21", OmacOid = "1.2.643.7.1.0.6.1.1";

        CmsSignedData ParseSigned(byte[] data)
        {
            return Guard(() => new CmsSignedData(data), "not a CMS signed message");
        }

        static byte[] Content(CmsSignedData sd)
        {
            if (sd.SignedContent == null)
            {
                return null;
            }
            MemoryStream content = new MemoryStream();
            sd.SignedContent.Write(content);
            return content.ToArray();
        }

        void AddSigner(CmsSignedGenerator gen, byte[] cosigned)
        {
            X509Certificate owner = Owner();
            List<X509Certificate> certs = new List<X509Certificate> { owner };
            if (cosigned != null)
            {
                CmsSignedData old = ParseSigned(cosigned);
                gen.AddSigners(old.GetSignerInfos());
                certs.AddRange(old.GetCertificates().EnumerateMatches(null).Where(c => !c.Equals(owner)));
            }
            gen.AddCertificates(CollectionUtilities.CreateStore(certs));
        }

        byte[] Sign(byte[] data, bool attached, byte[] cosigned)
        {
            CmsSignedDataGenerator gen = new CmsSignedDataGenerator(m_random);
            gen.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new Asn1SignatureFactory(SigAlg, Key(), m_random), Owner()));
            AddSigner(gen, cosigned);
            return gen.Generate(new CmsProcessableByteArray(data), attached).GetEncoded(Asn1Encodable.DL);
        }

        // Indefinite-length SignedData: each call gives back what the generator has written so far.
        byte[] StreamSign(CmsStreamCtx ctx, byte[] block, bool final, bool attached, byte[] cosigned)
        {
            if (ctx.input == null)
            {
                CmsSignedDataStreamGenerator gen = new CmsSignedDataStreamGenerator(m_random);
                gen.AddSigner(Key(), Owner(), "1.2.643.7.1.1.1.1", HashOid);
                AddSigner(gen, cosigned);
                ctx.output = new MemoryStream();
                ctx.input = gen.Open(ctx.output, attached);
            }
            return StreamStep(ctx, block, final);
        }

        static byte[] StreamStep(CmsStreamCtx ctx, byte[] block, bool final)
        {
            if (block != null)
            {
                ctx.input.Write(block, 0, block.Length);
            }
            if (final)
            {
                ctx.input.Dispose();
            }
            byte[] result = ctx.output.ToArray();
            ctx.output.SetLength(0);
            return result.Length == 0 ? null : result;
        }

        public byte[] CmsBlkAttSignMem(CmsSignParameters param, byte[] data) { return Sign(data, true, null); }

        public void CmsBlkAttSignFile(CmsSignParameters param, string inPath, string outPath)
        {
            File.WriteAllBytes(outPath, Sign(File.ReadAllBytes(inPath), true, null));
        }

        public byte[] CmsStrAttSignMem(CmsStrAttSignCtx ctx, byte[] block, bool final)
        {
            return StreamSign(ctx, block, final, true, null);
        }

        public void CmsStrAttSignFile(CmsSignParameters param, string inPath, string outPath)
        {
            CmsStrAttSignCtx ctx = new CmsStrAttSignCtx();
            Pump(inPath, outPath, (block, final) => CmsStrAttSignMem(ctx, block, final));
        }

        public byte[] CmsBlkDetSignMem(CmsSignParameters param, byte[] data, byte[] sign) { return Sign(data, false, sign); }

        public void CmsBlkDetSignFile(CmsSignParameters param, string inPath, string signPath, string outPath)
        {
            File.WriteAllBytes(outPath, Sign(File.ReadAllBytes(inPath), false, signPath == null ? null : File.ReadAllBytes(signPath)));
        }

        public byte[] CmsStrDetSignMem(CmsStrDetSignCtx ctx, byte[] block, bool final)
        {
            return StreamSign(ctx, block, final, false, ctx.icms);
        }

        public void CmsStrDetSignFile(CmsSignParameters param, string inPath, string signPath, string outPath)
        {
            CmsStrDetSignCtx ctx = new CmsStrDetSignCtx { icms = signPath == null ? null : File.ReadAllBytes(signPath) };
            Pump(inPath, outPath, (block, final) => CmsStrDetSignMem(ctx, block, final));
        }

        // ---- verification ----

        static DateTime SigningTime(SignerInformation si)
        {
            Org.BouncyCastle.Asn1.Cms.Attribute attr = si.SignedAttributes?[CmsAttributes.SigningTime];
            return attr == null ? DateTime.MinValue : Time.GetInstance(attr.AttrValues[0]).ToDateTime();
        }

        bool Verify(CmsSignedData sd, byte[] content, CmsVerifyParameters param, out byte[] outData, out VerifyResultCollection results)
        {
            RequireStore();
            results = new VerifyResultCollection();
            List<X509Certificate> certs = sd.GetCertificates().EnumerateMatches(null).ToList();
            List<SignerInformation> signers = sd.GetSignerInfos().GetSigners().ToList();
            bool ok = signers.Count > 0;
            foreach (SignerInformation si in signers)
            {
                VerifyResult r = new VerifyResult { Time = SigningTime(si), Description = "valid" };
                try
                {
                    X509Certificate cert = Pool(certs).FirstOrDefault(c => si.SignerID.Match(c))
                        ?? throw Fail(ErrChain, "the signer's certificate is not found");
                    r.SignerCertificate = ToInfo(cert);
                    if (!Verifies(() => si.Verify(cert.GetPublicKey())))
                    {
                        throw Fail(ErrSignature, "the signature of '" + cert.SubjectDN + "' does not verify");
                    }
                    CheckChain(cert, certs, DateTime.UtcNow);
                }
                catch (VcertException e)
                {
                    ok = false;
                    r.Description = e.Message;
                    r.RawStatus = e.Error;
                }
                results.Add(r);
            }
            outData = content;
            if (param != null && (param.Flags & CmsVerifyParameters.CmsVerifyFlags.kVerifyDeleteSignFlag) != 0 && param.SignToDelete > 0)
            {
                IEnumerable<SignerInformation> kept = signers.Take(Math.Max(0, signers.Count - param.SignToDelete));
                outData = CmsSignedData.ReplaceSigners(sd, new SignerInformationStore(kept.ToList())).GetEncoded(Asn1Encodable.DL);
            }
            return ok;
        }

        public bool CmsBlkAttVerifyMem(CmsVerifyParameters param, byte[] sign, out byte[] data, out VerifyResultCollection results)
        {
            CmsSignedData sd = ParseSigned(sign);
            byte[] content = Content(sd) ?? throw Fail(ErrData, "the signature has no content (detached)");
            return Verify(sd, content, param, out data, out results);
        }

        public bool CmsBlkAttVerifyFile(CmsVerifyParameters param, string signPath, string dataPath, out VerifyResultCollection results)
        {
            bool ok = CmsBlkAttVerifyMem(param, File.ReadAllBytes(signPath), out byte[] data, out results);
            if (!String.IsNullOrEmpty(dataPath))
            {
                File.WriteAllBytes(dataPath, data);
            }
            return ok;
        }

        public bool CmsStrAttVerifyMem(CmsStrAttVerifyCtx ctx, byte[] block, bool final, out byte[] data, out VerifyResultCollection results)
        {
            byte[] all = ctx.Gather(block, final);
            data = null;
            results = null;
            return all != null && CmsBlkAttVerifyMem(ctx.verifyParam, all, out data, out results);
        }

        public bool CmsStrAttVerifyFile(CmsVerifyParameters param, string signPath, string dataPath, out VerifyResultCollection results)
        {
            return CmsBlkAttVerifyFile(param, signPath, dataPath, out results);
        }

        public bool CmsBlkDetVerifyMem(CmsVerifyParameters param, byte[] data, byte[] sign, out byte[] outData, out VerifyResultCollection results)
        {
            CmsSignedData sd = Guard(() => new CmsSignedData(new CmsProcessableByteArray(data), sign), "not a CMS signed message");
            return Verify(sd, data, param, out outData, out results);
        }

        public bool CmsBlkDetVerifyFile(CmsVerifyParameters param, string dataPath, string signPath, string outPath, out VerifyResultCollection results)
        {
            bool ok = CmsBlkDetVerifyMem(param, File.ReadAllBytes(dataPath), File.ReadAllBytes(signPath), out byte[] outData, out results);
            if (!String.IsNullOrEmpty(outPath))
            {
                File.WriteAllBytes(outPath, outData);
            }
            return ok;
        }

        public bool CmsStrDetVerifyMem(CmsStrDetVerifyCtx ctx, byte[] block, bool final, out byte[] outData, out VerifyResultCollection results)
        {
            byte[] all = ctx.Gather(block, final);
            outData = null;
            results = null;
            return all != null && CmsBlkDetVerifyMem(ctx.verifyParam, all, ctx.sign, out outData, out results);
        }

        public bool CmsStrDetVerifyFile(CmsVerifyParameters param, string dataPath, string signPath, string outPath, out VerifyResultCollection results)
        {
            return CmsBlkDetVerifyFile(param, dataPath, signPath, outPath, out results);
        }

        // ---- attach / detach ----

        byte[] Rewrap(byte[] cms, byte[] content)
        {
            return Guard(() =>
            {
                ContentInfo ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(cms));
                SignedData sd = SignedData.GetInstance(ci.Content);
                ContentInfo eci = new ContentInfo(sd.EncapContentInfo.ContentType, content == null ? null : new DerOctetString(content));
                return new ContentInfo(ci.ContentType, new SignedData(sd.DigestAlgorithms, eci, sd.Certificates, sd.CRLs, sd.SignerInfos)).GetEncoded(Asn1Encodable.DL);
            }, "not a CMS signed message");
        }

        public byte[] CmsBlkSignAttachMem(byte[] data, byte[] sign, SignAttachFlags flags) { return Rewrap(sign, data); }

        public void CmsBlkSignAttachFile(string dataPath, string signPath, string outPath, SignAttachFlags flags)
        {
            File.WriteAllBytes(outPath, Rewrap(File.ReadAllBytes(signPath), File.ReadAllBytes(dataPath)));
        }

        public void CmsBlkSignDetachMem(byte[] asign, out byte[] data, out byte[] sign, SignDetachFlags flags)
        {
            data = Content(ParseSigned(asign)) ?? throw Fail(ErrData, "the signature has no content");
            sign = Rewrap(asign, null);
        }

        public void CmsBlkSignDetachFile(string signPath, string dataPath, string outPath, SignDetachFlags flags)
        {
            CmsBlkSignDetachMem(File.ReadAllBytes(signPath), out byte[] data, out byte[] sign, flags);
            File.WriteAllBytes(dataPath, data);
            File.WriteAllBytes(outPath, sign);
        }

        public void CmsStrSignDetachMem(CmsStrSignDetachCtx ctx, byte[] block, bool final, out byte[] data, out byte[] sign)
        {
            byte[] all = ctx.Gather(block, final);
            data = sign = null;
            if (all != null)
            {
                CmsBlkSignDetachMem(all, out data, out sign, SignDetachFlags.kSignDetachFlagNone);
            }
        }

        public void CmsStrSignDetachFile(string inPath, string dataPath, string outPath, SignDetachFlags flags)
        {
            CmsBlkSignDetachFile(inPath, dataPath, outPath, flags);
        }

        // ---- message info ----

        static CmsCertId CertId(X509CertStoreSelector id)
        {
            return id.SubjectKeyIdentifier != null
                ? new CmsCertId { Type = CmsCertIdType.kCertIdKeyId, SubjectKeyId = Convert.ToHexString(Asn1OctetString.GetInstance(id.SubjectKeyIdentifier).GetOctets()) }
                : new CmsCertId { Type = CmsCertIdType.kCertIdIssuerSerial, Issuer = id.Issuer.ToString(), SerialNum = id.SerialNumber.ToString(16).ToUpperInvariant() };
        }

        public CmsMsgInfo CmsBlkMsgInfMem(byte[] data, MsgInfFlags flags)
        {
            CmsMsgInfo info = new CmsMsgInfo();
            ContentInfo ci;
            try
            {
                ci = ContentInfo.GetInstance(Asn1Object.FromByteArray(data));
            }
            catch (Exception)
            {
                return info;
            }
            if (data.Length > 1 && data[1] == 0x80)
            {
                info.Flags |= MsgInfFlags.kMsgInfoFlagNdef;
            }
            if (ci.ContentType.Equals(CmsObjectIdentifiers.SignedData))
            {
                CmsSignedData sd = ParseSigned(data);
                info.Type = CmsMsgInfoType.kMsgInfoSign;
                if (sd.SignedContent == null)
                {
                    info.Flags |= MsgInfFlags.kMsgInfoFlagDetach;
                }
                info.Signers = sd.GetSignerInfos().GetSigners().Select(si => new CmsSignerInfo
                {
                    SigningTime = SigningTime(si),
                    DigestAlg = si.DigestAlgOid,
                    SignatureAlg = si.EncryptionAlgOid,
                    SignerId = CertId(si.SignerID),
                }).ToArray();
                info.Signer_num = info.Signers.Length;
            }
            else if (ci.ContentType.Equals(CmsObjectIdentifiers.EnvelopedData))
            {
                CmsEnvelopedData ed = Guard(() => new CmsEnvelopedData(data), "damaged CMS enveloped message");
                info.Type = CmsMsgInfoType.kMsgInfoCipher;
                info.CipherAlg = ed.EncryptionAlgOid;
                info.UnprotAttrs = ed.GetUnprotectedAttributes()?.ToAttributes().GetAttributes().Select(a => a.AttrType.Id).ToArray() ?? new string[0];
                info.UnprotAttr_num = info.UnprotAttrs.Length;
                info.Recipients = ed.GetRecipientInfos().GetRecipients().Select(ri => new CmsRecipientInfo { RecipientId = CertId(ri.RecipientID) }).ToArray();
                info.Recipient_num = info.Recipients.Length;
            }
            return info;
        }

        public CmsMsgInfo CmsBlkMsgInfFile(string path, MsgInfFlags flags) { return CmsBlkMsgInfMem(File.ReadAllBytes(path), flags); }

        public CmsMsgInfo CmsStrMsgInfMem(CmsStrMsgInfoCtx ctx, byte[] block, bool final)
        {
            byte[] all = ctx.Gather(block, final);
            return all == null ? null : CmsBlkMsgInfMem(all, MsgInfFlags.kMsgInfoFlagNone);
        }

        public CmsMsgInfo CmsStrMsgInfFile(string path, MsgInfFlags flags) { return CmsBlkMsgInfFile(path, flags); }

        // ---- encryption ----

        X509Certificate Recipient(Certificate rec)
        {
            return Pool().FirstOrDefault(c => rec.KeyIdentifier != null
                    ? String.Equals(KeyId(c), rec.KeyIdentifier.Replace(":", ""), StringComparison.OrdinalIgnoreCase)
                    : c.SubjectDN.ToString() == rec.Subject)
                ?? throw Fail(ErrNotFound, "the recipient's certificate (" + (rec.KeyIdentifier ?? rec.Subject) + ") is not in the store");
        }

        void AddRecipients(CmsEnvelopedGenerator gen, CmsEncryptParameters param)
        {
            RequireStore();
            foreach (Certificate rec in param.receivers)
            {
                X509Certificate cert = Recipient(rec);
                ECKeyPairGenerator kpg = new ECKeyPairGenerator("ECGOST3410");
                kpg.Init(new ECKeyGenerationParameters(((ECPublicKeyParameters)cert.GetPublicKey()).Parameters, m_random));
                AsymmetricCipherKeyPair ephemeral = kpg.GenerateKeyPair();
                gen.AddKeyAgreementRecipient(CmsEnvelopedGenerator.ECDHSha1Kdf, ephemeral.Private, ephemeral.Public, cert, CmsEnvelopedGenerator.Aes256Wrap);
            }
        }

        static byte[] Omac(ICipherParameters key, byte[] data)
        {
            Gost28147Mac mac = new Gost28147Mac();
            mac.Init(key);
            mac.BlockUpdate(data, 0, data.Length);
            byte[] value = new byte[mac.GetMacSize()];
            mac.DoFinal(value, 0);
            return value;
        }

        public byte[] CmsBlkEncryptMem(CmsEncryptParameters param, byte[] data)
        {
            CmsEnvelopedDataGenerator gen = new CmsEnvelopedDataGenerator(m_random);
            AddRecipients(gen, param);
            Asn1CipherBuilderWithKey cipher = new Asn1CipherBuilderWithKey(new DerObjectIdentifier(CipherOid), 256, m_random);
            if ((param.Flags & CmsEncryptParameters.CmsEncryptFlags.Add1215_MAC) != 0)
            {
                gen.UnprotectedAttributeGenerator = new SimpleAttributeTableGenerator(new AttributeTable(new Asn1EncodableVector(
                    new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(OmacOid), new DerSet(new DerOctetString(Omac(cipher.Key, data)))))));
            }
            return gen.Generate(new CmsProcessableByteArray(data), cipher).ContentInfo.GetEncoded(Asn1Encodable.Der);
        }

        public void CmsBlkEncryptFile(CmsEncryptParameters param, string inPath, string outPath)
        {
            File.WriteAllBytes(outPath, CmsBlkEncryptMem(param, File.ReadAllBytes(inPath)));
        }

        // Indefinite-length EnvelopedData as it comes; with the OMAC attribute, which needs the whole content,
        // the blocks are gathered and encrypted at the final one.
        public byte[] CmsStrEncryptMem(CmsStrEncryptCtx ctx, byte[] block, bool final)
        {
            if ((ctx.encryptParam.Flags & CmsEncryptParameters.CmsEncryptFlags.Add1215_MAC) != 0)
            {
                byte[] all = ctx.Gather(block, final);
                return all == null ? null : CmsBlkEncryptMem(ctx.encryptParam, all);
            }
            if (ctx.input == null)
            {
                CmsEnvelopedDataStreamGenerator gen = new CmsEnvelopedDataStreamGenerator(m_random);
                AddRecipients(gen, ctx.encryptParam);
                ctx.output = new MemoryStream();
                ctx.input = gen.Open(ctx.output, CipherOid);
            }
            return StreamStep(ctx, block, final);
        }

        public void CmsStrEncryptFile(CmsEncryptParameters param, string inPath, string outPath)
        {
            CmsStrEncryptCtx ctx = new CmsStrEncryptCtx(param);
            Pump(inPath, outPath, (block, final) => CmsStrEncryptMem(ctx, block, final));
        }

        // ---- decryption ----

        public byte[] CmsBlkDecryptMem(CmsDecryptParameters param, byte[] data)
        {
            AsymmetricKeyParameter key = Key();
            CmsEnvelopedData ed = Guard(() => new CmsEnvelopedData(data), "not a CMS enveloped message");
            RecipientInformation ri = ed.GetRecipientInfos().GetRecipients().FirstOrDefault(r => r.RecipientID.Match(Owner()))
                ?? throw Fail(ErrNotFound, "the message is not encrypted for '" + Owner().SubjectDN + "'");
            byte[] content = Guard(() => ri.GetContent(key), "cannot decrypt the message");
            Org.BouncyCastle.Asn1.Cms.Attribute omac = ed.GetUnprotectedAttributes()?[new DerObjectIdentifier(OmacOid)];
            if (omac != null)
            {
                // BouncyCastle keeps the content key inside the recipient: its internal GetSessionKey gives it out.
                object cek = ri.GetType().GetMethod("GetSessionKey", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(ri, new object[] { key });
                if (cek == null || !Arrays.FixedTimeEquals(Omac((ICipherParameters)cek, content), Asn1OctetString.GetInstance(omac.AttrValues[0]).GetOctets()))
                {
                    throw Fail(ErrSignature, "the message's MAC does not match");
                }
            }
            return content;
        }

        public void CmsBlkDecryptFile(CmsDecryptParameters param, string inPath, string outPath)
        {
            File.WriteAllBytes(outPath, CmsBlkDecryptMem(param, File.ReadAllBytes(inPath)));
        }

        public byte[] CmsStrDecryptMem(CmsStrDecryptCtx ctx, byte[] block, bool final)
        {
            byte[] all = ctx.Gather(block, final);
            return all == null ? null : CmsBlkDecryptMem(new CmsDecryptParameters(), all);
        }

        public void CmsStrDecryptFile(CmsDecryptParameters param, string inPath, string outPath)
        {
            CmsStrDecryptCtx ctx = new CmsStrDecryptCtx();
            Pump(inPath, outPath, (block, final) => CmsStrDecryptMem(ctx, block, final));
        }
    }
}
