// The native half's foundation: MFC CString members, std::vector allocation, the MD5 transform,
// trace and message pump, the cores' construction and Init, the socket and SSL set-up that Smtp,
// Pop3 and Imap4 share, and the C++/CLI start-up cells.
using System;
using System.Runtime.InteropServices;
using MailLib;

internal unsafe partial class Module1
{
    internal static HINSTANCE__* sslLibrary;
    /// <summary>
    /// Index under which StartSsl attaches each session's _SSL_INFO with SSL_set_ex_data.
    /// </summary>
    internal static int sslInfoIndex;
    internal static delegate*<void>* __onexitbegin_m;
    internal static delegate*<void>* __onexitend_m;
    internal static int __exit_list_size;
    /// <summary>
    /// Points at the characters of the shared empty CString; GetEmptyString steps 16 bytes back
    /// from here to reach its pchData slot.
    /// </summary>
    internal static readonly sbyte* emptyStringChars = CreateEmptyString();
    /// <summary>
    /// Kept in a static field so the delegate whose function pointer OpenSSL holds for certificate
    /// checks stays alive for the whole process.
    /// </summary>
    private static readonly VerifyHandler verifyHandler = VerifyCallback;
    private delegate int VerifyHandler(int ok, x509_store_ctx_st* ctx);

    /// <summary>Managed text crosses into native buffers through the ANSI code page, 932.</summary>
    internal static readonly System.Text.Encoding Ansi = GetAnsi();

    private static System.Text.Encoding GetAnsi()
    {
        // The provider must be registered first; without it .NET has no code page 932 and
        // GetEncoding throws.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(932);
    }

    /// <summary>
    /// Measures up to the terminating zero with lstrlenA and decodes through code page 932; a null
    /// pointer gives null, not an empty string.
    /// </summary>
    internal static string AnsiString(sbyte* text) => text == null ? null : new string(text, 0, lstrlenA(text), Ansi);

    /// <summary>The text of the CString at offset in a core.</summary>
    internal static string CoreText(void* core, int offset) => AnsiString(((CString*)((byte*)core + offset))->pchData);

    // The shared empty string: a slot, a locked header (nRefs -1) and the terminator, below 2 GB.
    private static sbyte* CreateEmptyString()
    {
        // LocalAlloc with 0x40 zero-fills the block, so nDataLength, nAllocLength and the
        // terminator all stay 0; the first int holds the address of the characters, which is why
        // the block has to lie below 2 GB.
        int* block = (int*)LocalAlloc(0x40, 20);
        block[1] = -1;
        block[0] = (int)((byte*)block + 16);
        return (sbyte*)block + 16;
    }

    /// <summary>
    /// The pchData slot sits 16 bytes before the characters, so the result is a CString that
    /// already points at the shared empty text.
    /// </summary>
    internal static CString* GetEmptyString() => (CString*)((byte*)emptyStringChars - 16);

    /// <summary>
    /// A shared buffer (nRefs above 1) or one too small is not written to: the text goes into a
    /// fresh buffer and this string drops its reference to the old one. Otherwise the bytes are
    /// copied in place, and memmove tolerates a source that overlaps the buffer. Example: assigning
    /// 10 bytes to a sole-owned string with nAllocLength 16 reuses the buffer, sets nDataLength to
    /// 10 and writes the terminator at index 10.
    /// </summary>
    internal static void AssignCopy(CString* pThis, int nSrcLen, sbyte* lpszSrcData)
    {
        _CStringData* data = GetData(pThis);
        if (data->nRefs > 1 || nSrcLen > data->nAllocLength)
        {
            CString fresh;
            AllocateBuffer(&fresh, nSrcLen);
            if (nSrcLen != 0)
                memmove(fresh.pchData, lpszSrcData, (uint)nSrcLen);
            ReleaseRef(pThis);
            pThis->pchData = fresh.pchData;
            return;
        }
        if (nSrcLen != 0)
            memmove(pThis->pchData, lpszSrcData, (uint)nSrcLen);
        data->nDataLength = nSrcLen;
        pThis->pchData[nSrcLen] = 0;
    }

    /// <summary>
    /// A request of 0 never needs more room, so this only unshares a buffer with nRefs above 1; the
    /// locked empty string (nRefs -1) stays shared.
    /// </summary>
    internal static void CopyBeforeWrite(CString* pThis) => GetBuffer(pThis, 0);

