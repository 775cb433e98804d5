// Stand-in for the Validata PKI library (the maker's own, not served by any registry): the parameter,
// result and collection types that vctest's Worker.cs uses, in the shapes it uses them. Only the members
// Worker.cs calls are here; the real library's other options, flags and fields are left out.
using System;
using System.Collections.Generic;
using System.IO;

namespace Validata.PKI
{
    public class VcertException : Exception
    {
        public uint Error;

        public VcertException(uint error, string message) : base(message)
        {
            Error = error;
        }
    }

    public class ExtendedKeyUsage { public string Oid; }
    public class Policy { public string Oid; }
    public class Extension { public string Oid; public byte[] Value; }
    public class OtherName { public string Oid; public string Name; }
    public class AltNameEx { public List<OtherName> OtherNames = new List<OtherName>(); }
    public class BasicConstraintsEx { public int CA; public int PathLen; }

    public class Certificate
    {
        public string Subject;
        public string Issuer;
        public string KeyIdentifier;
        public DateTime NotBefore, NotAfter, NotBeforePrivate, NotAfterPrivate;
        public List<ExtendedKeyUsage> ExtendedKeyUsage = new List<ExtendedKeyUsage>();
        public List<Policy> Policies = new List<Policy>();
        public List<Extension> Extensions = new List<Extension>();
    }

    public class RevCert { public string SerialNumber; public int Reason; public DateTime RevTime; }

    public class CRL
    {
        public string Issuer;
        public System.Numerics.BigInteger Number;
        public DateTime LastUpdate, NextUpdate;
        public List<RevCert> RevCerts = new List<RevCert>();
    }

    public class memblockCollection : List<byte[]> { }
    public class CertificateCollection : List<Certificate> { }

    public class VerifyResult
    {
        public Certificate SignerCertificate;
        public DateTime Time;
        public string Description;
        public uint RawStatus;
    }

    public class VerifyResultCollection : List<VerifyResult> { }

    public class ExportParameters
    {
        public enum ExportObjectType { kExportRequest, kExportRevocation }
        public ExportObjectType Type;
        public bool ShowUI;
        public bool GenKey2012_256;
        public ExportParameters(ExportObjectType type) { Type = type; }
    }

    public class ImportParameters
    {
        public enum ImportObjectType { kImportCertificate, kImportMyCertificate, kImportCrl, kImportUpdate }
        public ImportObjectType Type;
        public bool ShowUI;
        public ImportParameters(ImportObjectType type) { Type = type; }
    }

    public class CmsVerifyParameters
    {
        [Flags] public enum CmsVerifyFlags { kVerifyDefault = 0, kVerifyDeleteSignFlag = 1 }
        public CmsVerifyFlags Flags;
        public int SignToDelete;
    }

    public class VerifyPolicyParameters
    {
        [Flags] public enum VerifyPolicyFlags { kPolicyFlagCert = 0, kPolicyFlagCrl = 1 }
        public VerifyPolicyFlags Flags;
    }

    public class FindParameters
    {
        public enum FindFlags { kFindFlagSubject, kFindFlagMy }
        public FindFlags Flags;
        public Certificate Template = new Certificate();
    }

    public class EnumStoreCtx
    {
        [Flags] public enum EnumStoreFlag { kEnumStoreFlagLocalStore = 1, kEnumStoreFlagCertificate = 2, kEnumStoreFlagOpenStore = 4 }
        public EnumStoreFlag Flags;
        internal List<Org.BouncyCastle.X509.X509Certificate> items;
        internal int next;
        public EnumStoreCtx(EnumStoreFlag flags) { Flags = flags; }
    }

    public class CmsSignParameters { }
    public class CmsDecryptParameters { }

    public class CmsEncryptParameters
    {
        [Flags] public enum CmsEncryptFlags { DefaultFlags = 0, Use1215_MG = 1, Use1215_GH = 2, Add1215_MAC = 4 }
        public CmsEncryptFlags Flags;
        internal List<Certificate> receivers = new List<Certificate>();
        public void AddReceiver(Certificate cert) { receivers.Add(cert); }
    }

