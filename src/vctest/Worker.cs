/*
 * Runs a console test driver for the Validata.PKI VcertObject API. A table maps each command name
 * to a method of this class taking no arguments. DoWork matches the -cmd argument against that
 * table once InitializeContext has set up the shared m_ctx. Each command gathers its inputs
 * through the Get*Param helpers, which read the argument map or prompt on the console for required
 * values, then calls one m_ctx operation and writes or prints the result. Block commands hand
 * whole buffers or paths to the library, while the stream commands read a file in -blksize chunks
 * and pass each chunk, with a final flag, to one context object. Speed times repeated in-memory
 * calls, and DoWork catches and prints any exception a command raises.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Net;
using System.Net.Sockets;
using Validata.PKI;

/// <summary>
/// Holds one VcertObject context and the parsed argument map for a single worker. Every command
/// method reads that map and calls into that same context, so all commands run on one Worker share
/// its initialization state.
/// </summary>
class Worker
{
    /// <summary>
    /// One row of the command table. cmd is the name matched against -cmd ignoring case. helpInfo
    /// is both the text on the help screen and the line echoed just before the command runs.
    /// </summary>
    struct CmdInfo
    {
        /// <summary>
        /// Delegate bound to a method of this Worker instance; DoWork invokes it with no arguments,
        /// so a command receives all of its input from m_args or console prompts.
        /// </summary>
        public CmdFuncT func;
        public string cmd;
        public string helpInfo;
    };

    /// <summary>
    /// Builds a fresh table on every call. PrintHelp lists the rows in this order, and DoWork scans
    /// them front to back and stops at the first name that matches ignoring case. A new command
    /// therefore needs one row here, with a name that differs from every other row regardless of
    /// case. The delegates are bound to this instance, so they act on this Worker's m_ctx and
    /// m_args.
    /// </summary>
    private CmdInfo[] GetCommandsInfo()
    {
        return new CmdInfo[]
        {
            new CmdInfo() {
                func = new CmdFuncT(ShowCertificate),
                cmd = "ShowCertificate",
                helpInfo = "display certificate"},
            new CmdInfo() {
                func = new CmdFuncT(ShowCertificateEx),
                cmd = "ShowCertificateEx",
                helpInfo = "display certificate with hWnd"},
            new CmdInfo() {
                func = new CmdFuncT(ShowCRL),
                cmd = "ShowCrl",
                helpInfo = "display CRL"},
            new CmdInfo() {
                func = new CmdFuncT(ShowCrlEx),
                cmd = "ShowCrlEx",
                helpInfo = "display CRL with hWnd"},
            new CmdInfo() {
                func = new CmdFuncT(ShowRequestEx),
                cmd = "ShowRequestEx",
                helpInfo = "display request with hWnd"},
            new CmdInfo() {
                func = new CmdFuncT(ShowRevocationEx),
                cmd = "ShowRevocationEx",
                helpInfo = "display revocation request with hWnd"},
            new CmdInfo() {
                func = new CmdFuncT(BlkHashMem),
                cmd = "BlkHashMem",
                helpInfo = "block hash memory"},
            new CmdInfo() {
                func = new CmdFuncT(BlkHashFile),
                cmd = "BlkHashFile",
                helpInfo = "block hash file"},
            new CmdInfo() {
                func = new CmdFuncT(StrHashMem),
                cmd = "StrHashMem",
                helpInfo = "stream hash memory"},
            new CmdInfo() {
                func = new CmdFuncT(StrHashFile),
                cmd = "StrHashFile",
                helpInfo = "stream hash file"},
            new CmdInfo() {
                func = new CmdFuncT(ControlEx),
                cmd = "ControlEx",
                helpInfo = "call wizards and commands"},
            new CmdInfo() {
                func = new CmdFuncT(CreateXmlRequest),
                cmd = "CreateXmlRequest",
                helpInfo = "create XML request"},
            new CmdInfo() {
                func = new CmdFuncT(CreateCertStore),
                cmd = "CreateCertStore",
                helpInfo = "create certificates stores"},
            new CmdInfo() {
                func = new CmdFuncT(CreateProfile),
                cmd = "CreateProfile",
                helpInfo = "create registry profile"},
            new CmdInfo() {
                func = new CmdFuncT(CreateProfileEx),
                cmd = "CreateProfileEx",
                helpInfo = "create registry profile"},
            new CmdInfo() {
                func = new CmdFuncT(QueryProfile),
                cmd = "QueryProfile",
                helpInfo = "get profile name"},
            new CmdInfo() {
                func = new CmdFuncT(QueryProfileEx),
                cmd = "QueryProfileEx",
                helpInfo = "get profile info"},
            new CmdInfo() {
                func = new CmdFuncT(ExportMem),
                cmd = "ExportMem",
                helpInfo = "export request to memory"},
            new CmdInfo() {
                func = new CmdFuncT(ExportFile),
                cmd = "ExportFile",
                helpInfo = "export request to file"},
            new CmdInfo() {
                func = new CmdFuncT(ExportToSysStore),
                cmd = "ExportToSysStore",
                helpInfo = "export to system store"},
            new CmdInfo() {
                func = new CmdFuncT(ImportMem),
                cmd = "ImportMem",
                helpInfo = "import object from memory"},
            new CmdInfo() {
                func = new CmdFuncT(ImportFile),
                cmd = "ImportFile",
                helpInfo = "import object from file"},
            new CmdInfo() {
                func = new CmdFuncT(ParseCert),
                cmd = "ParseCert",
                helpInfo = "parse certificate"},
            new CmdInfo() {
                func = new CmdFuncT(ParseCrl),
                cmd = "ParseCrl",
                helpInfo = "parse CRL"},
            new CmdInfo() {
                func = new CmdFuncT(VerifyCert),
                cmd = "VerifyCert",
                helpInfo = "verify certificate"},
            new CmdInfo() {
                func = new CmdFuncT(VerifyCertPolicy),
                cmd = "VerifyCertPolicy",
                helpInfo = "verify certificate policy"},
            new CmdInfo() {
                func = new CmdFuncT(VerifyCrlPolicy),
                cmd = "VerifyCrlPolicy",
                helpInfo = "verify CRL policy"},
            new CmdInfo() {
                func = new CmdFuncT(SignHash),
                cmd = "SignHash",
                helpInfo = "signing hash"},
            new CmdInfo() {
                func = new CmdFuncT(VerifyHash),
                cmd = "VerifyHash",
                helpInfo = "verify hash"},
            new CmdInfo() {
                func = new CmdFuncT(FindCert),
                cmd = "FindCert",
                helpInfo = "find certificates"},
            new CmdInfo() {
                func = new CmdFuncT(EnumObjects),
                cmd = "EnumObjects",
                helpInfo = "enumerate objects"},
            new CmdInfo() {
                func = new CmdFuncT(EnumObjectsEx),
                cmd = "EnumObjectsEx",
                helpInfo = "enumerate objects extended"},
            new CmdInfo() {
                func = new CmdFuncT(BlkAttSignMem),
                cmd = "BlkAttSignMem",
                helpInfo = "block attached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(BlkAttSignFile),
                cmd = "BlkAttSignFile",
                helpInfo = "block attached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(StrAttSignMem),
                cmd = "StrAttSignMem",
                helpInfo = "stream attached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(StrAttSignFile),
                cmd = "StrAttSignFile",
                helpInfo = "stream attached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(BlkDetSignMem),
                cmd = "BlkDetSignMem",
                helpInfo = "block detached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(BlkDetSignFile),
                cmd = "BlkDetSignFile",
                helpInfo = "block detached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(StrDetSignMem),
                cmd = "StrDetSignMem",
                helpInfo = "stream detached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(StrDetSignFile),
                cmd = "StrDetSignFile",
                helpInfo = "stream detached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(BlkAttVerifyMem),
                cmd = "BlkAttVerifyMem",
                helpInfo = "block verify attached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(BlkAttVerifyFile),
                cmd = "BlkAttVerifyFile",
                helpInfo = "block verify attached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(StrAttVerifyMem),
                cmd = "StrAttVerifyMem",
                helpInfo = "stream verify attached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(StrAttVerifyFile),
                cmd = "StrAttVerifyFile",
                helpInfo = "stream verify attached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(BlkDetVerifyMem),
                cmd = "BlkDetVerifyMem",
                helpInfo = "block verify detached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(BlkDetVerifyFile),
                cmd = "BlkDetVerifyFile",
                helpInfo = "block verify detached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(StrDetVerifyMem),
                cmd = "StrDetVerifyMem",
                helpInfo = "stream verify detached sign memory"},
            new CmdInfo() {
                func = new CmdFuncT(StrDetVerifyFile),
                cmd = "StrDetVerifyFile",
                helpInfo = "stream verify detached sign file"},
            new CmdInfo() {
                func = new CmdFuncT(BlkEncryptMem),
                cmd = "BlkEncryptMem",
                helpInfo = "block memory encryption"},
            new CmdInfo() {
                func = new CmdFuncT(BlkEncryptFile),
                cmd = "BlkEncryptFile",
                helpInfo = "block file encryption"},
            new CmdInfo() {
                func = new CmdFuncT(StrEncryptMem),
                cmd = "StrEncryptMem",
                helpInfo = "stream memory encryption"},
            new CmdInfo() {
                func = new CmdFuncT(StrEncryptFile),
                cmd = "StrEncryptFile",
                helpInfo = "stream file encryption"},
            new CmdInfo() {
                func = new CmdFuncT(BlkDecryptMem),
                cmd = "BlkDecryptMem",
                helpInfo = "block memory decryption"},
            new CmdInfo() {
                func = new CmdFuncT(BlkDecryptFile),
                cmd = "BlkDecryptFile",
                helpInfo = "block file decryption"},
            new CmdInfo() {
                func = new CmdFuncT(StrDecryptMem),
                cmd = "StrDecryptMem",
                helpInfo = "stream memory decryption"},
            new CmdInfo() {
                func = new CmdFuncT(StrDecryptFile),
                cmd = "StrDecryptFile",
                helpInfo = "stream file decryption"},
            new CmdInfo() {
                func = new CmdFuncT(BlkSignAttachMem),
                cmd = "BlkSignAttachMem",
                helpInfo = "block conversion detached sign memory to attached"},
            new CmdInfo() {
                func = new CmdFuncT(BlkSignAttachFile),
                cmd = "BlkSignAttachFile",
                helpInfo = "block conversion detached sign file to attached"},
            new CmdInfo() {
                func = new CmdFuncT(BlkSignDetachMem),
                cmd = "BlkSignDetachMem",
                helpInfo = "block conversion attached sign memory to detached"},
            new CmdInfo() {
                func = new CmdFuncT(BlkSignDetachFile),
                cmd = "BlkSignDetachFile",
                helpInfo = "block conversion attached sign file to detached"},
            new CmdInfo() {
                func = new CmdFuncT(StrSignDetachMem),
                cmd = "StrSignDetachMem",
                helpInfo = "stream conversion attached sign memory to detached"},
            new CmdInfo() {
                func = new CmdFuncT(StrSignDetachFile),
                cmd = "StrSignDetachFile",
                helpInfo = "stream conversion attached sign file to detached"},
            new CmdInfo() {
                func = new CmdFuncT(BlkMsgInfMem),
                cmd = "BlkMsgInfMem",
                helpInfo = "block receive memory message info"},
            new CmdInfo() {
                func = new CmdFuncT(BlkMsgInfFile),
                cmd = "BlkMsgInfFile",
                helpInfo = "block receive file message info"},
            new CmdInfo() {
                func = new CmdFuncT(StrMsgInfMem),
                cmd = "StrMsgInfMem",
                helpInfo = "stream receive memory message info"},
            new CmdInfo() {
                func = new CmdFuncT(StrMsgInfFile),
                cmd = "StrMsgInfFile",
                helpInfo = "stream receive file message info"},
            new CmdInfo() {
                func = new CmdFuncT(TspBlkRequestMem),
                cmd = "TspBlkRequestMem",
                helpInfo = "creating TSP request from memory"},
            new CmdInfo() {
                func = new CmdFuncT(TspBlkRequestFile),
                cmd = "TspBlkRequestFile",
                helpInfo = "creating TSP request from file"},
            new CmdInfo() {
                func = new CmdFuncT(TspSignResponse),
                cmd = "TspSignResponse",
                helpInfo = "creating TSP response"},
            new CmdInfo() {
                func = new CmdFuncT(TspVerifyResponse),
                cmd = "TspVerifyResponse",
                helpInfo = "verify TSP response"},
            new CmdInfo() {
                func = new CmdFuncT(TspBlkUrlStampMem),
                cmd = "TspBlkUrlStampMem",
                helpInfo = "block create memory timestamp using timestamp server URL"},
            new CmdInfo() {
                func = new CmdFuncT(TspBlkUrlStampFile),
                cmd = "TspBlkUrlStampFile",
                helpInfo = "block create file timestamp using timestamp server URL"},
            new CmdInfo() {
                func = new CmdFuncT(TspBlkVerifyMem),
                cmd = "TspBlkVerifyMem",
                helpInfo = "block verify memory sign with timestamp"},
            new CmdInfo() {
                func = new CmdFuncT(TspBlkVerifyFile),
                cmd = "TspBlkVerifyFile",
                helpInfo = "block verify file sign with timestamp"},
            new CmdInfo() {
                func = new CmdFuncT(TspStrUrlStampMem),
                cmd = "TspStrUrlStampMem",
                helpInfo = "stream create memory timestamp using timestamp server URL"},
            new CmdInfo() {
                func = new CmdFuncT(TspStrUrlStampFile),
                cmd = "TspStrUrlStampFile",
                helpInfo = "stream create file timestamp using timestamp server URL"},
            new CmdInfo() {
                func = new CmdFuncT(TspStrVerifyMem),
                cmd = "TspStrVerifyMem",
                helpInfo = "stream verify memory sign with timestamp"},
            new CmdInfo() {
                func = new CmdFuncT(TspStrVerifyFile),
                cmd = "TspStrVerifyFile",
                helpInfo = "stream verify file sign with timestamp"},
            new CmdInfo() {
                func = new CmdFuncT(OcspCreateRequest),
                cmd = "OcspCreateRequest",
                helpInfo = "creating OCSP request"},
            new CmdInfo() {
                func = new CmdFuncT(OcspSignResponse),
                cmd = "OcspSignResponse",
                helpInfo = "creating OCSP response"},
            new CmdInfo() {
                func = new CmdFuncT(OcspVerifyResponse),
                cmd = "OcspVerifyResponse",
                helpInfo = "verify OCSP response"},
            new CmdInfo() {
                func = new CmdFuncT(OcspUrlObtainResp),
                cmd = "OcspUrlObtainResp",
                helpInfo = "Get OCSP response by URL and verify"},
            new CmdInfo() {
                func = new CmdFuncT(TlsSession),
                cmd = "TlsSession",
                helpInfo = "create TLS connection to server and get default page"},
            new CmdInfo() {
                func = new CmdFuncT(ToBase64),
                cmd = "ToBase64",
                helpInfo = "encode data to base64 format"},
            new CmdInfo() {
                func = new CmdFuncT(FromBase64),
                cmd = "FromBase64",
                helpInfo = "decode data from base64 format"},
            new CmdInfo() {
                func = new CmdFuncT(GetRandom),
                cmd = "GetRandom",
                helpInfo = "generate random data"},
            new CmdInfo() {
                func = new CmdFuncT(Speed),
                cmd = "Speed",
                helpInfo = "speed test"}
        };
    }

    /// <summary>
    /// Pairs the menu number the user enters for -ctrl with the library command it selects and the
    /// label shown in the prompt. ControlEx builds both the prompt text and the number-to-command
    /// lookup from one array of these, so the two always agree.
    /// </summary>
    public struct CmdCode
    {
        public VcertObject.VcertCmd cmd;
        public int code;
        public string text;
    }

    /// <summary>
    /// Same pattern as CmdCode, used by GetImportType for the -imptype menu. code is what the user
    /// enters, type is what goes to ImportParameters, and text is shown in the prompt.
    /// </summary>
    public struct ImportTypeCode
    {
        public ImportParameters.ImportObjectType type;
        public int code;
        public string text;
    }

    /// <summary>
    /// One library context per Worker. DoWork calls InitializeContext before any command method
    /// touches it, and every command goes through this single instance.
    /// </summary>
    private VcertObject m_ctx = new VcertObject();
    /// <summary>
    /// Parsed command line, from option key to value. Switch-style options such as -stream,
    /// -detached or -sign are tested only with ContainsKey, so any value given with them is
    /// ignored. Null when the parameterless constructor was used.
    /// </summary>
    private Dictionary<string, string> m_args;
    /// <summary>
    /// Zero-based worker number. Only PrintSpeedResult uses it, printing it plus one so that speed
    /// lines from several workers can be told apart.
    /// </summary>
    private uint m_threadIndex;
    /// <summary>
    /// Set only after the chosen Initialize call in InitializeContext returns without throwing.
    /// Once it is set, later InitializeContext calls return true at once without initializing
    /// again.
    /// </summary>
    private bool m_ctxInitialized;

    /// <summary>
    /// Leaves m_args null. Only members that never read the argument map, such as PrintHelp and
    /// CheckCmdParameters, work on an instance built this way.
    /// </summary>
    internal Worker()
    {
    }

    /// <summary>
    /// Keeps a reference to the caller's dictionary rather than a copy, so later changes the caller
    /// makes to the map are visible to this worker.
    /// </summary>
    internal Worker(Dictionary<string, string> argsMap, uint threadIndex)
    {
        m_args = argsMap;
        m_threadIndex = threadIndex;
    }

    /// <summary>
    /// Needs no argument map or initialized context, so it can run before any command setup.
    /// </summary>
    public void PrintHelp()
    {
        Console.WriteLine("Usage: vctest.exe [-profile <Local profile name> | -basepath <cryptobase folder> | -minctx (minimal context)]");
        Console.WriteLine("                  [-threads <threads number>] [-repeat <call count>]");
        Console.WriteLine("                  -cmd <command> [<command parameters>]");
        Console.WriteLine("                  -cmd Speed [-hash | -encrypt | -decrypt | -sign | -verify ] [-stream] [-detached]");
        Console.WriteLine("Commands:");
        foreach (CmdInfo cmd in GetCommandsInfo())
        {
            // The {0, -18} format left-aligns the name in an 18-character column. For example,
            // 'ShowCrl' (7 characters) is followed by 11 spaces and then ' - display CRL'.
            Console.WriteLine("  {0, -18} - {1}", cmd.cmd, cmd.helpInfo);
        }
    }

    /// <summary>
    /// Shows help and returns false when arglen is below 1, so 0 or a negative count prints usage;
    /// any positive count returns true without checking what the arguments are.
    /// </summary>
    public bool CheckCmdParameters(int arglen)
    {
        if (arglen < 1)
        {
            PrintHelp();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads a path for paramKey, checks that the file exists and prints its size. With bOptional
    /// the value comes from the map only, and a missing or empty value returns null before any
    /// check. Without it, a missing key makes GetRequiredStrParam prompt on the console. A path
    /// that does not exist throws ArgumentException, which DoWork reports with the bare message.
    /// </summary>
    private string GetFileParamPath(string paramKey, string paramText, bool bOptional = false)
    {
        string path = bOptional ? GetOptStrParam(paramKey, paramText) : GetRequiredStrParam(paramKey, paramText);
        if (bOptional && path == null)
        {
            return null;
        }
        // An empty string typed at a required prompt also ends up here, because File.Exists
        // returns false for it. It produces the same 'not found' error as a wrong path.
        if (!File.Exists(path))
        {
            throw new System.ArgumentException(String.Format("Error: file '{0}' not found.", path));
        }
        long size = new FileInfo(path).Length;
        Console.WriteLine(String.Format("File '{0}' size: {1} bytes", 
            path, size));
        return path;
    }

    /// <summary>
    /// Loads the whole file into memory after the same lookup and existence check as
    /// GetFileParamPath. An absent optional parameter yields null, and callers such as
    /// BlkDetSignMem pass that null straight to the library.
    /// </summary>
    private byte[] GetFileParamBytes(string paramKey, string paramText, bool bOptional = false)
    {
        string path = GetFileParamPath(paramKey, paramText, bOptional);
        if (bOptional && path == null)
        {
            return null;
        }
        return File.ReadAllBytes(path);
    }

    /// <summary>
    /// Directory counterpart of GetFileParamPath, with no optional form. An absent key prompts on
    /// the console, and a folder that does not exist throws ArgumentException.
    /// </summary>
    private string GetDirParamPath(string paramKey, string paramText)
    {
        string path = GetRequiredStrParam(paramKey, paramText);
        if (!Directory.Exists(path))
        {
            throw new System.ArgumentException(String.Format("Error: directory '{0}' not found.", path));
        }
        return path;
    }

    /// <summary>
    /// A missing, non-numeric, zero or negative -repeat value becomes 1, so a timing loop always
    /// runs at least once. For example, '-repeat -5' and '-repeat abc' both print and return 1.
    /// </summary>
    private int GetRepeatCount()
    {
        string sparam = m_args.ContainsKey("-repeat") ? m_args["-repeat"] : String.Empty;
        int repeat = 0;
        Int32.TryParse(sparam, out repeat);
        if (repeat < 1)
        {
            repeat = 1;
        }
        Console.WriteLine("-repeat (Repeat count): " + repeat.ToString());
        return repeat;
    }

    /// <summary>
    /// Gives the chunk size for the stream commands and the byte count for GetRandom. A missing,
    /// unparsable or non-positive value yields 1024, so the result is always at least 1, which the
    /// chunk loops depend on.
    /// </summary>
    private int GetBlockSize()
    {
        string sparam = m_args.ContainsKey("-blksize") ? m_args["-blksize"] : String.Empty;
        int blksize = 0;
        if (!Int32.TryParse(sparam, out blksize) || blksize <= 0)
        {
            blksize = 1024;
        }
        Console.WriteLine("-blksize (Block size in bytes): " + blksize.ToString());
        return blksize;
    }

    /// <summary>
    /// Takes the value from the map and echoes it after the prompt, or else waits for a console
    /// line. Unparsable input counts as 0, and anything outside minValue..maxValue is replaced by
    /// minValue. For example, with range 0..8 both '12' and 'x' return 0, and with range 0..1 '5'
    /// returns 0.
    /// </summary>
    private int GetRequiredIntParam(string key, string text, int minValue, int maxValue)
    {
        Console.Write(String.Format("{0} ({1}): ", key, text));
        string in_string = String.Empty;
        if (m_args.ContainsKey(key))
        {
            in_string = m_args[key];
            Console.WriteLine(in_string);
        }
        else
        {
            // Blocks until the user enters a line, which makes the command interactive whenever a
            // required key is missing from the command line.
            in_string = Console.ReadLine();
        }
        int in_val = 0;
        Int32.TryParse(in_string, out in_val);
        if (in_val < minValue || in_val > maxValue)
        {
            in_val = minValue;
        }
        return in_val;
    }

    /// <summary>
    /// Returns the raw map value or the typed line, with no trimming or validation. An empty value
    /// in the map is returned as empty rather than prompting again. Console.ReadLine returns null
    /// once input has ended, and that null is passed on unchanged.
    /// </summary>
    private string GetRequiredStrParam(string key, string text)
    {
        Console.Write(String.Format("{0} ({1}): ", key, text));
        string in_string = String.Empty;
        if (m_args.ContainsKey(key))
        {
            in_string = m_args[key];
            Console.WriteLine(in_string);
        }
        else
        {
            in_string = Console.ReadLine();
        }
        return in_string;
    }

    /// <summary>
    /// Never prompts. An absent key and an empty value both come back as null, which callers treat
    /// as 'not given'. The label is still printed, followed by an empty line when nothing was
    /// supplied.
    /// </summary>
    private string GetOptStrParam(string key, string text)
    {
        Console.Write(String.Format("{0} ({1}): ", key, text));
        string in_string = m_args.ContainsKey(key) ? m_args[key] : String.Empty;
        Console.WriteLine(in_string);
        return String.IsNullOrEmpty(in_string) ? null : in_string;
    }

    /// <summary>
    /// Non-interactive integer lookup: an absent key returns defaultValue, and whichever value ends
    /// up being used is echoed after the label.
    /// </summary>
    private int GetOptIntParam(string key, string text, int defaultValue)
    {
        Console.Write(String.Format("{0} ({1}): ", key, text));
        int in_val = defaultValue;
        if (m_args.ContainsKey(key))
        {
            Int32.TryParse(m_args[key], out in_val);
        }
        Console.WriteLine(in_val.ToString());
        return in_val;
    }

    /// <summary>
    /// Formats bytes as upper-case two-digit hex separated by colons, so {0x0A, 0xFF, 0x01} becomes
    /// '0A:FF:01'. Both null and empty input give an empty string.
    /// </summary>
    private string BytesToHexString(byte[] data)
    {
        if (data == null)
        {
            return "";
        }
        string result = String.Empty;
        for (int i = 0; i < data.Length; i++)
        {
            // A non-empty result means at least one byte has already been written. The colon
            // therefore goes between bytes and never before the first.
            if (result != String.Empty)
            {
                result += ":";
            }
            result += String.Format("{0:X2}", data[i]);
        }
        return result;
    }

    /// <summary>
    /// Passes the raw file bytes straight to the library viewer; no parsing or format check happens
    /// on this side.
    /// </summary>
    public void ShowCertificate()
    {
        byte[] bytes = GetFileParamBytes("-in", "File with certificate");
        m_ctx.ShowCertificate(bytes);
    }

    /// <summary>
    /// This console program passes IntPtr.Zero for the handle argument here and in every other Ex
    /// call that takes one, including ControlEx.
    /// </summary>
    public void ShowCertificateEx()
    {
        byte[] bytes = GetFileParamBytes("-in", "File with certificate");
        m_ctx.ShowCertificateEx(IntPtr.Zero, bytes);
    }

    public void ShowCRL()
    {
        byte[] bytes = GetFileParamBytes("-in", "File with CRL");
        m_ctx.ShowCrl(bytes);
    }

    public void ShowCrlEx()
    {
        byte[] bytes = GetFileParamBytes("-in", "File with CRL");
        m_ctx.ShowCrlEx(IntPtr.Zero, bytes);
    }

    public void ShowRequestEx()
    {
        byte[] bytes = GetFileParamBytes("-in", "File with request");
        m_ctx.ShowRequestEx(IntPtr.Zero, bytes);
    }

    public void ShowRevocationEx()
    {
        byte[] bytes = GetFileParamBytes("-in", "File with revocation request");
        m_ctx.ShowRevocationEx(IntPtr.Zero, bytes);
    }

    /// <summary>
    /// Maps the -alg menu value to a hash OID string. A value of 1 or 2 selects the GOST R
    /// 34.11-2012 256-bit or 512-bit OID. Anything else, including a missing, unparsable or
    /// out-of-range value such as 7, falls through to the GOST R 34.11-94 OID. Without -alg in the
    /// map the method waits for a console line.
    /// </summary>
    public string GetHashAlgorithmOid()
    {
        Console.Write("-alg (Hash algorithm: 0 - 'GOST R 34.11-94', 1 - 'GOST R 34.11-2012 (256 bit)', 2 - 'GOST R 34.11-2012 (512 bit)'): ");
        string alg_string = String.Empty;
        if (m_args.ContainsKey("-alg"))
        {
            alg_string = m_args["-alg"];
            Console.WriteLine(alg_string);
        }
        else
        {
            alg_string = Console.ReadLine();
        }
        int alg_val = 0;
        Int32.TryParse(alg_string, out alg_val);
        if (alg_val == 1)
        {
            Console.WriteLine("GOST R 34.11-2012 (256 bit) - OID '1.2.643.7.1.1.2.2'");
            return "1.2.643.7.1.1.2.2";
        }
        else if (alg_val == 2)
        {
            Console.WriteLine("GOST R 34.11-2012 (512 bit) - OID '1.2.643.7.1.1.2.3'");
            return "1.2.643.7.1.1.2.3";
        }
        Console.WriteLine("GOST R 34.11-94 - OID '1.2.643.2.2.9'");
        return "1.2.643.2.2.9";
    }

    /// <summary>
    /// Reads the whole input into memory and hashes it in one library call. Prompts appear in the
    /// order -in, -alg, -out.
    /// </summary>
    public void BlkHashMem()
    {
        byte[] data = GetFileParamBytes("-in", "File to hash");
        string alg_oid = GetHashAlgorithmOid();
        string outPath = GetRequiredStrParam("-out", "Hash value file");
        byte[] hash = m_ctx.BlkHashMem(alg_oid, data);
        File.WriteAllBytes(outPath, hash);
    }

    /// <summary>
    /// Lets the library read the file by path instead of loading it here. Prompts come in the order
    /// -alg, -in, -out, unlike BlkHashMem.
    /// </summary>
    public void BlkHashFile()
    {
        string alg_oid = GetHashAlgorithmOid();
        string inPath = GetFileParamPath("-in", "File to hash");
        string outPath = GetRequiredStrParam("-out", "Hash value file");
        byte[] hash = m_ctx.BlkHashFile(alg_oid, inPath);
        File.WriteAllBytes(outPath, hash);
    }

    /// <summary>
    /// Hashes the file in -blksize chunks, passing each chunk to StreamHashMem with the same
    /// hashCtx for the whole file. Only the hash returned by the call made with bFinal true is
    /// written to the output.
    /// </summary>
    public void StrHashMem()
    {
        string alg_oid = GetHashAlgorithmOid();
        string inPath = GetFileParamPath("-in", "File to hash");
        string outPath = GetRequiredStrParam("-out", "Hash value file");
        int blksize = GetBlockSize();

        StreamHashCtx hashCtx = new StreamHashCtx(alg_oid);
        // FileShare.Read lets other readers keep the input open. The output file is created, or
        // truncated if it exists, before hashing starts.
        FileStream inStream = File.Open(
            inPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream outHashStream = File.Open(outPath, FileMode.Create);
        byte[] block = new byte[blksize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            // A short read marks the last chunk. With blksize 1024 and a 2500-byte file the reads
            // return 1024, 1024 and 452, so the third call is final. With a 2048-byte file the
            // third read returns 0 and the final call gets an empty block. Because blksize is at
            // least 1, a zero-byte read is always shorter than the buffer and ends the loop.
            bFinal = (len < block.Length);
            if (bFinal)
            {
                // Trims the buffer so the final call sees only the bytes actually read, not stale
                // data left over from the previous chunk.
                Array.Resize(ref block, len);
            }
            // Return values from non-final calls are ignored; only the final result is written.
            byte[] hash = m_ctx.StreamHashMem(hashCtx, block, bFinal);
            if (bFinal)
            {
                outHashStream.Write(hash, 0, hash.Length);
            }
        }
        inStream.Close();
        outHashStream.Close();
    }

    public void StrHashFile()
    {
        string alg_oid = GetHashAlgorithmOid();
        string inPath = GetFileParamPath("-in", "File to hash");
        string outPath = GetRequiredStrParam("-out", "Hash value file");
        byte[] hash = m_ctx.StreamHashFile(alg_oid, inPath);
        File.WriteAllBytes(outPath, hash);
    }

    /// <summary>
    /// Lets the user pick one of nine library wizards or commands by number and runs it with no
    /// input data. The same table drives both the prompt text and the lookup from number to
    /// command.
    /// </summary>
    public void ControlEx()
    {
        CmdCode[] codeTable = {
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdUpdate, code = 0, text = "Update CRLs" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdUpdateCritical, code = 1, text = "Update CRLs critical" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdSignBox, code = 2, text = "Sign Wizard" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdVerifyBox, code = 3, text = "Verify Wizard" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdXmlCreateBox, code = 4, text = "XML request Wizard" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdLocalBox, code = 5, text = "Profile Wizard" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdPrivateKeyBox, code = 6, text = "Private Key Wizard" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdCarrierSetPin, code = 7, text = "Carrier set PIN" },
            new CmdCode() { cmd = VcertObject.VcertCmd.kVcmdCarrierFormat, code = 8, text = "Carrier Format" },
        };
        string strCommands = String.Empty;
        foreach (CmdCode c in codeTable)
        {
            // A separator goes before every entry except the one with code 0, which relies on code
            // 0 being the first row. The prompt becomes '0 - Update CRLs, 1 - Update CRLs
            // critical, ...'.
            if (c.code != 0)
            {
                strCommands += ", ";
            }
            strCommands += String.Format("{0} - {1}", c.code, c.text);
        }
        // The range 0..8 matches the table's codes. Out-of-range or unparsable input collapses to
        // 0, which selects kVcmdUpdate.
        int key = GetRequiredIntParam("-ctrl", 
            strCommands, 0, 8);
        // This default would apply only if no row matched. GetRequiredIntParam limits the key to
        // 0..8, and every code in that range has a row, so the loop always finds one.
        VcertObject.VcertCmd cmd = VcertObject.VcertCmd.kVcmdUpdate;
        foreach (CmdCode c in codeTable)
        {
            if (c.code == key)
            {
                cmd = c.cmd;
                break;
            }
        }
        // No input data is passed; outData is examined only for the profile wizard.
        m_ctx.ControlEx(IntPtr.Zero, cmd, null, out var outData);
        if (cmd == VcertObject.VcertCmd.kVcmdLocalBox)
        {
            // The bytes returned for kVcmdLocalBox are decoded with Windows code page 1251 before
            // being printed as the selected profile.
            string profile = Encoding.GetEncoding(1251).GetString(outData);
            Console.WriteLine("Selected profile: " + profile);
        }
    }

    /// <summary>
    /// Builds a template certificate that carries only the subject, and asks the library for an XML
    /// request with the kXmlLocalBox flag. The -out label is shared with the hash commands, but the
    /// file receives the XML bytes.
    /// </summary>
    public void CreateXmlRequest()
    {
        string subject = GetRequiredStrParam("-subj", "Certificate subject");
        string outPath = GetRequiredStrParam("-out", "Hash value file");
        Validata.PKI.Certificate cert = new Validata.PKI.Certificate();
        cert.Subject = subject;
        byte[] xml;
        m_ctx.CreateXmlRequest(VcertObject.XmlRequestFlags.kXmlLocalBox, cert, out xml);
        File.WriteAllBytes(outPath, xml);
    }

    /// <summary>
    /// Collects certificates and CRLs from one folder and asks the library to build a PSE and a
    /// local store inside that same folder. Nothing is created unless the folder holds a .cer file
    /// whose path ends in work.cer and at least one .crl file.
    /// </summary>
    public void CreateCertStore()
    {
        string baseDir = GetDirParamPath("-in", "Folder with objects");
        string[] certFiles = Directory.GetFiles(baseDir, "*.cer");
        string[] crlFiles = Directory.GetFiles(baseDir, "*.crl");

        memblockCollection certs = new memblockCollection();
        memblockCollection crls = new memblockCollection();

        bool bFoundWorkCert = false;
        // The first path ending in work.cer is added first, so it is always element 0 of certs. A
        // name such as 'mywork.cer' also passes this test.
        foreach (string f in certFiles)
        {
            if (f.EndsWith("work.cer"))
            {
                bFoundWorkCert = true;
                certs.Add(File.ReadAllBytes(f));
                break;
            }
        }
        // Both checks run before any other file is read, so an unsuitable folder ends with a
        // message and no library call.
        if (!bFoundWorkCert)
        {
            Console.WriteLine("File 'work.cer' not found.");
            return;
        }
        if (crlFiles.Length == 0)
        {
            Console.WriteLine("No *.crl files found.");
            return;
        }
        // Adds the remaining certificates after the work certificate. A second file ending in
        // work.cer is added by neither loop.
        foreach (string f in certFiles)
        {
            if (!f.EndsWith("work.cer"))
            {
                certs.Add(File.ReadAllBytes(f));
            }
        }
        foreach (string f in crlFiles)
        {
            crls.Add(File.ReadAllBytes(f));
        }

        string uriPse = "pse://signed/" + baseDir + "\\local.pse";
        string uriStore = "file://" + baseDir + "\\local.gdbm";
        m_ctx.CreateCertificateStore(certs, crls, uriPse, uriStore, 0);
    }

    /// <summary>
    /// Registers a profile from just a name and a base directory. CreateProfileEx differs by
    /// building the PSE and store URIs itself and passing null for its extra argument.
    /// </summary>
    public void CreateProfile()
    {
        string baseDir = GetDirParamPath("-in", "Base directory");
        string name = GetRequiredStrParam("-name", "Profile name to create");
        m_ctx.CreateRegistryProfile(name, baseDir, VcertObject.ProfileFlags.kProfileDefault);
    }

    public void CreateProfileEx()
    {
        string baseDir = GetDirParamPath("-in", "Base directory");
        string name = GetRequiredStrParam("-name", "Profile name to create");
        string pse = "pse://signed/" + baseDir + "\\local.pse";
        string store = "file://" + baseDir + "\\local.gdbm";
        m_ctx.CreateRegistryProfileEx(name, pse, store, null, VcertObject.ProfileFlags.kProfileDefault);
    }

    public void QueryProfile()
    {
        // The range 0..int.MaxValue keeps the uint cast non-negative, and bad input becomes index
        // 0.
        uint index = (uint)GetRequiredIntParam("-index", "Profile index", 0, int.MaxValue);
        string name = m_ctx.QueryRegistryProfile(index);
        Console.WriteLine("Profile name: " + name);
    }

    public void QueryProfileEx()
    {
        uint index = (uint)GetRequiredIntParam("-index", "Profile index", 0, int.MaxValue);
        m_ctx.QueryRegistryProfileEx(out var name, out var pse, out var store, out var ldap, index);
        Console.WriteLine("Profile name: " + name);
        Console.WriteLine("Pse path....: " + pse);
        Console.WriteLine("Local store.: " + store);
        Console.WriteLine("LDAP........: " + ldap);
    }

    /// <summary>
    /// Export type 1 selects a revocation request, and anything else selects a certificate request.
    /// Only a certificate request gets GenKey2012_256 set, and ShowUI is set to true for both
    /// types.
    /// </summary>
    public void ExportMem()
    {
        int expType = GetRequiredIntParam("-exptype", "0 - 'Certificate request', 1 - 'Revocation request'", 0, 1);
        string outFile = GetRequiredStrParam("-out", "Export request file");
        ExportParameters.ExportObjectType objType = expType == 1 ?
            ExportParameters.ExportObjectType.kExportRevocation : 
            ExportParameters.ExportObjectType.kExportRequest;
        ExportParameters expParam = new ExportParameters(objType);
        expParam.ShowUI = true;
        if (objType == ExportParameters.ExportObjectType.kExportRequest)
        {
            expParam.GenKey2012_256 = true;
        }
        byte[] outData = m_ctx.ExportMemory(expParam);
        File.WriteAllBytes(outFile, outData);
    }

    /// <summary>
    /// Sets up the same parameters as ExportMem, but the library writes outFile itself instead of
    /// returning bytes.
    /// </summary>
    public void ExportFile()
    {
        int expType = GetRequiredIntParam("-exptype", "0 - 'Certificate request', 1 - 'Revocation request'", 0, 1);
        string outFile = GetRequiredStrParam("-out", "Export request file");
        ExportParameters.ExportObjectType objType = expType == 1 ?
            ExportParameters.ExportObjectType.kExportRevocation :
            ExportParameters.ExportObjectType.kExportRequest;
        ExportParameters expParam = new ExportParameters(objType);
        expParam.ShowUI = true;
        if (objType == ExportParameters.ExportObjectType.kExportRequest)
        {
            expParam.GenKey2012_256 = true;
        }
        m_ctx.ExportFile(expParam, outFile);
    }

    /// <summary>
    /// Takes no parameters from the command line; kExportKeysTokenOnly is the only input.
    /// </summary>
    public void ExportToSysStore()
    {
        m_ctx.ExportToSystemStore(VcertObject.ExportToStoreFlags.kExportKeysTokenOnly);
    }

    /// <summary>
    /// Turns the -imptype menu choice into an import object type, with the prompt text built from
    /// the same table. Out-of-range or unparsable input becomes 0, which maps to
    /// kImportCertificate.
    /// </summary>
    public ImportParameters.ImportObjectType GetImportType()
    {
        ImportTypeCode[] importCodes = {
            new ImportTypeCode() { type = ImportParameters.ImportObjectType.kImportCertificate, code = 0, text = "certificate" },
            new ImportTypeCode() { type = ImportParameters.ImportObjectType.kImportMyCertificate, code = 1, text = "my certificate" },
            new ImportTypeCode() { type = ImportParameters.ImportObjectType.kImportCrl, code = 2, text = "crl" },
            new ImportTypeCode() { type = ImportParameters.ImportObjectType.kImportUpdate, code = 3, text = "update" },
        };
        string strImportTypes = String.Empty;
        foreach (ImportTypeCode c in importCodes)
        {
            if (c.code != 0)
            {
                strImportTypes += ", ";
            }
            strImportTypes += String.Format("{0} - {1}", c.code, c.text);
        }
        int impType = GetRequiredIntParam("-imptype", strImportTypes, 0, 3);
        ImportParameters.ImportObjectType type = ImportParameters.ImportObjectType.kImportCertificate;
        foreach (ImportTypeCode c in importCodes)
        {
            if (c.code == impType)
            {
                type = c.type;
                break;
            }
        }
        return type;
    }

    /// <summary>
    /// ImportMem and ImportFile differ only in whether the library receives the file's bytes or its
    /// path. The import type is asked for before the file.
    /// </summary>
    public void ImportMem()
    {
        ImportParameters.ImportObjectType type = GetImportType();
        byte[] data = GetFileParamBytes("-in", "File to import");
        ImportParameters impParam = new ImportParameters(type);
        impParam.ShowUI = true;
        m_ctx.ImportMemory(impParam, data);
    }

    public void ImportFile()
    {
        ImportParameters.ImportObjectType type = GetImportType();
        string inFile = GetFileParamPath("-in", "File to import");
        ImportParameters impParam = new ImportParameters(type);
        impParam.ShowUI = true;
        m_ctx.ImportFile(impParam, inFile);
    }

    /// <summary>
    /// Prints the parsed certificate fields and joins the extended key usage and policy OIDs into
    /// comma-separated lists. Four standard X.509 extensions are decoded by OID: subject
    /// alternative name, basic constraints, authority key identifier and subject key identifier.
    /// All other extensions are skipped without output.
    /// </summary>
    public void ParseCert()
    {
        byte[] cert = GetFileParamBytes("-in", "File with certificate");
        Certificate certInfo = m_ctx.ParseCertificate(cert);
        Console.WriteLine("  Subject......: " + certInfo.Subject);
        Console.WriteLine("  Issuer.......: " + certInfo.Issuer);
        Console.WriteLine("  KeyId........: " + certInfo.KeyIdentifier);
        Console.WriteLine("  KeyNotBefore.: " + certInfo.NotBeforePrivate.ToString());
        Console.WriteLine("  KeyNotAfter..: " + certInfo.NotAfterPrivate.ToString());
        Console.WriteLine("  CertNotBefore: " + certInfo.NotBefore.ToString());
        Console.WriteLine("  CertNotAfter.: " + certInfo.NotAfter.ToString());
        // A separator is added only once the string is non-empty, so the result reads 'a, b', and
        // the field is empty when the certificate has no entries.
        string extKeyUsage = String.Empty;
        foreach (ExtendedKeyUsage eku in certInfo.ExtendedKeyUsage)
        {
            if (extKeyUsage != String.Empty)
            {
                extKeyUsage += ", ";
            }
            extKeyUsage += eku.Oid;
        }
        Console.WriteLine("  ExtKeyUsage..: " + extKeyUsage);
        string policies = String.Empty;
        foreach (Policy pol in certInfo.Policies)
        {
            if (policies != String.Empty)
            {
                policies += ", ";
            }
            policies += pol.Oid;
        }
        Console.WriteLine("  Policy.......: " + policies);
        foreach (Extension ext in certInfo.Extensions)
        {
            if (ext.Oid == "2.5.29.17")
            {
                Console.WriteLine("AltNameEx:");
                // The alternative-name extension value needs a library parse, and only its
                // other-name entries are printed.
                AltNameEx altNameEx = m_ctx.ParseAltnameEx(ext.Value);
                foreach (OtherName name in altNameEx.OtherNames)
                {
                    Console.WriteLine("  " + name.Oid + ": " + name.Name);
                }
            }
            else if (ext.Oid == "2.5.29.19")
            {
                BasicConstraintsEx bc = m_ctx.ParseBasicConstraintsEx(ext.Value);
                Console.WriteLine("BasicConstraintsEx:");
                // CA is numeric here: any positive value prints true, and zero or a negative value
                // prints false.
                Console.WriteLine("  CA.....: " + (bc.CA > 0 ? "true" : "false"));
                Console.WriteLine("  PathLen: " + bc.PathLen.ToString());
            }
            else if (ext.Oid == "2.5.29.35")
            {
                Console.WriteLine("Issuer key identifier:");
                // The authority key identifier value is parsed by the library to extract the key
                // ID. The subject key identifier below is printed as raw hex of the extension
                // value without parsing.
                byte[] keyId = m_ctx.ParseKeyIdentifierEx(ext.Value);
                Console.WriteLine("  Value: " + BytesToHexString(keyId));
            }
            else if (ext.Oid == "2.5.29.14")
            {
                Console.WriteLine("Subject key identifier:");
                Console.WriteLine("  Value: " + BytesToHexString(ext.Value));
            }
        }
    }

    /// <summary>
    /// Prints the CRL header and then each revoked entry, numbered from 1 with its serial number,
    /// reason and revocation time.
    /// </summary>
    public void ParseCrl()
    {
        byte[] crl = GetFileParamBytes("-in", "File with CRL");
        CRL crlInfo = m_ctx.ParseCrl(crl);
        Console.WriteLine("  Issuer.......: " + crlInfo.Issuer);
        Console.WriteLine("  Number.......: " + crlInfo.Number.ToString());
        Console.WriteLine("  LastUpdate...: " + crlInfo.LastUpdate.ToString());
        Console.WriteLine("  NextUpdate...: " + crlInfo.NextUpdate.ToString());
        Console.WriteLine("Revoked certificates:");
        for (int i = 0; i < crlInfo.RevCerts.Count; i++)
        {
            RevCert rc = crlInfo.RevCerts[i];
            Console.WriteLine("  [" + (i + 1).ToString() + "] ----------------------------------------------------");
            Console.WriteLine("  Serial.: " + rc.SerialNumber);
            Console.WriteLine("  Reason.: " + rc.Reason.ToString());
            Console.WriteLine("  RevTime: " + rc.RevTime.ToString());
        }
    }

    /// <summary>
    /// Uses default verification parameters and prints the subject of the certificate returned by
    /// VerifyCert in the success line.
    /// </summary>
    public void VerifyCert()
    {
        byte[] cert = GetFileParamBytes("-in", "File with certificate");
        CmsVerifyParameters verifyParam = new CmsVerifyParameters();
        Certificate verifiedCert = m_ctx.VerifyCert(verifyParam, cert);
        Console.WriteLine("Verify certificate (" +
            verifiedCert.Subject + ") succeeded.");
    }

    /// <summary>
    /// A false result prints nothing, so success shows only as the presence of the success line.
    /// </summary>
    public void VerifyCertPolicy()
    {
        byte[] cert = GetFileParamBytes("-in", "File with certificate");
        VerifyPolicyParameters verifyParam = new VerifyPolicyParameters();
        if (m_ctx.VerifyCertificatePolicy(verifyParam, cert))
        {
            Console.WriteLine("Verify certificate policy succeeded.");
        }
    }

    /// <summary>
    /// Same as VerifyCertPolicy except that kPolicyFlagCrl is set on the parameters and the input
    /// comes from a CRL file.
    /// </summary>
    public void VerifyCrlPolicy()
    {
        byte[] crl = GetFileParamBytes("-in", "File with CRL");
        VerifyPolicyParameters verifyParam = new VerifyPolicyParameters();
        verifyParam.Flags = VerifyPolicyParameters.VerifyPolicyFlags.kPolicyFlagCrl;
        if (m_ctx.VerifyCrlPolicy(verifyParam, crl))
        {
            Console.WriteLine("Verify CRL policy succeeded.");
        }
    }

    /// <summary>
    /// Hashes the file with the GOST R 34.11-2012 256-bit OID regardless of -alg, then signs only
    /// that hash value. VerifyHash hashes with the same fixed OID, so the two must be changed
    /// together if the algorithm changes.
    /// </summary>
    public void SignHash()
    {
        string inPath = GetFileParamPath("-in", "File to hash");
        string outPath = GetRequiredStrParam("-out", "File to write sign");
        byte[] hash = m_ctx.BlkHashFile("1.2.643.7.1.1.2.2", inPath);
        byte[] sign = m_ctx.SignHash(hash);
        File.WriteAllBytes(outPath, sign);
    }

    /// <summary>
    /// Recomputes the hash of -data with the fixed OID and checks it against the stored signature
    /// using the certificate in -signer. A false result prints nothing.
    /// </summary>
    public void VerifyHash()
    {
        byte[] sign = GetFileParamBytes("-in", "File with signed hash");
        string dataPath = GetFileParamPath("-data", "File to hash");
        byte[] cert = GetFileParamBytes("-signer", "File with signer certificate");
        byte[] hash = m_ctx.BlkHashFile("1.2.643.7.1.1.2.2", dataPath);
        if (m_ctx.VerifyHash(cert, hash, sign))
        {
            Console.WriteLine("Verify hash succeeded.");
        }
    }

    /// <summary>
    /// Searches by subject, setting kFindFlagSubject and placing the typed text on the template's
    /// Subject. Matches are numbered from 1 and shown with their subject and key identifier.
    /// </summary>
    public void FindCert()
    {
        string subject = GetRequiredStrParam("-psubj", "Partial subject");
        FindParameters fp = new FindParameters();
        fp.Flags = FindParameters.FindFlags.kFindFlagSubject;
        fp.Template.Subject = subject;
        CertificateCollection certs = m_ctx.FindCertificates(fp);
        for (int i = 0; i < certs.Count; i++)
        {
            Console.WriteLine(String.Format("certificate [{0}]: {1} ({2})", i + 1,
                certs[i].Subject, certs[i].KeyIdentifier));
        }
    }

    /// <summary>
    /// Fetches local-store certificates one at a time, passing the same ctx on every call, and a
    /// null return ends the loop. Each returned blob is parsed so that its subject and key
    /// identifier can be printed.
    /// </summary>
    public void EnumObjects()
    {
        EnumStoreCtx ctx = new EnumStoreCtx(EnumStoreCtx.EnumStoreFlag.kEnumStoreFlagLocalStore |
            EnumStoreCtx.EnumStoreFlag.kEnumStoreFlagCertificate);
        int number = 1;
        do
        {
            byte[] cert = m_ctx.EnumStoreObjects(ctx);
            if (cert == null)
            {
                break;
            }
            Certificate certInfo = m_ctx.ParseCertificate(cert);
            Console.WriteLine("certificate [" + number.ToString() + "]: " + certInfo.Subject +
                " (" + certInfo.KeyIdentifier + ")");
            number++;
        } while (true);
    }

    /// <summary>
    /// Same loop as EnumObjects, but kEnumStoreFlagOpenStore together with the -uri value selects
    /// the store that is walked.
    /// </summary>
    public void EnumObjectsEx()
    {
        string uri = GetRequiredStrParam("-uri", "Store uri");
        EnumStoreCtx ctx = new EnumStoreCtx(EnumStoreCtx.EnumStoreFlag.kEnumStoreFlagOpenStore |
            EnumStoreCtx.EnumStoreFlag.kEnumStoreFlagCertificate);
        int number = 1;
        do
        {
            byte[] cert = m_ctx.EnumStoreObjectsEx(ctx, uri);
            if (cert == null)
            {
                break;
            }
            Certificate certInfo = m_ctx.ParseCertificate(cert);
            Console.WriteLine("certificate [" + number.ToString() + "]: " + certInfo.Subject +
                " (" + certInfo.KeyIdentifier + ")");
            number++;
        } while (true);
    }

    /// <summary>
    /// Signs the whole file in memory with default CmsSignParameters and writes the attached
    /// signature to -out.
    /// </summary>
    public void BlkAttSignMem()
    {
        byte[] inData = GetFileParamBytes("-in", "File to sign");
        string outFile = GetRequiredStrParam("-out", "Sign result");
        CmsSignParameters signParam = new CmsSignParameters();
        byte[] signedData = m_ctx.CmsBlkAttSignMem(signParam, inData);
        File.WriteAllBytes(outFile, signedData);
    }

    public void BlkAttSignFile()
    {
        string inFile = GetFileParamPath("-in", "File to sign");
        string outFile = GetRequiredStrParam("-out", "Sign result");
        CmsSignParameters signParam = new CmsSignParameters();
        m_ctx.CmsBlkAttSignFile(signParam, inFile, outFile);
    }

    /// <summary>
    /// Signs the file in chunks, feeding each one to CmsStrAttSignMem with a single
    /// CmsStrAttSignCtx. Any non-null output after a chunk is appended to the result file at once,
    /// so the output follows call order.
    /// </summary>
    public void StrAttSignMem()
    {
        string inFile = GetFileParamPath("-in", "File to sign");
        string outFile = GetRequiredStrParam("-out", "Sign result");
        int blkSize = GetBlockSize();
        CmsStrAttSignCtx signCtx = new CmsStrAttSignCtx();
        FileStream inStream = File.Open(
            inFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream outStream = File.Open(outFile, FileMode.Create);
        // Shrinks the buffer for files shorter than one block, so a 300-byte file with blksize
        // 1024 uses a 300-byte buffer. An empty file gives a zero-length buffer.
        if (inStream.Length < blkSize)
        {
            blkSize = (int)inStream.Length;
        }
        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            // The len == 0 test is needed for the zero-length buffer: the read returns 0, and 0 <
            // 0 is false, so without it an empty file would never reach the final call. For the
            // 300-byte file the first read returns 300, which is not short. A second read of 0
            // then makes the final call with an empty block.
            bFinal = (len == 0 || len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            byte[] bout = m_ctx.CmsStrAttSignMem(signCtx, block, bFinal);
            if (bout != null)
            {
                outStream.Write(bout, 0, bout.Length);
            }
        }
        inStream.Close();
        outStream.Close();
    }

    public void StrAttSignFile()
    {
        string inFile = GetFileParamPath("-in", "File to sign");
        string outFile = GetRequiredStrParam("-out", "Sign result");
        CmsSignParameters signParam = new CmsSignParameters();
        m_ctx.CmsStrAttSignFile(signParam, inFile, outFile);
    }

    /// <summary>
    /// Block detached signing of -data. -in is optional: when given, its bytes are passed along
    /// with the data, otherwise null is passed. The result is written to -out.
    /// </summary>
    public void BlkDetSignMem()
    {
        byte[] inData = GetFileParamBytes("-data", "Data to sign");
        byte[] inSign = GetFileParamBytes("-in", "Input sign", true);
        string outFile = GetRequiredStrParam("-out", "Detached sign");
        CmsSignParameters signParam = new CmsSignParameters();
        byte[] signedData = m_ctx.CmsBlkDetSignMem(signParam, inData, inSign);
        File.WriteAllBytes(outFile, signedData);
    }

    public void BlkDetSignFile()
    {
        string inFile = GetFileParamPath("-data", "Data to sign");
        string inSign = GetFileParamPath("-in", "Input sign", true);
        string outFile = GetRequiredStrParam("-out", "Detached sign");
        CmsSignParameters signParam = new CmsSignParameters();
        m_ctx.CmsBlkDetSignFile(signParam, inFile, inSign, outFile);
    }

    /// <summary>
    /// Detached signing with the same chunk loop as StrAttSignMem. The optional existing signature
    /// from -in is stored on the context as icms before the first chunk, and is null when -in is
    /// absent.
    /// </summary>
    public void StrDetSignMem()
    {
        string inFile = GetFileParamPath("-data", "Data to sign");
        byte[] inSign = GetFileParamBytes("-in", "Input sign", true);
        string outFile = GetRequiredStrParam("-out", "Detached sign");
        int blkSize = GetBlockSize();
        CmsStrDetSignCtx signCtx = new CmsStrDetSignCtx();
        signCtx.icms = inSign;
        FileStream inStream = File.Open(
            inFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream outStream = File.Open(outFile, FileMode.Create);
        if (inStream.Length < blkSize)
        {
            blkSize = (int)inStream.Length;
        }
        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len == 0 || len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            byte[] bout = m_ctx.CmsStrDetSignMem(signCtx, block, bFinal);
            if (bout != null)
            {
                outStream.Write(bout, 0, bout.Length);
            }
        }
        inStream.Close();
        outStream.Close();
    }

    public void StrDetSignFile()
    {
        string inFile = GetFileParamPath("-data", "Data to sign");
        string inSign = GetFileParamPath("-in", "Input sign", true);
        string outFile = GetRequiredStrParam("-out", "Detached sign");
        CmsSignParameters signParam = new CmsSignParameters();
        m_ctx.CmsStrDetSignFile(signParam, inFile, inSign, outFile);
    }

    /// <summary>
    /// On success, lists each signature's signer subject and time, numbered from 1. On failure,
    /// lists each entry's description and raw status in hex, so a RawStatus of 255 prints as
    /// (0xFF). The ref parameter is only read.
    /// </summary>
    public void PrintVerifyResult(bool boolResult, ref VerifyResultCollection verifyResults)
    {
        if (boolResult)
        {
            Console.WriteLine("Verify sign succeeded.");
            for (int i = 0; i < verifyResults.Count; i++)
            {
                Console.WriteLine(String.Format("Sign [{0}]: {1} ({2})", i + 1,
                    verifyResults[i].SignerCertificate.Subject,
                    verifyResults[i].Time));
            }
        }
        else
        {
            Console.WriteLine("Verify sign failed:");
            for (int i = 0; i < verifyResults.Count; i++)
            {
                Console.WriteLine(String.Format("Sign [{0}]: {1} (0x{2:X})", i + 1,
                    verifyResults[i].Description, verifyResults[i].RawStatus));
            }
        }
    }

    /// <summary>
    /// A count of 0 keeps the default parameters. Any other value sets kVerifyDeleteSignFlag and
    /// stores the count in SignToDelete, so '-delsign 2' passes 2.
    /// </summary>
    private CmsVerifyParameters GetVerifyParams(int delSignCount)
    {
        CmsVerifyParameters verifyParam = new CmsVerifyParameters();
        if (delSignCount != 0)
        {
            verifyParam.Flags = CmsVerifyParameters.CmsVerifyFlags.kVerifyDeleteSignFlag;
            verifyParam.SignToDelete = delSignCount;
        }
        return verifyParam;
    }

    /// <summary>
    /// Verifies an attached signature held in memory and prints the outcome. The extracted content
    /// is written only when -out was supplied, and only after the results are printed.
    /// </summary>
    public void BlkAttVerifyMem()
    {
        byte[] sign = GetFileParamBytes("-in", "File with attached sign to verify");
        string dataPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        CmsVerifyParameters verifyParam = GetVerifyParams(delSignCount);
        byte[] outData = null;
        VerifyResultCollection verifyResults;
        bool bres = m_ctx.CmsBlkAttVerifyMem(verifyParam, sign, out outData, out verifyResults);
        PrintVerifyResult(bres, ref verifyResults);
        if (!String.IsNullOrEmpty(dataPath))
        {
            File.WriteAllBytes(dataPath, outData);
        }
    }

    /// <summary>
    /// In the file form an absent -out reaches the library as null, because GetOptStrParam returns
    /// null for it.
    /// </summary>
    public void BlkAttVerifyFile()
    {
        string signPath = GetFileParamPath("-in", "File with attached sign to verify");
        string dataPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        CmsVerifyParameters verifyParam = GetVerifyParams(delSignCount);
        VerifyResultCollection verifyResults;
        bool bres = m_ctx.CmsBlkAttVerifyFile(verifyParam, signPath, dataPath, out verifyResults);
        PrintVerifyResult(bres, ref verifyResults);
    }

    /// <summary>
    /// Verifies an attached signature in chunks through one context. Extracted content is appended
    /// to -out when it was given. The bres and verifyResults printed at the end come from the last,
    /// final call.
    /// </summary>
    public void StrAttVerifyMem()
    {
        string signPath = GetFileParamPath("-in", "File with attached sign to verify");
        string dataPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        int blkSize = GetBlockSize();
        byte[] outBytes = null;
        bool bres = false;
        VerifyResultCollection verifyResults = null;
        CmsStrAttVerifyCtx verifyCtx = new CmsStrAttVerifyCtx();
        verifyCtx.verifyParam = GetVerifyParams(delSignCount);
        FileStream inStream = File.Open(
            signPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // No output file is opened when -out is absent, so content returned during verification is
        // not kept.
        FileStream outStream = String.IsNullOrEmpty(dataPath) ?
            null : File.Open(dataPath, FileMode.Create);
        if (inStream.Length < blkSize)
        {
            blkSize = (int)inStream.Length;
        }
        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len == 0 || len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            bres = m_ctx.CmsStrAttVerifyMem(verifyCtx, block, bFinal, out outBytes, out verifyResults);
            if (outStream != null && outBytes != null)
            {
                outStream.Write(outBytes, 0, outBytes.Length);
            }
        }
        inStream.Close();
        if (outStream != null)
        {
            outStream.Close();
        }
        PrintVerifyResult(bres, ref verifyResults);
    }

    public void StrAttVerifyFile()
    {
        string signPath = GetFileParamPath("-in", "File with attached sign to verify");
        string dataPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        CmsVerifyParameters verifyParam = GetVerifyParams(delSignCount);
        VerifyResultCollection verifyResults;
        bool bres = m_ctx.CmsStrAttVerifyFile(verifyParam, signPath, dataPath, out verifyResults);
        PrintVerifyResult(bres, ref verifyResults);
    }

    /// <summary>
    /// Block detached verification with both the data and the signature in memory. -out is optional
    /// and receives outData only when given.
    /// </summary>
    public void BlkDetVerifyMem()
    {
        byte[] data = GetFileParamBytes("-data", "File with data");
        byte[] sign = GetFileParamBytes("-in", "File with detached sign to verify");
        string outPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        CmsVerifyParameters verifyParam = GetVerifyParams(delSignCount);
        byte[] outData = null;
        VerifyResultCollection verifyResults;
        bool bres = m_ctx.CmsBlkDetVerifyMem(verifyParam, data, sign, out outData, out verifyResults);
        PrintVerifyResult(bres, ref verifyResults);
        if (!String.IsNullOrEmpty(outPath))
        {
            File.WriteAllBytes(outPath, outData);
        }
    }

    public void BlkDetVerifyFile()
    {
        string dataPath = GetFileParamPath("-data", "File with data");
        string signPath = GetFileParamPath("-in", "File with detached sign to verify");
        string outPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        CmsVerifyParameters verifyParam = GetVerifyParams(delSignCount);
        VerifyResultCollection verifyResults;
        bool bres = m_ctx.CmsBlkDetVerifyFile(verifyParam, dataPath, signPath, outPath, out verifyResults);
        PrintVerifyResult(bres, ref verifyResults);
    }

    /// <summary>
    /// Only the data is read in chunks. The whole detached signature is loaded first and handed to
    /// the context's constructor, and the verify parameters are attached before the first chunk.
    /// </summary>
    public void StrDetVerifyMem()
    {
        string dataPath = GetFileParamPath("-data", "File with data");
        byte[] sign = GetFileParamBytes("-in", "File with detached sign to verify");
        string outPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        int blkSize = GetBlockSize();
        byte[] outBytes = null;
        bool bres = false;
        VerifyResultCollection verifyResults = null;
        CmsStrDetVerifyCtx verifyCtx = new CmsStrDetVerifyCtx(sign);
        verifyCtx.verifyParam = GetVerifyParams(delSignCount);
        FileStream inStream = File.Open(
            dataPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream outStream = String.IsNullOrEmpty(outPath) ?
            null : File.Open(outPath, FileMode.Create);
        if (inStream.Length < blkSize)
        {
            blkSize = (int)inStream.Length;
        }
        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len == 0 || len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            bres = m_ctx.CmsStrDetVerifyMem(verifyCtx, block, bFinal, out outBytes, out verifyResults);
            if (outStream != null && outBytes != null)
            {
                outStream.Write(outBytes, 0, outBytes.Length);
            }
        }
        inStream.Close();
        if (outStream != null)
        {
            outStream.Close();
        }
        PrintVerifyResult(bres, ref verifyResults);
    }

    public void StrDetVerifyFile()
    {
        string dataPath = GetFileParamPath("-data", "File with data");
        string signPath = GetFileParamPath("-in", "File with detached sign to verify");
        string outPath = GetOptStrParam("-out", "Output data");
        int delSignCount = GetOptIntParam("-delsign", "Number of signs to delete", 0);
        CmsVerifyParameters verifyParam = GetVerifyParams(delSignCount);
        VerifyResultCollection verifyResults;
        bool bres = m_ctx.CmsStrDetVerifyFile(verifyParam, dataPath, signPath, outPath, out verifyResults);
        PrintVerifyResult(bres, ref verifyResults);
    }

    /// <summary>
    /// Builds encryption parameters from switches: -1215mg, -1215gh and -1215mac each OR one flag
    /// onto the defaults, so they can be combined. The recipient comes from -reckeyid when present.
    /// Otherwise exactly one certificate must match kFindFlagMy, and its subject identifies the
    /// recipient.
    /// </summary>
    public CmsEncryptParameters GetEncryptParams()
    {
        CmsEncryptParameters encryptParam = new CmsEncryptParameters();
        encryptParam.Flags = CmsEncryptParameters.CmsEncryptFlags.DefaultFlags;
        if (m_args.ContainsKey("-1215mg"))
        {
            encryptParam.Flags |= CmsEncryptParameters.CmsEncryptFlags.Use1215_MG;
            Console.WriteLine("Encryption agorithm: GOST R 34 12 15MG");
        }
        if (m_args.ContainsKey("-1215gh"))
        {
            encryptParam.Flags |= CmsEncryptParameters.CmsEncryptFlags.Use1215_GH;
            Console.WriteLine("Encryption agorithm: GOST R 34 12 15GH");
        }
        if (m_args.ContainsKey("-1215mac"))
        {
            encryptParam.Flags |= CmsEncryptParameters.CmsEncryptFlags.Add1215_MAC;
            Console.WriteLine("Add OMAC attribute");
        }
        if (m_args.ContainsKey("-reckeyid"))
        {
            Certificate rec = new Certificate();
            // This recipient template carries only the key identifier taken from the command line.
            rec.KeyIdentifier = m_args["-reckeyid"];
            encryptParam.AddReceiver(rec);
            Console.WriteLine("Recipient key id: {0}", rec.KeyIdentifier);
        }
        else
        {
            FindParameters fp = new FindParameters();
            fp.Flags = FindParameters.FindFlags.kFindFlagMy;
            CertificateCollection result = m_ctx.FindCertificates(fp);
            // Both no match and several matches throw, so anyone with more than one personal
            // certificate must choose one through -reckeyid. This is not an ArgumentException, so
            // DoWork prints it with its full ToString.
            if (result.Count != 1)
            {
                throw new Exception("Find my certificate error (result.Count != 1).");
            }
            Certificate rec = new Certificate();
            rec.Subject = result[0].Subject;
            encryptParam.AddReceiver(rec);
        }
        return encryptParam;
    }

    /// <summary>
    /// Encrypts the whole file in memory into one result buffer. The recipient is resolved in
    /// GetEncryptParams after the -in and -out prompts.
    /// </summary>
    public void BlkEncryptMem()
    {
        byte[] inData = GetFileParamBytes("-in", "File to encrypt");
        string outFile = GetRequiredStrParam("-out", "Encrypted file");
        CmsEncryptParameters encryptParam = GetEncryptParams();
        byte[] encryptedData = m_ctx.CmsBlkEncryptMem(encryptParam, inData);
        File.WriteAllBytes(outFile, encryptedData);
    }

    public void BlkEncryptFile()
    {
        string inFile = GetFileParamPath("-in", "File to encrypt");
        string outFile = GetRequiredStrParam("-out", "Encrypted file");
        CmsEncryptParameters encryptParam = GetEncryptParams();
        m_ctx.CmsBlkEncryptFile(encryptParam, inFile, outFile);
    }

    /// <summary>
    /// Encrypts in chunks with the same loop as StrAttSignMem. The encryption parameters, including
    /// the recipient lookup, are fixed when the context is built, before the input file is opened.
    /// </summary>
    public void StrEncryptMem()
    {
        string inFile = GetFileParamPath("-in", "File to encrypt");
        string outFile = GetRequiredStrParam("-out", "Encrypted file");
        int blkSize = GetBlockSize();
        CmsStrEncryptCtx encryptCtx = new CmsStrEncryptCtx(GetEncryptParams());
        FileStream inStream = File.Open(
            inFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream outStream = File.Open(outFile, FileMode.Create);
        if (inStream.Length < blkSize)
        {
            blkSize = (int)inStream.Length;
        }
        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len == 0 || len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            byte[] bout = m_ctx.CmsStrEncryptMem(encryptCtx, block, bFinal);
            if (bout != null)
            {
                outStream.Write(bout, 0, bout.Length);
            }
        }
        inStream.Close();
        outStream.Close();
    }

    public void StrEncryptFile()
    {
        string inFile = GetFileParamPath("-in", "File to encrypt");
        string outFile = GetRequiredStrParam("-out", "Encrypted file");
        CmsEncryptParameters encryptParam = GetEncryptParams();
        m_ctx.CmsStrEncryptFile(encryptParam, inFile, outFile);
    }

    /// <summary>
    /// Decrypts with default CmsDecryptParameters; unlike the encrypt commands, no recipient is
    /// named.
    /// </summary>
    public void BlkDecryptMem()
    {
        byte[] inData = GetFileParamBytes("-in", "File to decrypt");
        string outFile = GetRequiredStrParam("-out", "Decrypted file");
        CmsDecryptParameters decryptParam = new CmsDecryptParameters();
        byte[] decryptedData = m_ctx.CmsBlkDecryptMem(decryptParam, inData);
        File.WriteAllBytes(outFile, decryptedData);
    }

    public void BlkDecryptFile()
    {
        string inFile = GetFileParamPath("-in", "File to decrypt");
        string outFile = GetRequiredStrParam("-out", "Decrypted file");
        CmsDecryptParameters decryptParam = new CmsDecryptParameters();
        m_ctx.CmsBlkDecryptFile(decryptParam, inFile, outFile);
    }

    /// <summary>
    /// Decrypts in chunks with the same loop. Each non-null piece of output is appended to -out as
    /// soon as it is returned.
    /// </summary>
    public void StrDecryptMem()
    {
        string inFile = GetFileParamPath("-in", "File to decrypt");
        string outFile = GetRequiredStrParam("-out", "Decrypted file");
        int blkSize = GetBlockSize();
        CmsStrDecryptCtx decryptCtx = new CmsStrDecryptCtx();
        FileStream inStream = File.Open(
            inFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream outStream = File.Open(outFile, FileMode.Create);
        if (inStream.Length < blkSize)
        {
            blkSize = (int)inStream.Length;
        }
        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len == 0 || len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            byte[] bout = m_ctx.CmsStrDecryptMem(decryptCtx, block, bFinal);
            if (bout != null)
            {
                outStream.Write(bout, 0, bout.Length);
            }
        }
        inStream.Close();
        outStream.Close();
    }

    public void StrDecryptFile()
    {
        string inFile = GetFileParamPath("-in", "File to decrypt");
        string outFile = GetRequiredStrParam("-out", "Decrypted file");
        CmsDecryptParameters decryptParam = new CmsDecryptParameters();
        m_ctx.CmsStrDecryptFile(decryptParam, inFile, outFile);
    }

    /// <summary>
    /// Combines a detached signature and its data into one attached signature using
    /// kSignAttachFlagNone. The prompt asks for the signature before the data.
    /// </summary>
    public void BlkSignAttachMem()
    {
        byte[] sign = GetFileParamBytes("-in", "Detached sign");
        byte[] data = GetFileParamBytes("-data", "File with data");
        string outPath = GetRequiredStrParam("-out", "Attached sign");
        byte[] asign = m_ctx.CmsBlkSignAttachMem(data, sign, VcertObject.SignAttachFlags.kSignAttachFlagNone);
        File.WriteAllBytes(outPath, asign);
    }

    public void BlkSignAttachFile()
    {
        string signPath = GetFileParamPath("-in", "Detached sign");
        string dataPath = GetFileParamPath("-data", "File with data");
        string outPath = GetRequiredStrParam("-out", "Attached sign");
        m_ctx.CmsBlkSignAttachFile(dataPath, signPath, outPath, VcertObject.SignAttachFlags.kSignAttachFlagNone);
    }

    /// <summary>
    /// Splits an attached signature into its content and a detached signature. Here -data names an
    /// output file, so it is not checked for existence; both outputs are created or overwritten.
    /// </summary>
    public void BlkSignDetachMem()
    {
        byte[] asign = GetFileParamBytes("-in", "File with attached sign");
        string dataPath = GetRequiredStrParam("-data", "Data without sign");
        string outPath = GetRequiredStrParam("-out", "File with detached sign");
        byte[] sign = null, data = null;
        m_ctx.CmsBlkSignDetachMem(asign, out data, out sign, VcertObject.SignDetachFlags.kSignDetachFlagNone);
        File.WriteAllBytes(outPath, sign);
        File.WriteAllBytes(dataPath, data);
    }

    public void BlkSignDetachFile()
    {
        string signPath = GetFileParamPath("-in", "File with attached sign");
        string dataPath = GetRequiredStrParam("-data", "Data without sign");
        string outPath = GetRequiredStrParam("-out", "File with detached sign");
        m_ctx.CmsBlkSignDetachFile(signPath, dataPath, outPath, VcertObject.SignDetachFlags.kSignDetachFlagNone);
    }

    /// <summary>
    /// Splits an attached signature in chunks. Each call can return content bytes, signature bytes
    /// or both, which are appended to the -data and -out files. Unlike the sign and encrypt loops
    /// the buffer is not shrunk for small files, so it stays at least 1 byte and the short-read
    /// test alone finds the end.
    /// </summary>
    public void StrSignDetachMem()
    {
        string inFilePath = GetFileParamPath("-in", "File with attached sign");
        string dataFilePath = GetRequiredStrParam("-data", "Data without sign");
        string outFilePath = GetRequiredStrParam("-out", "File with detached sign");
        int blkSize = GetBlockSize();
        CmsStrSignDetachCtx signCtx = new CmsStrSignDetachCtx();
        FileStream inStream = File.Open(
            inFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream dataStream = File.Open(dataFilePath, FileMode.Create);
        FileStream outStream = File.Open(outFilePath, FileMode.Create);

        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            // With blksize 1024 and a 300-byte file, the first read returns 300 and that first
            // call is already the final one.
            bFinal = (len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            byte[] bdata = null;
            byte[] bout = null;
            m_ctx.CmsStrSignDetachMem(signCtx, block, bFinal, out bdata, out bout);
            if (bdata != null)
            {
                dataStream.Write(bdata, 0, bdata.Length);
            }
            if (bout != null)
            {
                outStream.Write(bout, 0, bout.Length);
            }
        }
        inStream.Close();
        dataStream.Close();
        outStream.Close();
    }

    public void StrSignDetachFile()
    {
        string inFilePath = GetFileParamPath("-in", "File with attached sign");
        string dataFilePath = GetRequiredStrParam("-data", "Data without sign");
        string outFilePath = GetRequiredStrParam("-out", "File with detached sign");
        m_ctx.CmsStrSignDetachFile(inFilePath, dataFilePath, outFilePath, VcertObject.SignDetachFlags.kSignDetachFlagNone);
    }

    /// <summary>
    /// Prints a certificate identifier in whichever form it has: a subject key ID, or an issuer and
    /// serial number pair. This overload labels each line with an index and serves recipient lists.
    /// </summary>
    public void PrintCertId(CmsCertId certId, int index)
    {
        if (certId.Type == CmsCertIdType.kCertIdKeyId)
        {
            Console.WriteLine("  SubjectKeyId [" + index.ToString() + "]: " + certId.SubjectKeyId);
        }
        else
        {
            Console.WriteLine("  Issuer [" + index.ToString() + "]: " + certId.Issuer);
            Console.WriteLine("  Serial [" + index.ToString() + "]: " + certId.SerialNum);
        }
    }

    /// <summary>
    /// Unindexed variant, used for the signer ID inside each signer entry.
    /// </summary>
    public void PrintCertId(CmsCertId certId)
    {
        if (certId.Type == CmsCertIdType.kCertIdKeyId)
        {
            Console.WriteLine("  SubjectKeyId: " + certId.SubjectKeyId);
        }
        else
        {
            Console.WriteLine("  Issuer.....: " + certId.Issuer);
            Console.WriteLine("  Serial.....: " + certId.SerialNum);
        }
    }

    /// <summary>
    /// The caller supplies the index, starting at 1, and the signer's ID is printed by the
    /// unindexed PrintCertId.
    /// </summary>
    public void PrintSignerInfo(CmsSignerInfo signerInfo, int index)
    {
        Console.WriteLine("Signer [" + index.ToString() + "]:");
        Console.WriteLine("  SigningTime: " + signerInfo.SigningTime.ToString());
        Console.WriteLine("  DigestAlg..: " + signerInfo.DigestAlg);
        Console.WriteLine("  SignAlg....: " + signerInfo.SignatureAlg);
        PrintCertId(signerInfo.SignerId);
    }

    /// <summary>
    /// Prints the message type and flags. An encrypted message then shows its cipher algorithm,
    /// unprotected attributes and recipients, and a signed message shows its signers. Any other
    /// type stops after the flags. The ref parameter is only read.
    /// </summary>
    public void PrintMsgInfo(ref CmsMsgInfo msgInfo)
    {
        Console.Write("Message type: ");
        if (msgInfo.Type == CmsMsgInfoType.kMsgInfoCipher)
        {
            Console.WriteLine("encrypted CMS message");
        }
        else if (msgInfo.Type == CmsMsgInfoType.kMsgInfoSign)
        {
            Console.WriteLine("signed CMS message");
        }
        else
        {
            Console.WriteLine("undefined");
        }
        Console.Write("Message flag:");
        string strFlags = "";
        // Flags are tested bit by bit, so with both bits set the output is ' Ndef Detach', and
        // with neither it is ' undefined'.
        if ((msgInfo.Flags & VcertObject.MsgInfFlags.kMsgInfoFlagNdef) != 0)
        {
            strFlags += " Ndef";
        }
        if ((msgInfo.Flags & VcertObject.MsgInfFlags.kMsgInfoFlagDetach) != 0)
        {
            strFlags += " Detach";
        }
        if (strFlags == string.Empty)
        {
            strFlags = " undefined";
        }
        Console.WriteLine(strFlags);
        if (msgInfo.Type == CmsMsgInfoType.kMsgInfoCipher)
        {
            Console.WriteLine("Cipher algorithm: " + msgInfo.CipherAlg);
            // The *_num counts decide whether each section is printed, while the loops themselves
            // run over the array lengths.
            if (msgInfo.UnprotAttr_num > 0)
            {
                string strUnprotAttrs = string.Empty;
                foreach (string attr in msgInfo.UnprotAttrs)
                {
                    if (strUnprotAttrs != String.Empty)
                    {
                        strUnprotAttrs += ", ";
                    }
                    strUnprotAttrs += attr;
                }
                Console.WriteLine("unprot attributes: " + strUnprotAttrs);
            }
            if (msgInfo.Recipient_num > 0)
            {
                Console.WriteLine("Recipients:");
                for (int i = 0; i < msgInfo.Recipients.Length; i++)
                {
                    PrintCertId(msgInfo.Recipients[i].RecipientId, i + 1);
                }
            }
        }
        if (msgInfo.Type == CmsMsgInfoType.kMsgInfoSign)
        {
            if (msgInfo.Signer_num > 0)
            {
                Console.WriteLine("Signers:");
                for (int i = 0; i < msgInfo.Signers.Length; i++)
                {
                    PrintSignerInfo(msgInfo.Signers[i], i + 1);
                }
            }
        }
    }

    public void BlkMsgInfMem()
    {
        byte[] data = GetFileParamBytes("-in", "File with data");
        CmsMsgInfo msgInfo = m_ctx.CmsBlkMsgInfMem(data, VcertObject.MsgInfFlags.kMsgInfoFlagNone);
        PrintMsgInfo(ref msgInfo);
    }

    public void BlkMsgInfFile()
    {
        string filePath = GetFileParamPath("-in", "File with data");
        CmsMsgInfo msgInfo = m_ctx.CmsBlkMsgInfFile(filePath, VcertObject.MsgInfFlags.kMsgInfoFlagNone);
        PrintMsgInfo(ref msgInfo);
    }

    /// <summary>
    /// Feeds the file through one message-info context. Only the final call's return value is kept,
    /// and the earlier calls just supply data.
    /// </summary>
    public void StrMsgInfMem()
    {
        string filePath = GetFileParamPath("-in", "File with data");
        int blkSize = GetBlockSize();
        CmsMsgInfo msgInfo = null;
        CmsStrMsgInfoCtx msgInfoCtx = new CmsStrMsgInfoCtx();
        FileStream inStream = File.Open(
             filePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len < block.Length);
            // The buffer is trimmed only for the final chunk, which is also the only call whose
            // return value is stored.
            if (!bFinal)
            {
                m_ctx.CmsStrMsgInfMem(msgInfoCtx, block, bFinal);
            }
            else
            {
                Array.Resize(ref block, len);
                msgInfo = m_ctx.CmsStrMsgInfMem(msgInfoCtx, block, bFinal);
            }
        }
        inStream.Close();
        PrintMsgInfo(ref msgInfo);
    }

    public void StrMsgInfFile()
    {
        string filePath = GetFileParamPath("-in", "File with data");
        CmsMsgInfo msgInfo = m_ctx.CmsStrMsgInfFile(filePath, VcertObject.MsgInfFlags.kMsgInfoFlagNone);
        PrintMsgInfo(ref msgInfo);
    }

    /// <summary>
    /// Creates a timestamp request for the signature in -in with kRequestCert and kRequestNoNonce
    /// set, the same flags as TspBlkRequestFile, and writes it to -out.
    /// </summary>
    public void TspBlkRequestMem()
    {
        byte[] cms = GetFileParamBytes("-in", "File with sign for timestamp request");
        string reqPath = GetRequiredStrParam("-out", "Timestamp request");
        TspRequestParameters tspReq = new TspRequestParameters();
        tspReq.Flags = TspRequestParameters.TspRequestFlags.kRequestCert | TspRequestParameters.TspRequestFlags.kRequestNoNonce;
        byte[] request = m_ctx.TspBlkRequestFromCmsMem(tspReq, cms);
        File.WriteAllBytes(reqPath, request);
    }

    public void TspBlkRequestFile()
    {
        string cmsPath = GetFileParamPath("-in", "File with sign for timestamp request");
        string reqPath = GetRequiredStrParam("-out", "Timestamp request");
        TspRequestParameters tspReq = new TspRequestParameters();
        tspReq.Flags = TspRequestParameters.TspRequestFlags.kRequestCert | TspRequestParameters.TspRequestFlags.kRequestNoNonce;
        byte[] request = m_ctx.TspBlkRequestFromCmsFile(tspReq, cmsPath);
        File.WriteAllBytes(reqPath, request);
    }

    /// <summary>
    /// Builds a timestamp response to the stored request with kResponseAddCert set and writes it to
    /// -out.
    /// </summary>
    public void TspSignResponse()
    {
        byte[] tspReq = GetFileParamBytes("-in", "File with timestamp request");
        string respPath = GetRequiredStrParam("-out", "Timestamp response");
        TspResponseParameters tspParams = new TspResponseParameters();
        tspParams.Flags = TspResponseParameters.TspResponseFlags.kResponseAddCert;
        byte[] tspResp = m_ctx.TspSignResponse(tspParams, tspReq);
        File.WriteAllBytes(respPath, tspResp);
    }

    /// <summary>
    /// The time is always printed, and the certificate subject only when a certificate came back.
    /// </summary>
    public void PrintTspVerifyResult(ref TspVerifyResult tspVfyResult)
    {
        Console.WriteLine("Timestamp verify result:");
        Console.WriteLine("  time: " + tspVfyResult.time.ToString());
        if (tspVfyResult.cert != null)
        {
            Console.WriteLine("  cert: " + tspVfyResult.cert.Subject);
        }
    }

    public void TspVerifyResponse()
    {
        byte[] tspResp = GetFileParamBytes("-in", "File with timestamp response");
        TspVerifyParameters tspVerifyParams = new TspVerifyParameters();
        TspVerifyResult tspVfyResult = m_ctx.TspVerifyResponse(tspVerifyParams, tspResp);
        PrintTspVerifyResult(ref tspVfyResult);
    }

    /// <summary>
    /// Sends a timestamp request for the signature to the server at -url and writes the library's
    /// result. Only kRequestCert is set, so kRequestNoNonce is absent, unlike the offline request
    /// commands.
    /// </summary>
    public void TspBlkUrlStampMem()
    {
        byte[] cms = GetFileParamBytes("-in", "File with sign for timestamp");
        string url = GetRequiredStrParam("-url", "TSP server URL");
        string outPath = GetRequiredStrParam("-out", "File with timestamp");
        TspRequestParameters tspReq = new TspRequestParameters();
        tspReq.Flags = TspRequestParameters.TspRequestFlags.kRequestCert;
        byte[] tsp = m_ctx.TspBlkUrlStampCmsMem(tspReq, url, cms);
        File.WriteAllBytes(outPath, tsp);
    }

    public void TspBlkUrlStampFile()
    {
        string cmsPath = GetFileParamPath("-in", "File with sign for timestamp");
        string url = GetRequiredStrParam("-url", "TSP server URL");
        string outPath = GetRequiredStrParam("-out", "File with timestamp");
        TspRequestParameters tspReq = new TspRequestParameters();
        tspReq.Flags = TspRequestParameters.TspRequestFlags.kRequestCert;
        m_ctx.TspBlkUrlStampCmsFile(tspReq, url, cmsPath, outPath);
    }

    public void TspBlkVerifyMem()
    {
        byte[] tsp = GetFileParamBytes("-in", "File with timestamp to verify");
        TspVerifyParameters tspVerifyParams = new TspVerifyParameters();
        TspVerifyResult tspVfyResult = m_ctx.TspBlkVerifyCmsMem(tspVerifyParams, tsp);
        PrintTspVerifyResult(ref tspVfyResult);
    }

    public void TspBlkVerifyFile()
    {
        string tspPath = GetFileParamPath("-in", "File with timestamp to verify");
        TspVerifyParameters tspVerifyParams = new TspVerifyParameters();
        TspVerifyResult tspVfyResult = m_ctx.TspBlkVerifyCmsFile(tspVerifyParams, tspPath);
        PrintTspVerifyResult(ref tspVfyResult);
    }

    /// <summary>
    /// The server URL is fixed when the context is created. Any non-null output after a chunk is
    /// appended to -out, and the last chunk is found by a short read.
    /// </summary>
    public void TspStrUrlStampMem()
    {
        string inFile = GetFileParamPath("-in", "File with sign for timestamp");
        string url = GetRequiredStrParam("-url", "TSP server URL");
        string outPath = GetRequiredStrParam("-out", "File with timestamp");
        int blkSize = GetBlockSize();
        CmsStrUrlStampMemCtx tspCtx = new CmsStrUrlStampMemCtx(url);
        FileStream inStream = File.Open(
            inFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        FileStream outStream = File.Open(outPath, FileMode.Create);

        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len < block.Length);
            if (bFinal)
            {
                Array.Resize(ref block, len);
            }
            byte[] tsp = m_ctx.TspStrUrlStampCmsMem(tspCtx, block, bFinal);
            if (tsp != null)
            {
                outStream.Write(tsp, 0, tsp.Length);
            }
        }
        inStream.Close();
        outStream.Close();
    }

    public void TspStrUrlStampFile()
    {
        string cmsPath = GetFileParamPath("-in", "File with sign for timestamp");
        string url = GetRequiredStrParam("-url", "TSP server URL");
        string outPath = GetRequiredStrParam("-out", "File with timestamp");
        TspRequestParameters tspReq = new TspRequestParameters();
        tspReq.Flags = TspRequestParameters.TspRequestFlags.kRequestCert;
        m_ctx.TspStrUrlStampCmsFile(tspReq, url, cmsPath, outPath);
    }

    /// <summary>
    /// Verifies a timestamped signature in chunks through one context; only the final call's result
    /// is printed.
    /// </summary>
    public void TspStrVerifyMem()
    {
        string tspFilePath = GetFileParamPath("-in", "File with timestamp to verify");
        int blkSize = GetBlockSize();
        TspVerifyResult vfyResult = null;
        CmsStrTspVerifyMemCtx tspVfyCtx = new CmsStrTspVerifyMemCtx();
        FileStream inStream = File.Open(
            tspFilePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        byte[] block = new byte[blkSize];
        bool bFinal = false;
        while (!bFinal)
        {
            int len = inStream.Read(block, 0, block.Length);
            bFinal = (len < block.Length);
            if (!bFinal)
            {
                m_ctx.TspStrVerifyCmsMem(tspVfyCtx, block, bFinal);
            }
            else
            {
                Array.Resize(ref block, len);
                vfyResult = m_ctx.TspStrVerifyCmsMem(tspVfyCtx, block, bFinal);
            }
        }
        inStream.Close();
        PrintTspVerifyResult(ref vfyResult);
    }

    public void TspStrVerifyFile()
    {
        string tspPath = GetFileParamPath("-in", "File with timestamp to verify");
        TspVerifyParameters tspVerifyParams = new TspVerifyParameters();
        TspVerifyResult tspVfyResult = m_ctx.TspStrVerifyCmsFile(tspVerifyParams, tspPath);
        PrintTspVerifyResult(ref tspVfyResult);
    }

    /// <summary>
    /// Builds an OCSP request for the certificate in -in with default parameters and writes it to
    /// -out.
    /// </summary>
    public void OcspCreateRequest()
    {
        byte[] cert = GetFileParamBytes("-in", "File with certificate for ocsp request");
        string reqFile = GetRequiredStrParam("-out", "Ocsp request");
        OcspRequestParameters ocspParams = new OcspRequestParameters();
        byte[] request = m_ctx.OcspCreateRequest(ocspParams, cert);
        File.WriteAllBytes(reqFile, request);
    }

    public void OcspSignResponse()
    {
        byte[] req = GetFileParamBytes("-in", "File with ocsp request");
        string respFile = GetRequiredStrParam("-out", "Ocsp response");
        OcspResponseParameters ocspParams = new OcspResponseParameters();
        byte[] response = m_ctx.OcspSignResponse(ocspParams, req);
        File.WriteAllBytes(respFile, response);
    }

    /// <summary>
    /// Prints the status, update times and responder certificate subject. Revocation time and
    /// reason are printed only when revTime is later than the DateTime built here, so a default
    /// DateTime value prints no revocation lines.
    /// </summary>
    public void PrintOcspVerifyResult(ref OcspVerifyResult ocspVfyRes)
    {
        Console.WriteLine("Ocsp verify result:");
        Console.WriteLine("  status.....: " + ocspVfyRes.status.ToString());
        Console.WriteLine("  this update: " + ocspVfyRes.thisUpdate.ToString());
        Console.WriteLine("  next update: " + ocspVfyRes.nextUpdate.ToString());
        Console.WriteLine("  ocsp cert..: " + ocspVfyRes.cert.Subject);
        if (ocspVfyRes.revTime > new DateTime(1970, 1, 1))
        {
            Console.WriteLine("  revoke date: " + ocspVfyRes.revTime.ToString());
            Console.WriteLine("  reason code: " + ocspVfyRes.reason.ToString());
        }
    }

    public void OcspVerifyResponse()
    {
        byte[] resp = GetFileParamBytes("-in", "File with ocsp response");
        OcspVerifyParameters ocspVerifyParams = new OcspVerifyParameters();
        OcspVerifyResult ocspVfyRes = m_ctx.OcspVerifyResponse(ocspVerifyParams, resp);
        PrintOcspVerifyResult(ref ocspVfyRes);
    }

    /// <summary>
    /// Fetches a response for the certificate from -url, then verifies it with default parameters
    /// and prints it the same way as OcspVerifyResponse.
    /// </summary>
    public void OcspUrlObtainResp()
    {
        byte[] cert = GetFileParamBytes("-in", "File with certificate for ocsp request");
        string url = GetRequiredStrParam("-url", "OCSP server URL");
        OcspRequestParameters ocspParams = new OcspRequestParameters();
        byte[] resp = m_ctx.OcspUrlObtainResponse(ocspParams, url, cert);
        OcspVerifyParameters ocspVerifyParams = new OcspVerifyParameters();
        OcspVerifyResult ocspVfyRes = m_ctx.OcspVerifyResponse(ocspVerifyParams, resp);
        PrintOcspVerifyResult(ref ocspVfyRes);
    }

    /// <summary>
    /// Resolves the host name and tries its IPv4 addresses in the order DNS returns them, returning
    /// the first socket that connects. Addresses of other families are skipped, and null is
    /// returned when none qualifies.
    /// </summary>
    private Socket ConnectSocket(string server, int port)
    {
        IPAddress[] addrList = Dns.GetHostEntry(server).AddressList;
        foreach (IPAddress address in addrList)
        {
            IPEndPoint endPoint = new IPEndPoint(address, port);
            if (endPoint.AddressFamily == AddressFamily.InterNetwork)
            {
                Socket sock = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                sock.Connect(endPoint);
                if (sock.Connected)
                {
                    return sock;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Runs the client handshake as a loop. The bytes last received, or null on the first turn, go
    /// to Handshake, and any bytes it returns are sent. The loop stops once Complete returns true;
    /// otherwise it blocks for the next server reply and feeds that in on the next turn.
    /// </summary>
    public void MakeTlsHandshake(ref TlsSessionCtx tlsSession, ref Socket sendSocket)
    {
        byte[] request = null;
        byte[] dataToSend = null;
        while (true)
        {
            dataToSend = tlsSession.Handshake(request);
            if (dataToSend != null)
            {
                sendSocket.Send(dataToSend);
            }
            if (tlsSession.Complete())
            {
                Console.WriteLine("TLS handshake completed.");
                break;
            }
            // Each turn takes up to 10240 bytes in one Receive, trimmed to the length actually
            // read so that Handshake sees no trailing zero bytes.
            byte[] response = new byte[10240];
            int respLen = sendSocket.Receive(response);
            Array.Resize(ref response, respLen);
            request = response;
        }
    }

    /// <summary>
    /// Connects to -url on port 443, completes the handshake and prints the subject of the server
    /// certificate. It then sends one HTTP/1.0 GET for '/', encrypted through tlsSession.Write, and
    /// prints the text decrypted from one receive of up to 1024 bytes.
    /// </summary>
    public void TlsSession()
    {
        string serverAddr = GetRequiredStrParam("-url", "Server address");
        Socket socket = ConnectSocket(serverAddr, 443);
        TlsSessionCtx tlsSession = m_ctx.TlsSessionCreate(null, VcertObject.TlsFlags.kTlsFlagClient);
        MakeTlsHandshake(ref tlsSession, ref socket);
        byte[] cert = tlsSession.Query(TlsSessionCtx.TlsQueryType.kTlsQueryPeerCert);
        Certificate certInfo = m_ctx.ParseCertificate(cert);
        Console.WriteLine("Server certificate: " + certInfo.Subject);

        // The empty line after the headers marks the end of the request, as HTTP requires.
        string strData = "GET / HTTP/1.0\r\n" + "User-Agent: TestWebClient\r\n" +
            "Accept:*/*\r\n" + "\r\n";
        byte[] reqData = Encoding.ASCII.GetBytes(strData);
        byte[] reqTlsData = tlsSession.Write(reqData);
        socket.Send(reqTlsData);

        byte[] response = new byte[1024];
        int respLen = socket.Receive(response);
        Array.Resize(ref response, respLen);
        byte[] respData = tlsSession.Read(response);
        string serverData = Encoding.ASCII.GetString(respData, 0, respData.Length);
        Console.WriteLine("Received response:");
        Console.WriteLine(serverData);
    }

    /// <summary>
    /// The library encodes the raw file bytes, and the resulting bytes are written unchanged;
    /// FromBase64 mirrors this in the other direction.
    /// </summary>
    public void ToBase64()
    {
        byte[] inBytes = GetFileParamBytes("-in", "File to encode");
        string outFile = GetRequiredStrParam("-out", "File to write encoded data");
        byte[] outBytes = m_ctx.ToBase64(inBytes);
        File.WriteAllBytes(outFile, outBytes);
    }

    public void FromBase64()
    {
        byte[] inBytes = GetFileParamBytes("-in", "File to decode");
        string outFile = GetRequiredStrParam("-out", "File to write decoded data");
        byte[] outBytes = m_ctx.FromBase64(inBytes);
        File.WriteAllBytes(outFile, outBytes);
    }

    /// <summary>
    /// The number of random bytes comes from -blksize, so it is 1024 unless a positive value is
    /// given.
    /// </summary>
    public void GetRandom()
    {
        int blkSize = GetBlockSize();
        string outFile = GetRequiredStrParam("-out", "File to write random data");
        byte[] buff = new byte[blkSize];
        m_ctx.GetRandom(buff);
        File.WriteAllBytes(outFile, buff);
    }

    /// <summary>
    /// Picks one benchmark from the switches in a fixed order: -sign, then -verify, -encrypt,
    /// -decrypt and -hash. -detached affects only -sign and -verify. With none of these switches
    /// nothing runs, and DoWork still prints 'All done'.
    /// </summary>
    public void Speed()
    {
        if (m_args.ContainsKey("-sign"))
        {
            if (m_args.ContainsKey("-detached"))
            {
                DetachedSignSpeed();
            }
            else
            {
                AttachedSignSpeed();
            }
        }
        else if (m_args.ContainsKey("-verify"))
        {
            if (m_args.ContainsKey("-detached"))
            {
                DetachedVerifySpeed();
            }
            else
            {
                AttachedVerifySpeed();
            }
        }
        else if (m_args.ContainsKey("-encrypt"))
        {
            EncryptSpeed();
        }
        else if (m_args.ContainsKey("-decrypt"))
        {
            DecryptSpeed();
        }
        else if (m_args.ContainsKey("-hash"))
        {
            HashSpeed();
        }
    }

    /// <summary>
    /// Ticks are 100-nanosecond units. For example, sumTicks of 20,000,000 is 2 s. With repeat 10
    /// and dataSize 102,400 (100 KB), that prints 5 op./sec and (10 * 100) / 2 = 500 Kb./sec.
    /// </summary>
    public void PrintSpeedResult(string operation, long sumTicks, int repeat, long dataSize)
    {
        double seconds = new System.TimeSpan(sumTicks).TotalSeconds;
        double kbytes = dataSize / 1024.0;
        Console.WriteLine(String.Format("[{0}] {1}: {2:0.###} sec. ; {3:0.###} op./sec ; {4:0.###} Kb./sec.",
            m_threadIndex + 1, operation, seconds, repeat / seconds, (repeat * kbytes) / seconds));
    }

    /// <summary>
    /// Only the library call in each repetition is timed; creating the stream context falls outside
    /// the measured span. In stream mode the whole file is passed as one final chunk.
    /// </summary>
    public void HashSpeed()
    {
        byte[] file = GetFileParamBytes("-in", "File to sign");
        string alg_oid = GetHashAlgorithmOid();
        bool bstream = m_args.ContainsKey("-stream");
        int repeat = GetRepeatCount();
        long sumTicks = 0;
        string strOp;
        for (int i = 0; i < repeat; i++)
        {
            if (bstream)
            {
                StreamHashCtx hashCtx = new StreamHashCtx(alg_oid);
                long sTicks = DateTime.Now.Ticks;
                m_ctx.StreamHashMem(hashCtx, file, true);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
            else
            {
                long sTicks = DateTime.Now.Ticks;
                m_ctx.BlkHashMem(alg_oid, file);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
        }
        strOp = String.Format("{0} hash calculation",
            bstream ? "Stream" : "Block");
        PrintSpeedResult(strOp, sumTicks, repeat, file.Length);
    }

    /// <summary>
    /// Stream mode passes the whole file as one non-final chunk and then a null final chunk, both
    /// inside the timed span. Block mode times one CmsBlkAttSignMem call.
    /// </summary>
    public void AttachedSignSpeed()
    {
        byte[] file = GetFileParamBytes("-in", "File to sign");
        bool bstream = m_args.ContainsKey("-stream");
        int repeat = GetRepeatCount();
        long sumTicks = 0;
        string strOp;
        for (int i = 0; i < repeat; i++)
        {
            if (bstream)
            {
                CmsStrAttSignCtx signCtx = new CmsStrAttSignCtx();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsStrAttSignMem(signCtx, file, false);
                m_ctx.CmsStrAttSignMem(signCtx, null, true);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
            else
            {
                CmsSignParameters signParam = new CmsSignParameters();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsBlkAttSignMem(signParam, file);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
        }
        strOp = String.Format("{0} attached signing", 
            bstream ? "Stream" : "Block");
        PrintSpeedResult(strOp, sumTicks, repeat, file.Length);
    }

    /// <summary>
    /// The stream sequence is three timed calls: null non-final, the whole file non-final, then
    /// null final.
    /// </summary>
    public void DetachedSignSpeed()
    {
        byte[] file = GetFileParamBytes("-in", "File to sign");
        bool bstream = m_args.ContainsKey("-stream");
        int repeat = GetRepeatCount();
        long sumTicks = 0;
        string strOp;
        for (int i = 0; i < repeat; i++)
        {
            if (bstream)
            {
                CmsStrDetSignCtx signCtx = new CmsStrDetSignCtx();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsStrDetSignMem(signCtx, null, false);
                m_ctx.CmsStrDetSignMem(signCtx, file, false);
                m_ctx.CmsStrDetSignMem(signCtx, null, true);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
            else
            {
                CmsSignParameters signParam = new CmsSignParameters();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsBlkDetSignMem(signParam, file, null);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
        }
        strOp = String.Format("{0} detached signing",
            bstream ? "Stream" : "Block");
        PrintSpeedResult(strOp, sumTicks, repeat, file.Length);
    }

    /// <summary>
    /// The same signed bytes are verified on every repetition, and the results are thrown away.
    /// </summary>
    public void AttachedVerifySpeed()
    {
        byte[] sign = GetFileParamBytes("-in", "Signed file to verify");
        bool bstream = m_args.ContainsKey("-stream");
        int repeat = GetRepeatCount();
        byte[] outBytes = null;
        VerifyResultCollection vfyResults = null;
        long sumTicks = 0;
        string strOp;
        for (int i = 0; i < repeat; i++)
        {
            if (bstream)
            {
                CmsStrAttVerifyCtx vfyCtx = new CmsStrAttVerifyCtx();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsStrAttVerifyMem(vfyCtx, sign, false, out outBytes, out vfyResults);
                m_ctx.CmsStrAttVerifyMem(vfyCtx, null, true, out outBytes, out vfyResults);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
            else
            {
                CmsVerifyParameters vfyParam = new CmsVerifyParameters();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsBlkAttVerifyMem(vfyParam, sign, out outBytes, out vfyResults);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
        }
        strOp = String.Format("{0} attached signature verification",
            bstream ? "Stream" : "Block");
        PrintSpeedResult(strOp, sumTicks, repeat, sign.Length);
    }

    /// <summary>
    /// Throughput is computed from the data size, not the signature size.
    /// </summary>
    public void DetachedVerifySpeed()
    {
        byte[] signFile = GetFileParamBytes("-in", "Detached sign file");
        byte[] dataFile = GetFileParamBytes("-data", "Data file");
        bool bstream = m_args.ContainsKey("-stream");
        int repeat = GetRepeatCount();
        byte[] outBytes = null;
        VerifyResultCollection vfyResults = null;
        long sumTicks = 0;
        string strOp;
        for (int i = 0; i < repeat; i++)
        {
            if (bstream)
            {
                CmsStrDetVerifyCtx vfyCtx = new CmsStrDetVerifyCtx(signFile);
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsStrDetVerifyMem(vfyCtx, dataFile, false, out outBytes, out vfyResults);
                m_ctx.CmsStrDetVerifyMem(vfyCtx, null, true, out outBytes, out vfyResults);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
            else
            {
                CmsVerifyParameters vfyParam = new CmsVerifyParameters();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsBlkDetVerifyMem(vfyParam, dataFile, signFile, out outBytes, out vfyResults);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
        }
        strOp = String.Format("{0} detached signature verification",
            bstream ? "Stream" : "Block");
        PrintSpeedResult(strOp, sumTicks, repeat, dataFile.Length);
    }

    /// <summary>
    /// GetEncryptParams runs once before the loop, so the recipient lookup is not timed and both
    /// modes share the same parameters.
    /// </summary>
    public void EncryptSpeed()
    {
        byte[] fileBytes = GetFileParamBytes("-in", "File to encrypt");
        bool bstream = m_args.ContainsKey("-stream");
        int repeat = GetRepeatCount();
        CmsEncryptParameters encryptParam = GetEncryptParams();
        long sumTicks = 0;
        string strOp;
        for (int i = 0; i < repeat; i++)
        {
            if (bstream)
            {
                // This context receives its parameters through the encryptParam field, whereas
                // StrEncryptMem passes them to the constructor.
                CmsStrEncryptCtx encryptCtx = new CmsStrEncryptCtx();
                encryptCtx.encryptParam = encryptParam;
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsStrEncryptMem(encryptCtx, fileBytes, false);
                m_ctx.CmsStrEncryptMem(encryptCtx, null, true);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
            else
            {
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsBlkEncryptMem(encryptParam, fileBytes);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
        }
        strOp = String.Format("{0} encryption",
            bstream ? "Stream" : "Block");
        PrintSpeedResult(strOp, sumTicks, repeat, fileBytes.Length);
    }

    /// <summary>
    /// Decryption speed is computed from the size of the encrypted input.
    /// </summary>
    public void DecryptSpeed()
    {
        byte[] cms = GetFileParamBytes("-in", "File to decrypt");
        bool bstream = m_args.ContainsKey("-stream");
        int repeat = GetRepeatCount();
        CmsDecryptParameters decryptParam = new CmsDecryptParameters();
        long sumTicks = 0;
        string strOp;
        for (int i = 0; i < repeat; i++)
        {
            if (bstream)
            {
                CmsStrDecryptCtx decryptCtx = new CmsStrDecryptCtx();
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsStrDecryptMem(decryptCtx, cms, false);
                m_ctx.CmsStrDecryptMem(decryptCtx, null, true);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
            else
            {
                long sTicks = DateTime.Now.Ticks;
                m_ctx.CmsBlkDecryptMem(decryptParam, cms);
                long lTicks = DateTime.Now.Ticks;
                sumTicks += lTicks - sTicks;
            }
        }
        strOp = String.Format("{0} decryption",
            bstream ? "Stream" : "Block");
        PrintSpeedResult(strOp, sumTicks, repeat, cms.Length);
    }

    /// <summary>
    /// Initializes m_ctx once per Worker, using the first option present in this order: -minctx,
    /// -profile, -basepath, otherwise default flags. Errors are printed and turned into false,
    /// leaving m_ctxInitialized unset so a later call tries again.
    /// </summary>
    public bool InitializeContext()
    {
        if (m_ctxInitialized)
        {
            return true;
        }
        try
        {
            if (m_args.ContainsKey("-minctx"))
            {
                m_ctx.InitMinimal();
                Console.WriteLine("Minimal context initialized.");
            }
            else if (m_args.ContainsKey("-profile"))
            {
                VcertObject.InitializeFlags initFlags = 
                    VcertObject.InitializeFlags.kInitFlagRand | 
                    VcertObject.InitializeFlags.kInitFlagLocalStore |
                    VcertObject.InitializeFlags.kInitFlagCrlStore;
                m_ctx.Initialize(m_args["-profile"], initFlags);
                Console.WriteLine("Profile '{0}' initialized.", m_args["-profile"]);
            }
            else if (m_args.ContainsKey("-basepath"))
            {
                // -ldap and -pin default to empty strings when absent.
                string ldap = m_args.ContainsKey("-ldap") ? m_args["-ldap"] : String.Empty;
                string pin = m_args.ContainsKey("-pin") ? m_args["-pin"] : String.Empty;
                string basePath = m_args["-basepath"];
                string pse = "pse://signed/" + basePath + "\\local.pse";
                string gdbm = "file://" + basePath + "\\local.gdbm";
                if (File.Exists(Path.Combine(basePath, "cfg.ini")))
                {
                    string gdbm_type = "";
                    string[] lines = File.ReadAllLines(Path.Combine(basePath, "cfg.ini"), System.Text.Encoding.Default);
                    for(int i=0; i<lines.Length; i++)
                    {
                        if (lines[i].StartsWith("local.gdbm_type="))
                        {
                            gdbm_type = lines[i].Substring("local.gdbm_type=".Length);
                              Console.WriteLine("gdbm_type = " + gdbm_type);
                        }
                        if (lines[i].StartsWith("local.gdbm="))
                        {
                            gdbm = lines[i].Substring("local.gdbm=".Length);
                            Console.WriteLine("gdbm_path = " + gdbm);
                        }
                    }
                    if (gdbm_type == "1")
                    {
                        gdbm = "file://" + basePath + "\\local.gdbm";
                        Console.WriteLine("gdbm_path = " + gdbm);
                    }
                }
                VcertObject.InitializeFlags initFlags = VcertObject.InitializeFlags.kInitFlagDefault;
                m_ctx.Initialize(pse, gdbm, ldap, pin, initFlags);
                Console.WriteLine("Profile from basePath '{0}' initialized.", basePath);
            }
            else
            {
                VcertObject.InitializeFlags initFlags =
                    VcertObject.InitializeFlags.kInitFlagRand |
                    VcertObject.InitializeFlags.kInitFlagLocalStore |
                    VcertObject.InitializeFlags.kInitFlagCrlStore;
                m_ctx.Initialize(initFlags);
            }
            // Reached only when the chosen Initialize call returned without throwing.
            m_ctxInitialized = true;
        }
        catch (VcertException ex)
        {
            Console.WriteLine("Initialize error - {0}", ex.Message);
            // For a VcertException, GetErrorLineEx adds the library's extra error text; other
            // exceptions print their full ToString instead.
            Console.WriteLine(m_ctx.GetErrorLineEx());
            return false;
        }
        catch (Exception ex)
        {
            Console.WriteLine("Initialize error - {0}", ex.ToString());
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads -cmd, initializes the context and returns after the printed error if that fails, then
    /// runs the first matching command. Every exception from the command is caught here, so a
    /// failure ends as a printed message rather than leaving DoWork.
    /// </summary>
    public void DoWork()
    {
        // The dictionary indexer throws KeyNotFoundException when -cmd is absent, before
        // initialization is attempted.
        string cmd = m_args["-cmd"];
        if (!InitializeContext())
        {
            return;
        }
        bool knownCommand = false;
        foreach (CmdInfo info in GetCommandsInfo())
        {
            // Case-insensitive ordinal comparison, so '-cmd showcrl' runs ShowCrl.
            if (String.Equals(cmd, info.cmd, StringComparison.OrdinalIgnoreCase))
            {
                knownCommand = true;
                try
                {
                    Console.WriteLine(info.helpInfo);
                    info.func();
                    Console.WriteLine("All done");
                }
                catch (VcertException ex)
                {
                    // This one library error code is reported by its message alone. Every other
                    // VcertException also prints its code in hex, its full details and the
                    // library's error line.
                    if (ex.Error == 0xE072008Au)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    else
                    {
                        Console.WriteLine("{0} error (0x{1:X}) - {2}", info.cmd, ex.Error, ex.ToString());
                        Console.WriteLine(m_ctx.GetErrorLineEx());
                    }
                }
                catch (System.ArgumentException ex)
                {
                    Console.WriteLine(ex.Message);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(info.cmd + " error - {0}", ex.ToString());
                }
                // Stops after the first match whether the command succeeded or failed.
                break;
            }
        }
        // An unknown name prints an error and the full help. The context has already been
        // initialized by then.
        if (!knownCommand)
        {
            Console.WriteLine("Error: unknown command '" + cmd + "'.");
            PrintHelp();
        }
    }
}