    /// <summary>CString::GetBuffer: the characters, unshared and with room for nMinBufLength.</summary>
    internal static sbyte* GetBuffer(CString* pThis, int nMinBufLength)
    {
        // A new buffer gets the larger of the request and the current length; the old text is
        // copied with its terminator (length + 1) and the old data block released. Example: a
        // shared 5-character string asked for 3 gets its own 5-character buffer.
        _CStringData* data = GetData(pThis);
        if (data->nRefs > 1 || nMinBufLength > data->nAllocLength)
        {
            sbyte* old = pThis->pchData;
            int length = data->nDataLength;
            AllocateBuffer(pThis, Math.Max(nMinBufLength, length));
            memmove(pThis->pchData, old, (uint)length + 1);
            GetData(pThis)->nDataLength = length;
            ReleaseData(data);
        }
        return pThis->pchData;
    }

    /// <summary>Assigns managed text to a CString through code page 932.</summary>
    internal static void AssignText(string value, CString* target)
    {
        // A null value empties the target instead of leaving it unchanged.
        byte[] bytes = Ansi.GetBytes(value ?? "");
        fixed (byte* source = bytes)
            AssignCopy(target, bytes.Length, (sbyte*)source);
    }

    /// <summary>
    /// nGrowBy -1 keeps the stored step. With a step of 0 the array grows by an eighth of its size,
    /// at least 4 and at most 1024: 80 elements with room for 80, resized to 81, reserve 90.
    /// Elements are 4-byte CString slots moved with memmove; slots added at the end are set to the
    /// empty string and slots cut off are released.
    /// </summary>
    internal static void SetSize(CStringArray* pThis, int nNewSize, int nGrowBy)
    {
        if (nGrowBy != -1)
            pThis->nGrowBy = nGrowBy;
        if (nNewSize > pThis->nMaxSize)
        {
            int grow = pThis->nGrowBy > 0 ? pThis->nGrowBy : Math.Min(1024, Math.Max(4, pThis->nSize / 8));
            int capacity = Math.Max(nNewSize, pThis->nMaxSize + grow);
            CString* data = (CString*)@new((uint)capacity * 4);
            if (pThis->nSize > 0)
                memmove(data, pThis->pData, (uint)pThis->nSize * 4);
            delete(pThis->pData);
            pThis->pData = data;
            pThis->nMaxSize = capacity;
        }
        for (int i = pThis->nSize; i < nNewSize; i++)
            InitializeString(pThis->pData + i);
        if (nNewSize < pThis->nSize)
            ReleaseStrings(pThis->pData + nNewSize, pThis->nSize - nNewSize);
        pThis->nSize = nNewSize;
    }

    /// <summary>
    /// Inserting past the end only extends the array. Otherwise the tail moves up by nCount, and
    /// the vacated slots are reinitialised because after memmove they still hold the moved strings'
    /// pointers. Example: inserting 2 at index 1 into a, b, c gives a, "", "", b, c.
    /// </summary>
    internal static void InsertEmpty(CStringArray* pThis, int nIndex, int nCount)
    {
        int oldSize = pThis->nSize;
        if (nIndex >= oldSize)
        {
            SetSize(pThis, nIndex + nCount, -1);
            return;
        }
        SetSize(pThis, oldSize + nCount, -1);
        memmove(pThis->pData + nIndex + nCount, pThis->pData + nIndex, (uint)(oldSize - nIndex) * 4);
        for (int i = 0; i < nCount; i++)
            InitializeString(pThis->pData + nIndex + i);
    }

    /// <summary>Base64: four characters to up to three bytes; returns the next output position.</summary>
    internal static sbyte* DecodeQuad(sbyte* source, sbyte* dest)
    {
        // Each character adds six bits: A-Z give 0-25, a-z 26-51, digits 52-61, '+' 62 and any
        // other character 63. An '=' (61) ends the group early; the shift then leaves the first
        // byte in bits 16-23. count characters yield count-1 bytes: four give 3, and two followed
        // by "==" give 1.
        int bits = 0, count = 0;
        for (int i = 0; i < 4 && source[i] != 61; i++, count++)
        {
            int c = source[i];
            bits = bits << 6 | (c >= 65 && c <= 90 ? c - 65 : c >= 97 && c <= 122 ? c - 71 : c >= 48 && c <= 57 ? c + 4 : c == 43 ? 62 : 63);
        }
        bits <<= 6 * (4 - count);
        for (int i = 0; i < count - 1; i++)
            *dest++ = (sbyte)(bits >> (16 - 8 * i));
        return dest;
    }