    public enum CmsCertIdType { kCertIdIssuerSerial, kCertIdKeyId }
    public class CmsCertId { public CmsCertIdType Type; public string SubjectKeyId; public string Issuer; public string SerialNum; }
    public class CmsSignerInfo { public DateTime SigningTime; public string DigestAlg; public string SignatureAlg; public CmsCertId SignerId; }
    public class CmsRecipientInfo { public CmsCertId RecipientId; }

    public enum CmsMsgInfoType { kMsgInfoUndefined, kMsgInfoSign, kMsgInfoCipher }

    public class CmsMsgInfo
    {
        public CmsMsgInfoType Type;
        public VcertObject.MsgInfFlags Flags;
        public string CipherAlg;
        public int UnprotAttr_num, Recipient_num, Signer_num;
        public string[] UnprotAttrs = new string[0];
        public CmsRecipientInfo[] Recipients = new CmsRecipientInfo[0];
        public CmsSignerInfo[] Signers = new CmsSignerInfo[0];
    }

    public class TspRequestParameters
    {
        [Flags] public enum TspRequestFlags { kRequestDefault = 0, kRequestCert = 1, kRequestNoNonce = 2 }
        public TspRequestFlags Flags;
    }

    public class TspResponseParameters
    {
        [Flags] public enum TspResponseFlags { kResponseDefault = 0, kResponseAddCert = 1 }
        public TspResponseFlags Flags;
    }

    public class TspVerifyParameters { }
    public class TspVerifyResult { public DateTime time; public Certificate cert; }

    public class OcspRequestParameters { }
    public class OcspResponseParameters { }
    public class OcspVerifyParameters { }
    public enum OcspCertStatus { Good, Revoked, Unknown }

    public class OcspVerifyResult
    {
        public OcspCertStatus status;
        public DateTime thisUpdate, nextUpdate, revTime;
        public Certificate cert;
        public int reason;
    }

    // Stream contexts: blocks go in, output comes back as it is made; Gather keeps the blocks of the calls
    // that may wait for the final block.
    public class CmsStreamCtx
    {
        internal MemoryStream buffer = new MemoryStream();
        internal MemoryStream output;
        internal Stream input;

        internal byte[] Gather(byte[] block, bool final)
        {
            if (block != null)
            {
                buffer.Write(block, 0, block.Length);
            }
            return final ? buffer.ToArray() : null;
        }
    }

    public class StreamHashCtx
    {
        internal Org.BouncyCastle.Crypto.IDigest digest;
        internal string alg;
        public StreamHashCtx(string algOid) { alg = algOid; }
    }

    public class CmsStrAttSignCtx : CmsStreamCtx { }
    public class CmsStrDetSignCtx : CmsStreamCtx { public byte[] icms; }
    public class CmsStrAttVerifyCtx : CmsStreamCtx { public CmsVerifyParameters verifyParam; }

    public class CmsStrDetVerifyCtx : CmsStreamCtx
    {
        public CmsVerifyParameters verifyParam;
        internal byte[] sign;
        public CmsStrDetVerifyCtx(byte[] detachedSign) { sign = detachedSign; }
    }

    public class CmsStrEncryptCtx : CmsStreamCtx
    {
        public CmsEncryptParameters encryptParam;
        public CmsStrEncryptCtx() { }
        public CmsStrEncryptCtx(CmsEncryptParameters param) { encryptParam = param; }
    }

    public class CmsStrDecryptCtx : CmsStreamCtx { }
    public class CmsStrSignDetachCtx : CmsStreamCtx { }
    public class CmsStrMsgInfoCtx : CmsStreamCtx { }
    public class CmsStrTspVerifyMemCtx : CmsStreamCtx { }

    public class CmsStrUrlStampMemCtx : CmsStreamCtx
    {
        internal string url;
        public CmsStrUrlStampMemCtx(string tspUrl) { url = tspUrl; }
    }
}
