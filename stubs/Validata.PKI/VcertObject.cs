// Stand-in for the Validata PKI library's context (VcertObject), on BouncyCastle. The maker's library is
// not served by any registry, so this folder rebuilds only what vctest's Worker.cs calls. Left out: the
// real key carriers (the key is a PKCS#8 PEM file in the cryptobase folder), the Windows registry (profiles
// are a text file in the user's home folder), LDAP (addresses are kept, never contacted) and the library's
// windows: each dialog prints what it would show and reads its answers from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.CryptoPro;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Rosstandart;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace Validata.PKI
{
    public partial class VcertObject
    {
        public enum VcertCmd
        {
            kVcmdUpdate, kVcmdUpdateCritical, kVcmdSignBox, kVcmdVerifyBox, kVcmdXmlCreateBox,
            kVcmdLocalBox, kVcmdPrivateKeyBox, kVcmdCarrierSetPin, kVcmdCarrierFormat
        }
        [Flags] public enum XmlRequestFlags { kXmlDefault = 0, kXmlLocalBox = 1 }
        public enum ProfileFlags { kProfileDefault }
        public enum ExportToStoreFlags { kExportKeysTokenOnly }
        public enum SignAttachFlags { kSignAttachFlagNone }
        public enum SignDetachFlags { kSignDetachFlagNone }
        [Flags] public enum MsgInfFlags { kMsgInfoFlagNone = 0, kMsgInfoFlagNdef = 1, kMsgInfoFlagDetach = 2 }
        public enum TlsFlags { kTlsFlagClient }
        [Flags] public enum InitializeFlags { kInitFlagDefault = 0, kInitFlagRand = 1, kInitFlagLocalStore = 2, kInitFlagCrlStore = 4 }

        const uint ErrCancel = 0xE072008A, ErrData = 0xE0720001, ErrContext = 0xE0720002, ErrKey = 0xE0720003,
            ErrNotFound = 0xE0720004, ErrChain = 0xE0720010, ErrTime = 0xE0720011, ErrRevoked = 0xE0720012,
            ErrSignature = 0xE0720013, ErrCrl = 0xE0720014, ErrNetwork = 0xE0720020;
        const string HashOid = "1.2.643.7.1.1.2.2", SigAlg = "GOST3411-2012-256WITHECGOST3410-2012-256";
        const string KeyFile = "private.key";

        string m_lastError = "";
        bool m_full;
        string m_psePath, m_storePath, m_keyPath;
        List<X509Certificate> m_pse = new List<X509Certificate>();   // owner first, then the trusted roots
        List<X509Certificate> m_certs = new List<X509Certificate>();
        List<X509Crl> m_crls = new List<X509Crl>();
        AsymmetricKeyParameter m_key;
        readonly SecureRandom m_random = new SecureRandom();

        static VcertObject()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        VcertException Fail(uint code, string text)
        {
            m_lastError = String.Format("0x{0:X8}: {1}", code, text);
            return new VcertException(code, text);
        }

        T Guard<T>(Func<T> f, string what)
        {
            try
            {
                return f();
            }
            catch (VcertException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw Fail(ErrData, what + " (" + e.Message + ")");
            }
        }

        public string GetErrorLineEx()
        {
            return m_lastError;
        }

        // ---- dialogs ----

        string Ask(string prompt, bool optional = false)
        {
            Console.Write(prompt + ": ");
            string answer = Console.ReadLine();
            if (String.IsNullOrEmpty(answer) && !optional)
            {
                throw Fail(ErrCancel, "Operation cancelled by user.");
            }
            return answer ?? "";
        }

        void ShowCert(X509Certificate c)
        {
            Console.WriteLine("Certificate:");
            Console.WriteLine("  Subject: " + c.SubjectDN);
            Console.WriteLine("  Issuer.: " + c.IssuerDN);
            Console.WriteLine("  Serial.: " + c.SerialNumber.ToString(16).ToUpperInvariant());
            Console.WriteLine("  Valid..: " + c.NotBefore + " - " + c.NotAfter);
            Console.WriteLine("  KeyId..: " + KeyId(c));
        }

        void ShowCrlInfo(X509Crl crl)
        {
            CRL info = ParseCrl(crl.GetEncoded());
            Console.WriteLine("CRL:");
            Console.WriteLine("  Issuer.....: " + info.Issuer);
            Console.WriteLine("  Number.....: " + info.Number);
            Console.WriteLine("  This update: " + info.LastUpdate);
            Console.WriteLine("  Next update: " + info.NextUpdate);
            foreach (RevCert rc in info.RevCerts)
            {
                Console.WriteLine("  Revoked....: " + rc.SerialNumber + " reason " + rc.Reason + " at " + rc.RevTime);
            }
        }

        public void ShowCertificate(byte[] cert) { ShowCert(ParseX509(cert)); }
        public void ShowCertificateEx(IntPtr hWnd, byte[] cert) { ShowCertificate(cert); }
        public void ShowCrl(byte[] crl) { ShowCrlInfo(ParseX509Crl(crl)); }
        public void ShowCrlEx(IntPtr hWnd, byte[] crl) { ShowCrl(crl); }

        public void ShowRequestEx(IntPtr hWnd, byte[] request)
        {
            Pkcs10CertificationRequest req = Guard(() => new Pkcs10CertificationRequest(request), "not a certificate request");
            CertificationRequestInfo info = req.GetCertificationRequestInfo();
            Console.WriteLine("Certificate request:");
            Console.WriteLine("  Subject..: " + info.Subject);
            Console.WriteLine("  Key......: " + info.SubjectPublicKeyInfo.Algorithm.Algorithm.Id);
            Console.WriteLine("  Signature: " + (Verifies(() => req.Verify()) ? "valid" : "INVALID"));
        }

        public void ShowRevocationEx(IntPtr hWnd, byte[] revocation)
        {
            CmsSignedData sd = ParseSigned(revocation);
            Asn1Sequence seq = Guard(() => Asn1Sequence.GetInstance(Content(sd)), "not a revocation request");
            X509Certificate signer = sd.GetCertificates().EnumerateMatches(null).FirstOrDefault();
            Console.WriteLine("Revocation request:");
            Console.WriteLine("  Signer.: " + signer?.SubjectDN);
            Console.WriteLine("  Issuer.: " + X509Name.GetInstance(seq[0]));
            Console.WriteLine("  Serial.: " + DerInteger.GetInstance(seq[1]).Value.ToString(16).ToUpperInvariant());
            Console.WriteLine("  Reason.: " + DerEnumerated.GetInstance(seq[2]).IntValueExact);
            Console.WriteLine("  Date...: " + Asn1GeneralizedTime.GetInstance(seq[3]).ToDateTime());
        }

        // ---- context start ----

        public void InitMinimal()
        {
            m_full = false;
        }

        public void Initialize(InitializeFlags flags)
        {
            List<string[]> profiles = ReadProfiles();
            if (profiles.Count == 0)
            {
                throw Fail(ErrNotFound, "no profile is registered");
            }
            Initialize(profiles[0][1], profiles[0][2], profiles[0][3], "", flags);
        }

        public void Initialize(string profile, InitializeFlags flags)
        {
            string[] p = ReadProfiles().FirstOrDefault(x => x[0] == profile);
            if (p == null)
            {
                throw Fail(ErrNotFound, "profile '" + profile + "' not found");
            }
            Initialize(p[1], p[2], p[3], "", flags);
        }

        public void Initialize(string pse, string store, string ldap, string pin, InitializeFlags flags)
        {
            m_psePath = UriPath(pse);
            m_storePath = UriPath(store);
            if (!File.Exists(m_psePath))
            {
                throw Fail(ErrNotFound, "PSE '" + m_psePath + "' not found");
            }
            m_pse = ReadPem(m_psePath).OfType<X509Certificate>().ToList();
            List<object> stored = File.Exists(m_storePath) ? ReadPem(m_storePath) : new List<object>();
            m_certs = stored.OfType<X509Certificate>().ToList();
            m_crls = stored.OfType<X509Crl>().ToList();
            m_keyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(m_psePath)), KeyFile);
            m_key = File.Exists(m_keyPath) ? LoadKey(m_keyPath, pin) : null;
            m_full = true;
        }

        static string UriPath(string uri)
        {
            int i = uri.IndexOf("://", StringComparison.Ordinal);
            string path = i < 0 ? uri : uri.Substring(i + 3);
            if (path.StartsWith("signed/", StringComparison.Ordinal))
            {
                path = path.Substring("signed/".Length);
            }
            return path.Replace('\\', '/');
        }

        void RequireStore()
        {
            if (!m_full)
            {
                throw Fail(ErrContext, "the context has no PSE and no local store (minimal context)");
            }
        }

        X509Certificate Owner()
        {
            RequireStore();
            if (m_pse.Count == 0)
            {
                throw Fail(ErrKey, "the PSE has no owner's certificate");
            }
            return m_pse[0];
        }

        AsymmetricKeyParameter Key()
        {
            Owner();
            if (m_key == null)
            {
                throw Fail(ErrKey, "the owner's key is not on the carrier");
            }
            return m_key;
        }

        List<X509Certificate> Pool(IEnumerable<X509Certificate> extra = null)
        {
            return m_pse.Concat(m_certs).Concat(extra ?? new X509Certificate[0]).Distinct().ToList();
        }

        static List<object> ReadPem(string path)
        {
            List<object> list = new List<object>();
            using (StreamReader reader = new StreamReader(path))
            {
                PemReader pem = new PemReader(reader);
                object o;
                while ((o = pem.ReadObject()) != null)
                {
                    list.Add(o);
                }
            }
            return list;
        }

        static void WritePem(string path, IEnumerable<object> objects)
        {
            using (StreamWriter writer = new StreamWriter(path))
            {
                PemWriter pem = new PemWriter(writer);
                foreach (object o in objects)
                {
                    pem.WriteObject(o);
                }
            }
        }

        void SaveStore()
        {
            WritePem(m_storePath, m_certs.Cast<object>().Concat(m_crls));
        }

        // ---- key carrier: public key, then the private key (encrypted with the PIN where one is set) ----

        static void SaveCarrier(string path, AsymmetricKeyParameter pub, AsymmetricKeyParameter priv, string pin)
        {
            Pkcs8Generator gen = String.IsNullOrEmpty(pin) ? new Pkcs8Generator(priv) :
                new Pkcs8Generator(priv, Pkcs8Generator.PbeSha1_3DES) { Password = pin.ToCharArray() };
            WritePem(path, new object[] { pub, gen });
        }

        static AsymmetricKeyParameter CarrierPublicKey(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            using (StreamReader reader = new StreamReader(path))
            {
                return new PemReader(reader).ReadObject() as AsymmetricKeyParameter;
            }
        }

        AsymmetricKeyParameter LoadKey(string path, string pin)
        {
            string text = File.ReadAllText(path);
            if (text.Contains("ENCRYPTED PRIVATE KEY") && String.IsNullOrEmpty(pin))
            {
                pin = Ask("PIN of the key carrier");
            }
            try
            {
                PemReader pem = new PemReader(new StringReader(text), new Pin(pin));
                object o;
                while ((o = pem.ReadObject()) != null)
                {
                    if (o is AsymmetricKeyParameter k && k.IsPrivate)
                    {
                        return k;
                    }
                }
            }
            catch (Exception)
            {
            }
            throw Fail(ErrKey, "wrong PIN or damaged key carrier '" + path + "'");
        }

        class Pin : IPasswordFinder
        {
            readonly string m_pin;
            public Pin(string pin) { m_pin = pin; }
            public char[] GetPassword() { return (m_pin ?? "").ToCharArray(); }
        }

        // ---- registry profiles ----

        static string RegistryPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".vcert", "profiles");
        }

        static List<string[]> ReadProfiles()
        {
            string path = RegistryPath();
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('\t')).ToList() : new List<string[]>();
        }

        public void CreateRegistryProfile(string name, string baseDir, ProfileFlags flags)
        {
            CreateRegistryProfileEx(name, "pse://signed/" + baseDir + "\\local.pse", "file://" + baseDir + "\\local.gdbm", null, flags);
        }

        public void CreateRegistryProfileEx(string name, string pse, string store, string ldap, ProfileFlags flags)
        {
            List<string[]> profiles = ReadProfiles();
            string[] entry = { name, pse, store, ldap ?? "" };
            int i = profiles.FindIndex(p => p[0] == name);
            if (i < 0)
            {
                profiles.Add(entry);
            }
            else
            {
                profiles[i] = entry;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(RegistryPath()));
            File.WriteAllLines(RegistryPath(), profiles.Select(p => String.Join("\t", p)));
        }

        public string QueryRegistryProfile(uint index)
        {
            QueryRegistryProfileEx(out string name, out _, out _, out _, index);
            return name;
        }

        public void QueryRegistryProfileEx(out string name, out string pse, out string store, out string ldap, uint index)
        {
            List<string[]> profiles = ReadProfiles();
            if (index >= profiles.Count)
            {
                throw Fail(ErrNotFound, "no profile with index " + index);
            }
            string[] p = profiles[(int)index];
            name = p[0];
            pse = p[1];
            store = p[2];
            ldap = p[3];
        }

        // ---- hashing, base64, random ----

        public byte[] BlkHashMem(string algOid, byte[] data)
        {
            StreamHashCtx ctx = new StreamHashCtx(algOid);
            return StreamHashMem(ctx, data, true);
        }

        public byte[] BlkHashFile(string algOid, string path)
        {
            return BlkHashMem(algOid, File.ReadAllBytes(path));
        }

        public byte[] StreamHashMem(StreamHashCtx ctx, byte[] block, bool final)
        {
            if (ctx.digest == null)
            {
                ctx.digest = Guard(() => DigestUtilities.GetDigest(ctx.alg), "unknown hash algorithm '" + ctx.alg + "'");
            }
            if (block != null)
            {
                ctx.digest.BlockUpdate(block, 0, block.Length);
            }
            return final ? DigestUtilities.DoFinal(ctx.digest) : null;
        }

        public byte[] StreamHashFile(string algOid, string path)
        {
            StreamHashCtx ctx = new StreamHashCtx(algOid);
            return Pump(path, null, (block, final) => StreamHashMem(ctx, block, final));
        }

        // Reads a file block by block through a stream call; writes what comes out, returns the last output.
        static byte[] Pump(string inPath, string outPath, Func<byte[], bool, byte[]> step)
        {
            using (FileStream input = File.OpenRead(inPath))
            using (FileStream output = outPath == null ? null : File.Create(outPath))
            {
                byte[] buf = new byte[65536];
                while (true)
                {
                    int n = input.Read(buf, 0, buf.Length);
                    bool final = input.Position >= input.Length;
                    byte[] result = step(buf.AsSpan(0, n).ToArray(), final);
                    if (result != null && output != null)
                    {
                        output.Write(result, 0, result.Length);
                    }
                    if (final)
                    {
                        return result;
                    }
                }
            }
        }

        public byte[] ToBase64(byte[] data)
        {
            return Encoding.ASCII.GetBytes(Convert.ToBase64String(data));
        }

        public byte[] FromBase64(byte[] data)
        {
            return Guard(() => Convert.FromBase64String(Encoding.ASCII.GetString(data).Trim()), "the data is not base64");
        }

        public void GetRandom(byte[] buffer)
        {
            m_random.NextBytes(buffer);
        }

        // ---- parsing ----

        X509Certificate ParseX509(byte[] data)
        {
            return Guard(() => new X509CertificateParser().ReadCertificate(data), "not a certificate") ?? throw Fail(ErrData, "not a certificate");
        }

        X509Crl ParseX509Crl(byte[] data)
        {
            return Guard(() => new X509CrlParser().ReadCrl(data), "not a CRL") ?? throw Fail(ErrData, "not a CRL");
        }

        static string KeyId(X509Certificate c)
        {
            Asn1OctetString ski = c.GetExtensionValue(X509Extensions.SubjectKeyIdentifier);
            byte[] id = ski != null ? Asn1OctetString.GetInstance(ski.GetOctets()).GetOctets()
                : X509ExtensionUtilities.CreateSubjectKeyIdentifier(c.GetPublicKey()).GetKeyIdentifier();
            return Convert.ToHexString(id);
        }

        static Certificate ToInfo(X509Certificate c)
        {
            Certificate info = new Certificate
            {
                Subject = c.SubjectDN.ToString(),
                Issuer = c.IssuerDN.ToString(),
                KeyIdentifier = KeyId(c),
                NotBefore = c.NotBefore,
                NotAfter = c.NotAfter,
                NotBeforePrivate = c.NotBefore,
                NotAfterPrivate = c.NotAfter,
            };
            Asn1OctetString pkup = c.GetExtensionValue(X509Extensions.PrivateKeyUsagePeriod);
            if (pkup != null)
            {
                PrivateKeyUsagePeriod period = PrivateKeyUsagePeriod.GetInstance(Asn1Object.FromByteArray(pkup.GetOctets()));
                info.NotBeforePrivate = period.NotBefore?.ToDateTime() ?? c.NotBefore;
                info.NotAfterPrivate = period.NotAfter?.ToDateTime() ?? c.NotAfter;
            }
            foreach (DerObjectIdentifier oid in c.GetExtendedKeyUsage() ?? new List<DerObjectIdentifier>())
            {
                info.ExtendedKeyUsage.Add(new ExtendedKeyUsage { Oid = oid.Id });
            }
            Asn1OctetString policies = c.GetExtensionValue(X509Extensions.CertificatePolicies);
            if (policies != null)
            {
                foreach (PolicyInformation pi in CertificatePolicies.GetInstance(Asn1Object.FromByteArray(policies.GetOctets())).GetPolicyInformation())
                {
                    info.Policies.Add(new Policy { Oid = pi.PolicyIdentifier.Id });
                }
            }
            X509Extensions exts = c.CertificateStructure.TbsCertificate.Extensions;
            foreach (DerObjectIdentifier oid in exts?.ExtensionOids ?? new DerObjectIdentifier[0])
            {
                info.Extensions.Add(new Extension { Oid = oid.Id, Value = exts.GetExtension(oid).Value.GetOctets() });
            }
            return info;
        }

        public Certificate ParseCertificate(byte[] cert)
        {
            return ToInfo(ParseX509(cert));
        }

        public AltNameEx ParseAltnameEx(byte[] value)
        {
            AltNameEx result = new AltNameEx();
            foreach (GeneralName name in Guard(() => GeneralNames.GetInstance(Asn1Object.FromByteArray(value)), "not an alternative name").GetNames())
            {
                if (name.TagNo == GeneralName.OtherName)
                {
                    Org.BouncyCastle.Asn1.X509.OtherName other = Org.BouncyCastle.Asn1.X509.OtherName.GetInstance(name.Name);
                    result.OtherNames.Add(new OtherName
                    {
                        Oid = other.TypeID.Id,
                        Name = other.Value is IAsn1String s ? s.GetString() : other.Value.ToString()
                    });
                }
            }
            return result;
        }

        public BasicConstraintsEx ParseBasicConstraintsEx(byte[] value)
        {
            BasicConstraints bc = Guard(() => BasicConstraints.GetInstance(Asn1Object.FromByteArray(value)), "not basic constraints");
            return new BasicConstraintsEx { CA = bc.IsCA() ? 1 : 0, PathLen = bc.PathLenConstraint?.IntValue ?? -1 };
        }

        public byte[] ParseKeyIdentifierEx(byte[] value)
        {
            return Guard(() => AuthorityKeyIdentifier.GetInstance(Asn1Object.FromByteArray(value)).GetKeyIdentifier(), "not a key identifier");
        }

        public CRL ParseCrl(byte[] data)
        {
            X509Crl crl = ParseX509Crl(data);
            Asn1OctetString number = crl.GetExtensionValue(X509Extensions.CrlNumber);
            CRL info = new CRL
            {
                Issuer = crl.IssuerDN.ToString(),
                Number = number == null ? 0 : new System.Numerics.BigInteger(DerInteger.GetInstance(Asn1Object.FromByteArray(number.GetOctets())).Value.ToByteArray(), false, true),
                LastUpdate = crl.ThisUpdate,
                NextUpdate = crl.NextUpdate ?? DateTime.MaxValue,
            };
            foreach (X509CrlEntry entry in crl.GetRevokedCertificates() ?? new HashSet<X509CrlEntry>())
            {
                Asn1OctetString reason = entry.GetExtensionValue(X509Extensions.ReasonCode);
                info.RevCerts.Add(new RevCert
                {
                    SerialNumber = entry.SerialNumber.ToString(16).ToUpperInvariant(),
                    Reason = reason == null ? 0 : DerEnumerated.GetInstance(Asn1Object.FromByteArray(reason.GetOctets())).IntValueExact,
                    RevTime = entry.RevocationDate,
                });
            }
            return info;
        }

        // ---- checks ----

        static bool Verifies(Action check)
        {
            try
            {
                check();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        static bool Verifies(Func<bool> check)
        {
            try
            {
                return check();
            }
            catch (Exception)
            {
                return false;
            }
        }

        X509Certificate FindIssuer(X509Name issuer, Func<AsymmetricKeyParameter, bool> verifies, IEnumerable<X509Certificate> extra = null)
        {
            return Pool(extra).FirstOrDefault(c => c.SubjectDN.Equivalent(issuer) && verifies(c.GetPublicKey()));
        }

        X509Crl CrlOf(X509Certificate issuer)
        {
            return m_crls.Where(l => l.IssuerDN.Equivalent(issuer.SubjectDN) && Verifies(() => l.Verify(issuer.GetPublicKey())))
                .OrderByDescending(l => l.ThisUpdate).FirstOrDefault();
        }

        // The chain reaches a trusted root of the PSE, every signature verifies, every certificate is within
        // its validity and none is revoked by its issuer's CRL in the store.
        void CheckChain(X509Certificate cert, IEnumerable<X509Certificate> extra, DateTime at)
        {
            RequireStore();
            for (int depth = 0; depth < 8; depth++)
            {
                if (!cert.IsValid(at))
                {
                    throw Fail(ErrTime, "certificate '" + cert.SubjectDN + "' is not valid on " + at);
                }
                if (m_pse.Skip(1).Contains(cert))
                {
                    return;
                }
                X509Certificate current = cert;
                X509Certificate issuer = FindIssuer(cert.IssuerDN, k => Verifies(() => current.Verify(k)), extra);
                if (issuer == null || issuer.Equals(cert))
                {
                    throw Fail(ErrChain, "no trusted chain for '" + cert.SubjectDN + "'");
                }
                X509Crl crl = CrlOf(issuer);
                if (crl != null && crl.IsRevoked(cert))
                {
                    throw Fail(ErrRevoked, "certificate '" + cert.SubjectDN + "' is revoked");
                }
                cert = issuer;
            }
            throw Fail(ErrChain, "the chain of '" + cert.SubjectDN + "' is too long");
        }

        public Certificate VerifyCert(CmsVerifyParameters param, byte[] cert)
        {
            X509Certificate c = ParseX509(cert);
            CheckChain(c, null, DateTime.UtcNow);
            return ToInfo(c);
        }

        public bool VerifyCertificatePolicy(VerifyPolicyParameters param, byte[] cert)
        {
            CheckChain(ParseX509(cert), null, DateTime.UtcNow);
            return true;
        }

        public bool VerifyCrlPolicy(VerifyPolicyParameters param, byte[] crl)
        {
            RequireStore();
            X509Crl l = ParseX509Crl(crl);
            X509Certificate issuer = FindIssuer(l.IssuerDN, k => Verifies(() => l.Verify(k)))
                ?? throw Fail(ErrCrl, "no known CA has signed the CRL of '" + l.IssuerDN + "'");
            CheckChain(issuer, null, DateTime.UtcNow);
            if (l.NextUpdate != null && l.NextUpdate.Value < DateTime.UtcNow)
            {
                throw Fail(ErrCrl, "the CRL is past its next update (" + l.NextUpdate.Value + ")");
            }
            return true;
        }

        public byte[] SignHash(byte[] hash)
        {
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(true, new ParametersWithRandom(Key(), m_random));
            Org.BouncyCastle.Math.BigInteger[] rs = signer.GenerateSignature(hash);
            return Arrays.Concatenate(BigIntegers.AsUnsignedByteArray(32, rs[0]), BigIntegers.AsUnsignedByteArray(32, rs[1]));
        }

        public bool VerifyHash(byte[] cert, byte[] hash, byte[] sign)
        {
            ECGost3410Signer signer = new ECGost3410Signer();
            signer.Init(false, ParseX509(cert).GetPublicKey());
            if (sign.Length != 64 || !signer.VerifySignature(hash,
                new Org.BouncyCastle.Math.BigInteger(1, sign, 0, 32), new Org.BouncyCastle.Math.BigInteger(1, sign, 32, 32)))
            {
                throw Fail(ErrSignature, "the signature does not match the hash and the certificate");
            }
            return true;
        }

        // ---- finding and enumerating ----

        public CertificateCollection FindCertificates(FindParameters param)
        {
            IEnumerable<X509Certificate> found = param.Flags == FindParameters.FindFlags.kFindFlagMy
                ? new[] { Owner() }
                : Pool().Where(c => c.SubjectDN.ToString().Contains(param.Template.Subject ?? "", StringComparison.OrdinalIgnoreCase));
            CertificateCollection result = new CertificateCollection();
            result.AddRange(found.Select(ToInfo));
            return result;
        }

        public byte[] EnumStoreObjects(EnumStoreCtx ctx)
        {
            RequireStore();
            ctx.items = ctx.items ?? m_certs;
            return ctx.next < ctx.items.Count ? ctx.items[ctx.next++].GetEncoded() : null;
        }

        public byte[] EnumStoreObjectsEx(EnumStoreCtx ctx, string uri)
        {
            string path = UriPath(uri);
            if (ctx.items == null && !File.Exists(path))
            {
                throw Fail(ErrNotFound, "store '" + path + "' not found");
            }
            ctx.items = ctx.items ?? ReadPem(path).OfType<X509Certificate>().ToList();
            return ctx.next < ctx.items.Count ? ctx.items[ctx.next++].GetEncoded() : null;
        }

        // ---- cryptobase, request, import and export ----

        public void CreateCertificateStore(memblockCollection certs, memblockCollection crls, string pse, string store, int flags)
        {
            List<X509Certificate> list = certs.Select(ParseX509).ToList();
            string psePath = UriPath(pse), storePath = UriPath(store);
            string keyPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(psePath)), KeyFile);
            AsymmetricKeyParameter pub = CarrierPublicKey(keyPath);
            if (pub == null || !list[0].GetPublicKey().Equals(pub))
            {
                throw Fail(ErrKey, "the key of '" + list[0].SubjectDN + "' is not on the carrier '" + keyPath + "'");
            }
            WritePem(psePath, list.Take(1).Concat(list.Skip(1).Where(c => c.SubjectDN.Equivalent(c.IssuerDN))));
            WritePem(storePath, list.Cast<object>().Concat(crls.Select(ParseX509Crl)));
            Console.WriteLine("PSE '{0}' and local store '{1}' created.", psePath, storePath);
        }

        public byte[] ExportMemory(ExportParameters param)
        {
            if (param.Type == ExportParameters.ExportObjectType.kExportRevocation)
            {
                X509Certificate owner = Owner();
                int reason = 0;
                Int32.TryParse(Ask("Revocation reason code (empty: 0 - unspecified)", true), out reason);
                DerSequence request = new DerSequence(owner.IssuerDN, new DerInteger(owner.SerialNumber),
                    new DerEnumerated(reason), new DerGeneralizedTime(DateTime.UtcNow));
                return Sign(request.GetEncoded(), true, null);
            }
            X509Name subject = Guard(() => new X509Name(Ask("Certificate subject (e.g. CN=Test User, O=Org)")), "bad subject");
            string dir = Ask("Key carrier folder");
            string pin = Ask("PIN (empty: none)", true);
            DerObjectIdentifier curve = CryptoProObjectIdentifiers.GostR3410x2001CryptoProA;
            ECKeyPairGenerator kpg = new ECKeyPairGenerator("ECGOST3410");
            kpg.Init(new ECKeyGenerationParameters(new ECGost3410Parameters(
                new ECNamedDomainParameters(curve, ECGost3410NamedCurves.GetByOid(curve)), curve,
                RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256, null), m_random));
            AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
            Directory.CreateDirectory(dir);
            SaveCarrier(Path.Combine(dir, KeyFile), kp.Public, kp.Private, pin);
            Console.WriteLine("GOST R 34.10-2012 (256 bit) key written to '{0}'.", Path.Combine(dir, KeyFile));
            // GOST R 34.10-2012 (256 bit) key info with the digest parameter set, as openssl's GOST engine writes it
            SubjectPublicKeyInfo spki = new SubjectPublicKeyInfo(new AlgorithmIdentifier(RosstandartObjectIdentifiers.id_tc26_gost_3410_12_256,
                new Gost3410PublicKeyAlgParameters(curve, RosstandartObjectIdentifiers.id_tc26_gost_3411_12_256)),
                SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(kp.Public).PublicKey);
            return new Pkcs10CertificationRequest(new Asn1SignatureFactory(SigAlg, kp.Private, m_random), subject, spki, new DerSet()).GetEncoded();
        }

        public void ExportFile(ExportParameters param, string path)
        {
            File.WriteAllBytes(path, ExportMemory(param));
        }

        public void ExportToSystemStore(ExportToStoreFlags flags)
        {
            X509Certificate owner = Owner();
            using (X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(X509CertificateLoader.LoadCertificate(owner.GetEncoded()));
            }
            Console.WriteLine("Certificate '{0}' added to the CurrentUser\\My store.", owner.SubjectDN);
        }

        void AddCrl(X509Crl crl)
        {
            if (FindIssuer(crl.IssuerDN, k => Verifies(() => crl.Verify(k))) == null)
            {
                throw Fail(ErrCrl, "no known CA has signed the CRL of '" + crl.IssuerDN + "'");
            }
            m_crls.RemoveAll(l => l.IssuerDN.Equivalent(crl.IssuerDN));
            m_crls.Add(crl);
        }

        public void ImportMemory(ImportParameters param, byte[] data)
        {
            RequireStore();
            switch (param.Type)
            {
                case ImportParameters.ImportObjectType.kImportCrl:
                    X509Crl crl = ParseX509Crl(data);
                    AddCrl(crl);
                    if (param.ShowUI) ShowCrlInfo(crl);
                    break;
                case ImportParameters.ImportObjectType.kImportUpdate:
                    CmsSignedData bundle = ParseSigned(data);
                    foreach (X509Certificate c in bundle.GetCertificates().EnumerateMatches(null).Where(c => !m_certs.Contains(c)))
                    {
                        m_certs.Add(c);
                        if (param.ShowUI) ShowCert(c);
                    }
                    foreach (X509Crl l in bundle.GetCrls().EnumerateMatches(null))
                    {
                        AddCrl(l);
                        if (param.ShowUI) ShowCrlInfo(l);
                    }
                    break;
                case ImportParameters.ImportObjectType.kImportMyCertificate:
                    X509Certificate mine = ParseX509(data);
                    if (!mine.GetPublicKey().Equals(CarrierPublicKey(m_keyPath)))
                    {
                        throw Fail(ErrKey, "the certificate does not match the carrier's key");
                    }
                    if (m_pse.Count > 0) m_pse[0] = mine; else m_pse.Add(mine);
                    WritePem(m_psePath, m_pse);
                    if (param.ShowUI) ShowCert(mine);
                    return;
                default:
                    X509Certificate cert = ParseX509(data);
                    if (!m_certs.Contains(cert)) m_certs.Add(cert);
                    if (param.ShowUI) ShowCert(cert);
                    break;
            }
            SaveStore();
        }

        public void ImportFile(ImportParameters param, string path)
        {
            ImportMemory(param, File.ReadAllBytes(path));
        }

        public void CreateXmlRequest(XmlRequestFlags flags, Certificate cert, out byte[] xml)
        {
            X509Name name = Guard(() => new X509Name(cert.Subject), "bad subject");
            IList<DerObjectIdentifier> oids = name.GetOidList();
            IList<string> values = name.GetValueList();
            XElement subject = new XElement("subject");
            for (int i = 0; i < oids.Count; i++)
            {
                subject.Add(new XElement("attribute", new XAttribute("oid", oids[i].Id),
                    new XAttribute("type", X509Name.DefaultSymbols.TryGetValue(oids[i], out string s) ? s : oids[i].Id), values[i]));
            }
            XDocument doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement("request", subject));
            string text = doc.Declaration + Environment.NewLine + doc;
            if ((flags & XmlRequestFlags.kXmlLocalBox) != 0)
            {
                Console.WriteLine(text);
            }
            xml = Encoding.UTF8.GetBytes(text);
        }

        // ---- wizards and commands ----

        public void ControlEx(IntPtr hWnd, VcertCmd cmd, byte[] inData, out byte[] outData)
        {
            outData = null;
            switch (cmd)
            {
                case VcertCmd.kVcmdUpdate:
                case VcertCmd.kVcmdUpdateCritical:
                    UpdateCrls(cmd == VcertCmd.kVcmdUpdateCritical);
                    break;
                case VcertCmd.kVcmdSignBox:
                    string file = Ask("File to sign");
                    File.WriteAllBytes(file + ".sig", Sign(File.ReadAllBytes(file), true, null));
                    Console.WriteLine("Signed to '{0}.sig'.", file);
                    break;
                case VcertCmd.kVcmdVerifyBox:
                    bool ok = CmsBlkAttVerifyMem(new CmsVerifyParameters(), File.ReadAllBytes(Ask("Signed file")), out _, out VerifyResultCollection results);
                    Console.WriteLine(ok ? "Signature is valid." : "Signature is NOT valid.");
                    foreach (VerifyResult r in results)
                    {
                        Console.WriteLine("  {0}: {1}", r.SignerCertificate?.Subject, r.Description);
                    }
                    break;
                case VcertCmd.kVcmdXmlCreateBox:
                    CreateXmlRequest(XmlRequestFlags.kXmlLocalBox, new Certificate { Subject = Ask("Certificate subject") }, out outData);
                    break;
                case VcertCmd.kVcmdLocalBox:
                    List<string[]> profiles = ReadProfiles();
                    for (int i = 0; i < profiles.Count; i++)
                    {
                        Console.WriteLine("  [{0}] {1}", i, profiles[i][0]);
                    }
                    Int32.TryParse(Ask("Profile index"), out int index);
                    QueryRegistryProfileEx(out string name, out _, out _, out _, (uint)index);
                    outData = Encoding.GetEncoding(1251).GetBytes(name);
                    break;
                case VcertCmd.kVcmdPrivateKeyBox:
                    ECPublicKeyParameters pub = (ECPublicKeyParameters)Owner().GetPublicKey();
                    Key();
                    Console.WriteLine("Private key on '{0}' of '{1}':", m_keyPath, m_pse[0].SubjectDN);
                    Console.WriteLine("  Algorithm: {0} ({1})", m_pse[0].SubjectPublicKeyInfo.Algorithm.Algorithm.Id, (pub.Parameters as ECNamedDomainParameters)?.Name.Id);
                    Console.WriteLine("  Public...: {0}", Convert.ToHexString(pub.Q.GetEncoded()));
                    break;
                case VcertCmd.kVcmdCarrierSetPin:
                    AsymmetricKeyParameter key = Key();
                    SaveCarrier(m_keyPath, CarrierPublicKey(m_keyPath), key, Ask("New PIN"));
                    Console.WriteLine("PIN of '{0}' changed.", m_keyPath);
                    break;
                case VcertCmd.kVcmdCarrierFormat:
                    Key();
                    if (Ask("Erase the key on '" + m_keyPath + "'? (yes/no)") != "yes")
                    {
                        throw Fail(ErrCancel, "Operation cancelled by user.");
                    }
                    File.Delete(m_keyPath);
                    m_key = null;
                    Console.WriteLine("Carrier '{0}' erased.", m_keyPath);
                    break;
            }
        }

        void UpdateCrls(bool onlyStale)
        {
            RequireStore();
            foreach (X509Certificate ca in Pool().Where(c => c.GetBasicConstraints() >= 0))
            {
                Asn1OctetString ext = ca.GetExtensionValue(X509Extensions.CrlDistributionPoints);
                if (ext == null)
                {
                    continue;
                }
                X509Crl current = CrlOf(ca);
                if (onlyStale && current != null && (current.NextUpdate == null || current.NextUpdate.Value > DateTime.UtcNow))
                {
                    Console.WriteLine("CRL of '{0}' is up to date.", ca.SubjectDN);
                    continue;
                }
                foreach (DistributionPoint dp in CrlDistPoint.GetInstance(Asn1Object.FromByteArray(ext.GetOctets())).GetDistributionPoints())
                {
                    foreach (GeneralName gn in (dp.DistributionPointName?.Name as GeneralNames)?.GetNames() ?? new GeneralName[0])
                    {
                        string url = gn.TagNo == GeneralName.UniformResourceIdentifier ? DerIA5String.GetInstance(gn.Name).GetString() : "";
                        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            AddCrl(ParseX509Crl(Http(url, null, null)));
                            Console.WriteLine("CRL of '{0}' updated from {1}.", ca.SubjectDN, url);
                        }
                    }
                }
            }
            SaveStore();
        }

        byte[] Http(string url, byte[] body, string contentType)
        {
            try
            {
                using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
                {
                    HttpResponseMessage resp;
                    if (body == null)
                    {
                        resp = http.GetAsync(url).Result;
                    }
                    else
                    {
                        ByteArrayContent content = new ByteArrayContent(body);
                        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
                        resp = http.PostAsync(url, content).Result;
                    }
                    resp.EnsureSuccessStatusCode();
                    return resp.Content.ReadAsByteArrayAsync().Result;
                }
            }
            catch (Exception e)
            {
                throw Fail(ErrNetwork, url + ": " + (e.InnerException ?? e).Message);
            }
        }
    }
}