    /// <summary>A B-encoded ISO-2022-JP text to Shift-JIS.</summary>
    internal static int ConvertBuffer(sbyte* src, sbyte* dest)
    {
        // The scratch buffer is zeroed and four bytes longer than the source, and it is freed
        // before the length from ConvertIso2022ToSjis is returned.
        sbyte* decoded = (sbyte*)calloc((uint)lstrlenA(src) + 4, 1);
        Base64Encode(src, decoded);
        int length = ConvertIso2022ToSjis(decoded, dest);
        free(decoded);
        return length;
    }

    internal static void Swap(ElementRecord* left, ElementRecord* right)
    {
        ElementRecord saved = *left;
        *left = *right;
        *right = saved;
    }

    /// <summary>
    /// Element sizes are fixed, 4 bytes per int and 28 per ElementRecord; the allocator argument is
    /// ignored.
    /// </summary>
    internal static int* AllocateInts(EmptyBlockA* allocator, uint count) => (int*)@new(count * 4);
    internal static ElementRecord* AllocateElements(EmptyBlockB* allocator, uint count) => (ElementRecord*)@new(count * 28);
    internal static void ThrowIntVectorTooLong() => throw new InvalidOperationException("vector<T> too long");
    internal static void ThrowElementVectorTooLong() => throw new InvalidOperationException("vector<T> too long");

    /// <summary>The MD5 block transform (RFC 1321) over the four state words.</summary>
    internal static void MD5Transform(uint* state, byte* block)
    {
        // One loop covers the four rounds of 16 steps. The round picks the auxiliary function and
        // the order of message words, a-d rotate after every step so that b receives the new
        // value, and Md5Shifts holds four shift amounts per round chosen by i & 3 (step 17 uses
        // entry 5, 9). The results are added to the previous state, which chains one 64-byte block
        // to the next.
        uint* x = stackalloc uint[16];
        DecodeBytesToUint(x, block, 64);
        uint a = state[0], b = state[1], c = state[2], d = state[3];
        for (int i = 0; i < 64; i++)
        {
            uint f; int g;
            if (i < 16) { f = (b & c) | (~b & d); g = i; }
            else if (i < 32) { f = (d & b) | (~d & c); g = (5 * i + 1) & 15; }
            else if (i < 48) { f = b ^ c ^ d; g = (3 * i + 5) & 15; }
            else { f = c ^ (b | ~d); g = (7 * i) & 15; }
            uint t = d; d = c; c = b;
            b += System.Numerics.BitOperations.RotateLeft(a + f + Md5Sines[i] + x[g], Md5Shifts[(i >> 4) * 4 + (i & 3)]);
            a = t;
        }
        state[0] += a; state[1] += b; state[2] += c; state[3] += d;
    }

    private static readonly int[] Md5Shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };
    private static readonly uint[] Md5Sines = CreateSines();
    /// <summary>
    /// Entry i is the integer part of |sin(i+1)| times 2^32, the MD5 constant table computed at
    /// start-up.
    /// </summary>
    private static uint[] CreateSines()
    {
        uint[] table = new uint[64];
        for (int i = 0; i < 64; i++)
            table[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
        return table;
    }

    /// <summary>HMAC-MD5 (RFC 2104) over MD5Init/MD5Update/MD5Final.</summary>
    internal static byte[] HmacMd5(byte[] key, byte[] text)
    {
        // Keys longer than MD5's 64-byte block are first replaced by their 16-byte digest, and
        // shorter ones are zero-padded by the loop. The inner hash covers the key XOR 0x36
        // followed by the text, and the outer hash the key XOR 0x5C followed by the inner digest.
        // The 16-byte result is what Authenticate prints as hex for CRAM-MD5.
        if (key.Length > 64)
            key = Md5Digest(key);
        byte[] inner = new byte[64 + text.Length], outer = new byte[64 + 16];
        for (int i = 0; i < 64; i++)
        {
            byte k = i < key.Length ? key[i] : (byte)0;
            inner[i] = (byte)(k ^ 0x36);
            outer[i] = (byte)(k ^ 0x5C);
        }
        text.CopyTo(inner, 64);
        Md5Digest(inner).CopyTo(outer, 64);
        return Md5Digest(outer);
    }

    private static byte[] Md5Digest(byte[] data)
    {
        // One-shot digest of a whole array through the same context routines that MD5Final
        // completes.
        MD5_CTX context;
        byte[] digest = new byte[16];
        fixed (byte* output = digest, input = data)
        {
            MD5Init(&context);
            MD5Update(&context, input, (uint)data.Length);
            MD5Final(output, &context);
        }
        return digest;
    }

    /// <summary>MD5Final (RFC 1321): pads to 56 mod 64, appends the bit count, writes the state as the digest, clears the context.</summary>
    internal static void MD5Final(byte* digest, MD5_CTX* context)
    {
        // The bit count at context+16 is encoded before padding because the MD5Update calls below
        // change it. index is the byte count mod 64: after 10 bytes the padding is 46 to reach 56,
        // after 60 bytes it is 60, ending at 56 in the next block; the 8 count bytes then complete
        // the block. The 88-byte clear wipes state, count and buffer.
        byte* bits = stackalloc byte[8];
        byte* padding = stackalloc byte[64];
        new Span<byte>(padding, 64).Clear();
        padding[0] = 0x80;
        EncodeUintToBytes(bits, (uint*)((byte*)context + 16), 8);
        uint index = *(uint*)((byte*)context + 16) >> 3 & 63;
        MD5Update(context, padding, index < 56 ? 56 - index : 120 - index);
        MD5Update(context, bits, 8);
        EncodeUintToBytes(digest, (uint*)context, 16);
        new Span<byte>(context, 88).Clear();
    }

    /// <summary>
    /// Output per DocOutType (the int at type): into the CString at property, or into the file folder\name (the
    /// CStrings at those offsets; the numbering flag puts number before the name's extension; sanitize passes the
    /// name through SanitizeFileName). 0; 2007 without a name; 2006 when the file can't be written (its error into the int at osError).
    /// </summary>
    internal static short WriteOutput(byte* core, int type, int property, int name, int folder, int numbering, int osError, int number, byte[] data, bool sanitize, out string fileName)
    {
        // The offsets describe the caller's core layout, which lets Imap4 and Pop3 share this
        // routine. With nmDocOutProperty the bytes go unchanged into the property CString, and
        // name, folder and numbering are not consulted. With numbering on, name mail.eml and
        // number 3, the file becomes mail3.eml. Separators at the end of the folder are trimmed
        // and one backslash added; an empty folder writes relative to the working directory.
        fileName = CoreText(core, name);
        if (*(DocOutTypeValues*)(core + type) == DocOutTypeValues.nmDocOutProperty)
        {
            fixed (byte* text = data)
                AssignCopy((CString*)(core + property), data.Length, (sbyte*)text);
            return 0;
        }
        string path = CoreText(core, folder);
        if (fileName.Length == 0)
            return 2007;
        if (core[numbering] != 0)
            fileName = System.IO.Path.GetFileNameWithoutExtension(fileName) + number + System.IO.Path.GetExtension(fileName);
        if (sanitize)
        {
            // SanitizeFileName works in place on a zero-terminated ANSI copy, and the name is read
            // back up to its first zero, so the name may come back shorter.
            byte[] safeName = Ansi.GetBytes(fileName + "\0");
            fixed (byte* text = safeName)
                SanitizeFileName((Pop3Core*)core, (sbyte*)text);
            fileName = Ansi.GetString(safeName, 0, Array.IndexOf(safeName, (byte)0));
        }
        return WriteDocumentFile(path.Length == 0 ? fileName : path.TrimEnd('\\', '/') + "\\" + fileName, data, (int*)(core + osError));
    }

    /// <summary>Writes bytes to a file (backslashes act as separators); 2006 when that fails, its Windows error code in *lastOSError.</summary>
    internal static short WriteDocumentFile(string path, byte[] data, int* lastOSError)
    {
        try
        {
            // Backslashes become the platform separator, so paths built with backslashes also work
            // where the separator is '/'. The low 16 bits of the exception's HResult are reported
            // as the OS error: 0x80070005 gives 5.
            System.IO.File.WriteAllBytes(path.Replace('\\', System.IO.Path.DirectorySeparatorChar), data);
            return 0;
        }
        catch (Exception e)
        {
            *lastOSError = e.HResult & 0xFFFF;
            return 2006;
        }
    }

    /// <summary>Appends a line to the trace file per TraceOption (1: as is, 2: with the time).</summary>
    internal static void WriteTrace(TraceOptionValues option, CString* fileName, sbyte* line)
    {
        // Nothing is written while tracing is off or the file name is empty. The file is opened
        // for binary append and closed again for every line, so nothing stays open between calls,
        // and a failed open drops the line without an error. A CRLF is added unless the line
        // already ends in a line feed, so an empty line still produces one.
        if (option == TraceOptionValues.nmTraceOff || *fileName->pchData == 0)
            return;
        _iobuf* file;
        fixed (byte* mode = "ab\0"u8)
            file = fopen(fileName->pchData, (sbyte*)mode);
        if (file == null)
            return;
        if (option == TraceOptionValues.nmTraceToFileWithTime)
        {
            byte[] stamp = Ansi.GetBytes(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss "));
            fixed (byte* p = stamp)
                fwrite(p, 1, (uint)stamp.Length, file);
        }
        int length = lstrlenA(line);
        fwrite(line, 1, (uint)length, file);
        if (length == 0 || line[length - 1] != 10)
            fixed (byte* crlf = "\r\n"u8)
                fwrite(crlf, 1, 2, file);
        fclose(file);
    }

    /// <summary>
    /// Each core keeps TraceOption and the trace file name at its own offsets: 180 and 16 in Imap4,
    /// 28 and 80 in Pop3.
    /// </summary>
    internal static void TraceData(Imap4Core* core, sbyte* line) => WriteTrace(*(TraceOptionValues*)((byte*)core + 180), (CString*)((byte*)core + 16), line);
    internal static void TraceData(Pop3Core* core, sbyte* line) => WriteTrace(*(TraceOptionValues*)((byte*)core + 28), (CString*)((byte*)core + 80), line);

    /// <summary>Pumps the thread's message queue, as the transfer loops do when PumpMessage is set.</summary>
    internal static void PumpMessages()
    {
        tagMSG msg;
        // Remove flag 1 (PM_REMOVE) takes each waiting message off the queue; the loop ends once
        // the queue is empty, so it never blocks.
        while (PeekMessageA(&msg, null, 0, 0, 1) != 0)
        {
            TranslateMessage(&msg);
            DispatchMessage(&msg);
        }
    }

    /// <summary>
    /// Only pumps the queue; the core argument is not used.
    /// </summary>
    internal static void NotifyTransfer(Imap4Core* core) => PumpMessages();

    /// <summary>Shows an error in the message box when ShowErrorMessage is on.</summary>
    internal static void ShowError(ShowErrorMessageValues showErrorMessage, string text)
    {
        // Only nmErrorMessageOff suppresses the box. The text is converted to code page 932 and
        // terminated, and 0x10 gives the box the error icon.
        if (showErrorMessage == ShowErrorMessageValues.nmErrorMessageOff)
            return;
        byte[] bytes = Ansi.GetBytes(text + "\0");
        fixed (byte* p = bytes)
        fixed (byte* caption = "MailLib\0"u8)
            MessageBox(null, (sbyte*)p, (sbyte*)caption, 0x10);
    }

    /// <summary>
    /// first and last are both included, stepping 4 bytes per CString: 44 to 108 covers 17 strings.
    /// </summary>
    private static void InitializeStrings(byte* core, int first, int last)
    {
        for (int offset = first; offset <= last; offset += 4)
            InitializeString((CString*)(core + offset));
    }

    internal static SmtpCore* ConstructSmtpCore(SmtpCore* core)
    {
        // The whole core is zeroed first, so every field not set here starts at 0 or off before
        // the CString slots get the empty string. Port 25 goes at 126, and the byte at 124 is the
        // flag Init reads before starting Winsock.
        byte* p = (byte*)core;
        new Span<byte>(p, 10468).Clear();
        InitializeStrings(p, 44, 108);
        *(short*)(p + 126) = 25;
        *(FnEncodingValues*)(p + 24) = FnEncodingValues.nmBase64Encode;
        *(ShowErrorMessageValues*)(p + 16) = ShowErrorMessageValues.nmErrorMessageOn;
        *(p + 124) = 1;
        *(SSLTypeValues*)(p + 10460) = SSLTypeValues.nmNoSSL;
        return core;
    }

    internal static Pop3Core* ConstructPop3Core(Pop3Core* core)
    {
        // Same pattern: 9 CStrings from 48 to 80 (the ones ReleasePop3Core releases), port 110 at
        // 46, output to a file by default, and the byte at 88 is the Winsock flag Init reads.
        byte* p = (byte*)core;
        new Span<byte>(p, 33768).Clear();
        InitializeStrings(p, 48, 80);
        *(short*)(p + 46) = 110;
        *(ShowErrorMessageValues*)(p + 20) = ShowErrorMessageValues.nmErrorMessageOn;
        *(DocOutTypeValues*)(p + 24) = DocOutTypeValues.nmDocOutFileName;
        *(p + 84) = 1;
        *(p + 86) = 1;
        *(p + 88) = 1;
        *(SSLTypeValues*)(p + 33248) = SSLTypeValues.nmNoSSL;
        return core;
    }

    internal static Imap4Core* ConstructImap4Core(Imap4Core* core)
    {
        // 12 CStrings from 4 to 48, port 143 at the start of the core, file output by default; the
        // byte at 158 is the Numbering flag that OutputImapDocument passes on, and the byte at 160
        // is the Winsock flag Init reads.
        byte* p = (byte*)core;
        new Span<byte>(p, 57696).Clear();
        InitializeStrings(p, 4, 48);
        *(short*)p = 143;
        *(ShowErrorMessageValues*)(p + 176) = ShowErrorMessageValues.nmErrorMessageOn;
        *(DocOutTypeValues*)(p + 184) = DocOutTypeValues.nmDocOutFileName;
        *(p + 158) = 1;
        *(p + 160) = 1;
        *(SSLTypeValues*)(p + 57176) = SSLTypeValues.nmNoSSL;
        return core;
    }

    /// <summary>
    /// Disconnects only while the connected flag at 208 is set, then releases the 12 CStrings that
    /// ConstructImap4Core set up.
    /// </summary>
    internal static void ReleaseImap4Core(Imap4Core* core)
    {
        if (*(int*)((byte*)core + 208) != 0)
            Disconnect(core);
        ReleaseStrings((CString*)((byte*)core + 4), 12);
    }

    /// <summary>
    /// A nonzero first int marks an open connection; the 9 CStrings match those ConstructPop3Core
    /// set up, and the block whose pointer sits at 40 is freed last.
    /// </summary>
    internal static void ReleasePop3Core(Pop3Core* core)
    {
        if (*(int*)core != 0)
            CloseConnection(core);
        ReleaseStrings((CString*)((byte*)core + 48), 9);
        delete((void*)*(uint*)((byte*)core + 40));
    }

    private static short StartWinsock(bool initSocket)
    {
        WSAData data;
        // Requests Winsock 2.2. With the core's flag off nothing is started and Init returns 0; a
        // failed WSAStartup gives 2011.
        return (short)(initSocket && WSAStartup(0x0202, &data) != 0 ? 2011 : 0);
    }

    internal static short Init(SmtpCore* core) => StartWinsock(*((byte*)core + 124) != 0);
    internal static short Init(Pop3Core* core) => StartWinsock(*((byte*)core + 88) != 0);
    internal static short Init(Imap4Core* core) => StartWinsock(*((byte*)core + 160) != 0);

    /// <summary>
    /// Opens a TCP connection to host:port, within timeout milliseconds when timeout is positive.
    /// Returns the socket, or ~0 with the Winsock error in *lastSockError.
    /// </summary>
    internal static uint OpenSocket(sbyte* host, int port, int timeout, int* lastSockError)
    {
        // A failed name lookup reports 11001 (host not found) before any socket exists; only the
        // first address of the host entry is tried.
        hostent* entry = gethostbyname(host);
        if (entry == null)
        {
            *lastSockError = 11001;
            return uint.MaxValue;
        }
        uint sock = socket(2, 1, 0);
        if (sock == uint.MaxValue)
        {
            *lastSockError = WSAGetLastError();
            return sock;
        }
        sockaddr address = default;
        address.sa_family = 2;
        address.sin_port = htons((ushort)port);
        address.sin_addr = *(uint*)entry->h_addr_list[0];
        // With a timeout the socket is made non-blocking (FIONBIO), so connect returns at once
        // with 10035 (would block) and select waits for it to become writable. A select result of
        // 0 reports 10060, and any other failure 10061. Example: a timeout of 2500 waits 2 s and
        // 500000 µs. The socket is made blocking again and is closed on any failure.
        uint mode = timeout > 0 ? 1u : 0u;
        ioctlsocket(sock, unchecked((int)0x8004667E), &mode);
        int result = connect(sock, &address, 16);
        if (result != 0 && timeout > 0 && WSAGetLastError() == 10035)
        {
            fd_set writable = default, failed = default;
            writable.fd_count = failed.fd_count = 1;
            writable.fd_array[0] = failed.fd_array[0] = sock;
            timeval wait = new timeval { tv_sec = timeout / 1000, tv_usec = timeout % 1000 * 1000 };
            int ready = select(0, null, &writable, &failed, &wait);
            result = ready > 0 && writable.fd_count == 1 ? 0 : -1;
            if (result != 0)
                *lastSockError = ready == 0 ? 10060 : 10061;
        }
        else if (result != 0)
            *lastSockError = WSAGetLastError();
        mode = 0;
        ioctlsocket(sock, unchecked((int)0x8004667E), &mode);
        if (result != 0)
        {
            closesocket(sock);
            return uint.MaxValue;
        }
        return sock;
    }

    /// <summary>
    /// Waits until the socket can be read (data that the SSL session of sslSlots, SslContextHandle* and _SSL_INFO*,
    /// already holds counts) or written, within timeout milliseconds; true at once when timeout is 0 or less.
    /// False, with 10060 in *lastSockError, when the time runs out.
    /// </summary>
    internal static bool WaitSocket(uint sock, int* sslSlots, int timeout, bool read, int* lastSockError)
    {
        // Data already decrypted inside the SSL session never shows on the raw socket, so
        // SSL_pending is asked first; otherwise select could wait out the timeout while a reply
        // sits buffered. sslSlots[1] holds the _SSL_INFO pointer as an int.
        if (timeout <= 0 || read && sslSlots[0] != 0 && SSL_pending(((_SSL_INFO*)sslSlots[1])->hSsl) > 0)
            return true;
        fd_set set = default;
        set.fd_count = 1;
        set.fd_array[0] = sock;
        timeval wait = new timeval { tv_sec = timeout / 1000, tv_usec = timeout % 1000 * 1000 };
        if (select(0, read ? &set : null, read ? null : &set, null, &wait) > 0)
            return true;
        *lastSockError = 10060;
        return false;
    }

    /// <summary>
    /// Sends length bytes on the socket, or on the SSL session of sslSlots (SslContextHandle*, _SSL_INFO*), in pieces
    /// of 4 KB, waiting up to timeout milliseconds before each (pump: the message queue is pumped first). 0, or 2009
    /// with the Winsock error in *lastSockError (10060 when the time ran out).
    /// </summary>
    internal static short SendBytes(uint sock, int* sslSlots, byte* data, int length, int timeout, int* lastSockError, bool pump)
    {
        // Each step sends at most 4096 bytes and advances by what send or SslWrite reports, so a
        // partial write resumes where it stopped: 10000 bytes written whole go as 4096, 4096 and
        // 1808. A count of 0 or less ends with 2009.
        for (int sent = 0; sent < length;)
        {
            if (pump)
                PumpMessages();
            if (!WaitSocket(sock, sslSlots, timeout, false, lastSockError))
                return 2009;
            int piece = Math.Min(length - sent, 4096);
            int count = sslSlots[0] != 0 ? SslWrite((SslContextHandle*)sslSlots[0], (_SSL_INFO*)sslSlots[1], (sbyte*)data + sent, piece)
                : send(sock, (sbyte*)data + sent, piece, 0);
            if (count <= 0)
            {
                *lastSockError = WSAGetLastError();
                return 2009;
            }
            sent += count;
        }
        return 0;
    }

    /// <summary>
    /// Starts TLS on a connected socket with the method sslType names; with sslVerify the server
    /// certificate is checked against OpenSSL's default verify paths. The SslContextHandle and
    /// _SSL_INFO go into the two 4-byte slots; a failure leaves its reason in lastSslError (512).
    /// </summary>
    internal static short StartSsl(uint sock, SSLTypeValues sslType, SSLVerifyValues sslVerify, int* handleSlot, int* infoSlot, sbyte* lastSslError)
    {
        // The handle and info pointers are stored in the slots before any step can fail, so the
        // caller holds them even after an error. The info block is zero-filled by LocalAlloc 0x40.
        SSL_library_init();
        SSL_load_error_strings();
        SslContextHandle* handle = (SslContextHandle*)@new((uint)sizeof(SslContextHandle));
        _SSL_INFO* info = (_SSL_INFO*)LocalAlloc(0x40, (uint)sizeof(_SSL_INFO));
        *handleSlot = (int)handle;
        *infoSlot = (int)info;
        // Every other SSLType, nmNoSSL included, falls through to SSLv23_client_method.
        ssl_method_st* method = sslType == SSLTypeValues.nmTLSv1 ? TLSv1_client_method() : sslType == SSLTypeValues.nmSSLv3 ? SSLv3_client_method()
            : sslType == SSLTypeValues.nmSSLv2 ? SSLv2_client_method() : SSLv23_client_method();
        string error = null;
        if (method == null || (info->hCtx = SSL_CTX_new(method)) == null)
            error = "SSL method not available";
        else
        {
            // The depth 9 is kept in info and the context gets 10. With verification on, the
            // default CA paths are loaded and mode 1 (SSL_VERIFY_PEER) hands each certificate to
            // VerifyCallback.
            info->nVerifyDepth = 9;
            if (sslVerify != SSLVerifyValues.nmNoVeryfy)
            {
                SSL_CTX_set_default_verify_paths(info->hCtx);
                SSL_CTX_set_verify(info->hCtx, 1, Marshal.GetFunctionPointerForDelegate(verifyHandler));
                SSL_CTX_set_verify_depth(info->hCtx, info->nVerifyDepth + 1);
            }
            info->hSsl = SSL_new(info->hCtx);
            // Attaches info to the session under sslInfoIndex before the handshake starts.
            SSL_set_ex_data(info->hSsl, sslInfoIndex, info);
            SSL_set_fd(info->hSsl, (int)sock);
            int result = SSL_connect(info->hSsl);
            if (result != 1)
            {
                // After a failed handshake a nonzero verify result is reported with its
                // certificate error text, otherwise with the first queued OpenSSL error.
                int verify = SSL_get_verify_result(info->hSsl);
                error = verify != 0 ? AnsiString(X509_verify_cert_error_string(verify)) : AnsiString(ERR_error_string(ERR_get_error(), null));
            }
        }
        if (error == null)
            return 0;
        // The reason is cut to 511 bytes plus a terminator to fit the 512-byte buffer; every
        // failure returns 2002.
        byte[] bytes = Ansi.GetBytes(error);
        int length = Math.Min(bytes.Length, 511);
        Marshal.Copy(bytes, 0, (IntPtr)lastSslError, length);
        lastSslError[length] = 0;
        return 2002;
    }

    [DllImport("win32")]
    public static extern int SSL_pending(ssl_st* ssl);

    [DllImport("win32")]
    public static extern void SSL_CTX_set_verify(ssl_ctx_st* p0, int p1, IntPtr p2);

    // The C++/CLI start-up cells behind Module1.Runtime.cs.
    private static bool atExitReady;
    /// <summary>
    /// Start-up cells for Module1.Runtime.cs: functions registered through _atexit_m_appdomain run
    /// from AppDomain.ProcessExit, and AllocHandleValue keeps value alive by storing a new GCHandle
    /// as an int in the cell.
    /// </summary>
    internal static void InitializeAtExit() => atExitReady = true;
    internal static bool IsAtExitInitialized() => atExitReady;
    internal static void ExitHandler() { }
    internal static void AllocHandleValue(HandleCell* cell, object value) => *(int*)cell = (int)(IntPtr)GCHandle.Alloc(value);
    internal static void _atexit_m_appdomain(delegate*<void> function) => AppDomain.CurrentDomain.ProcessExit += (sender, args) => function();
}
