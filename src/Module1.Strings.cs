// SSL read, write and release; MFC CString and CStringArray members; code-page conversion, ISO-2022-JP to
// Shift-JIS, Base64 and quoted-printable decoding; and the small wrappers the protocol code calls.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MailLib;

internal unsafe partial class Module1
{
    /// <summary>
    /// Releases OpenSSL's error strings and unloads the library module. sslLibrary is set to null
    /// afterwards, so a second call skips FreeLibrary and only repeats ERR_free_strings.
    /// </summary>
    internal static void UnloadLibrary(SslContextHandle* context)
    {
        ERR_free_strings();
        if (sslLibrary != null)
        {
            FreeLibrary(sslLibrary);
            sslLibrary = null;
        }
    }
    /// <summary>
    /// OpenSSL certificate-verify callback. It finds the SSL object through the store context's
    /// ex-data, then the _SSL_INFO attached at sslInfoIndex, and fails any certificate deeper in
    /// the chain than info-&gt;nVerifyDepth. Example: with nVerifyDepth 1, a certificate at depth 2
    /// sets ok to 0 and records error 22 on the store context. Within the limit, OpenSSL's own ok
    /// passes through unchanged.
    /// </summary>
    internal static int VerifyCallback(int ok, x509_store_ctx_st* ctx)
    {
        _SSL_INFO* info;
        ssl_st* ssl;
        int depth;
        depth = X509_STORE_CTX_get_error_depth(ctx);
        ssl = (ssl_st*)X509_STORE_CTX_get_ex_data(ctx, SSL_get_ex_data_X509_STORE_CTX_idx());
        if (ssl != null)
        {
            info = (_SSL_INFO*)SSL_get_ex_data(ssl, sslInfoIndex);
            if (info != null)
            {
                if (depth > info->nVerifyDepth)
                {
                    ok = 0;
                    X509_STORE_CTX_set_error(ctx, 22);
                }
                return ok;
            }
        }
        // Without an SSL object or its attached info the depth limit cannot be checked, so
        // verification fails.
        return 0;
    }
    /// <summary>
    /// Passphrase callback that copies the NUL-terminated string in userdata into buf, terminator
    /// included, and returns its length. Example: userdata "abc" writes four bytes and returns 3.
    /// Null userdata returns 0 and leaves buf untouched.
    /// </summary>
    internal static int CopyPassphrase(sbyte* buf, int size, int rwflag, void* userdata)
    {
        sbyte* end;
        sbyte* source;
        sbyte current;
        long distance;
        if (userdata == null)
        {
            return 0;
        }
        source = (sbyte*)userdata;
        // The copy uses one moving pointer plus a fixed offset: writing at source + distance lands
        // on the matching byte in buf.
        distance = buf - source;
        do
        {
            current = *source;
            *(source + distance) = current;
            source++;
        }
        while (current != 0);
        // The length is measured on buf after the copy. An empty passphrase fails the first check
        // and returns 0.
        end = buf;
        if (*buf != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        return (int)(end - buf);
    }
    /// <summary>
    /// Returns SSL_write's result unchanged. A null info also returns -1, so callers cannot tell
    /// that case from an SSL failure by value alone.
    /// </summary>
    internal static int SslWrite(SslContextHandle* context, _SSL_INFO* pSi, sbyte* pszBuffer, int nBufferSize)
    {
        if (pSi != null)
        {
            return SSL_write(pSi->hSsl, pszBuffer, nBufferSize);
        }
        return -1;
    }
    /// <summary>
    /// Same contract as SslWrite, with SSL_read filling pszBuffer with at most nBufferSize bytes.
    /// </summary>
    internal static int SslRead(SslContextHandle* context, _SSL_INFO* pSi, sbyte* pszBuffer, int nBufferSize)
    {
        if (pSi != null)
        {
            return SSL_read(pSi->hSsl, pszBuffer, nBufferSize);
        }
        return -1;
    }
    /// <summary>
    /// Sends the SSL close notify when a handle exists. SSL_shutdown's result is discarded, so 0
    /// only means pSi was non-null; nothing is freed here, SslRelease does that.
    /// </summary>
    internal static int SslShutdown(SslContextHandle* context, _SSL_INFO* pSi)
    {
        ssl_st* sslHandle;
        if (pSi != null)
        {
            sslHandle = pSi->hSsl;
            if (sslHandle != null)
            {
                SSL_shutdown(sslHandle);
            }
            return 0;
        }
        return -1;
    }
    /// <summary>
    /// Frees the SSL object, then its context, nulling each field, and finally releases the
    /// _SSL_INFO block itself with LocalFree. pSi must therefore come from LocalAlloc and must not
    /// be used after this returns 0. A null pSi returns -1.
    /// </summary>
    internal static int SslRelease(SslContextHandle* context, _SSL_INFO* pSi)
    {
        ssl_st* sslHandle;
        ssl_ctx_st* contextHandle;
        if (pSi == null)
        {
            return -1;
        }
        sslHandle = pSi->hSsl;
        if (sslHandle != null)
        {
            SSL_free(sslHandle);
            pSi->hSsl = null;
        }
        contextHandle = pSi->hCtx;
        if (contextHandle != null)
        {
            SSL_CTX_free(contextHandle);
            pSi->hCtx = null;
        }
        LocalFree(pSi);
        return 0;
    }
    /// <summary>
    /// Drops this string's reference without resetting pchData, so the caller must overwrite or
    /// discard the CString afterwards.
    /// </summary>
    internal static void ReleaseString(CString* pOldData)
    {
        ReleaseRef(pOldData);
    }
    /// <summary>
    /// Destructor entry that always drops the reference. Bit 0 of flags additionally frees the
    /// CString object, and the same pointer is returned either way.
    /// </summary>
    internal static void* DeleteString(CString* pThis, uint flags)
    {
        ReleaseRef(pThis);
        if ((flags & 1) != 0)
        {
            delete(pThis);
        }
        return pThis;
    }
    /// <summary>
    /// Drops the reference held by each of nCount consecutive CStrings; nCount 0 does nothing. As
    /// in ReleaseString, the pointers are left as they were.
    /// </summary>
    internal static void ReleaseStrings(CString* pOldData, int nCount)
    {
        if (nCount != 0)
        {
            do
            {
                nCount--;
                ReleaseRef(pOldData);
                pOldData++;
            }
            while (nCount != 0);
        }
    }
    /// <summary>
    /// Assigns pSrc[i] to pDest[i] for i from 0 to nCount-1, in ascending order.
    /// </summary>
    internal static void CopyStrings(CString* pDest, CString* pSrc, int nCount)
    {
        if (nCount != 0)
        {
            do
            {
                nCount--;
                AssignFrom(pDest, pSrc);
                pDest++;
                pSrc++;
            }
            while (nCount != 0);
        }
    }
    /// <summary>
    /// Appends copies of every element of src and returns the old size, which is the index of the
    /// first appended element. Example: with 3 elements plus 2 from src, SetSize grows the array to
    /// 5, slots 3 and 4 receive the copies, and 3 is returned.
    /// </summary>
    internal static int AppendArray(CStringArray* pThis, CStringArray* src)
    {
        int count;
        CString* dest;
        CString* source;
        int oldSize;
        oldSize = pThis->nSize;
        // The array is grown before copying because the loop writes through pThis->pData directly.
        // pData is read only after SetSize returns, so the copies go into the array SetSize leaves
        // in place.
        SetSize(pThis, src->nSize + oldSize, -1);
        count = src->nSize;
        source = src->pData;
        dest = pThis->pData + oldSize;
        if (count != 0)
        {
            do
            {
                count--;
                AssignFrom(dest, source);
                dest++;
                source++;
            }
            while (count != 0);
        }
        return oldSize;
    }
    /// <summary>
    /// Makes pThis an element-by-element copy of src: it is resized to src's size first, then each
    /// slot is assigned from the matching source string.
    /// </summary>
    internal static void CopyArray(CStringArray* pThis, CStringArray* src)
    {
        SetSize(pThis, src->nSize, -1);
        int count = src->nSize;
        CString* source = src->pData;
        CString* dest = pThis->pData;
        if (count != 0)
        {
            do
            {
                count--;
                AssignFrom(dest, source);
                dest++;
                source++;
            }
            while (count != 0);
        }
    }
    /// <summary>
    /// Assigns at nIndex, first growing the array to nIndex + 1 elements when nIndex is at or
    /// beyond the current size. Example: size 2 and nIndex 4 grows to 5, leaving slots 2 and 3 as
    /// SetSize makes them. Negative indexes are not checked.
    /// </summary>
    internal static void SetAtGrow(CStringArray* pThis, int nIndex, sbyte* newElement)
    {
        if (nIndex >= pThis->nSize)
        {
            SetSize(pThis, nIndex + 1, -1);
        }
        AssignFrom(pThis->pData + nIndex, newElement);
    }
    /// <summary>
    /// Same growth rule as the overload above, copying from another CString instead of a C string.
    /// </summary>
    internal static void SetAtGrow(CStringArray* pThis, int nIndex, CString* newElement)
    {
        if (nIndex >= pThis->nSize)
        {
            SetSize(pThis, nIndex + 1, -1);
        }
        AssignFrom(pThis->pData + nIndex, newElement);
    }
    /// <summary>
    /// InsertEmpty is called for nCount slots at nIndex. Each of slots nIndex to nIndex + nCount -
    /// 1 then receives a copy of the same newElement.
    /// </summary>
    internal static void InsertAt(CStringArray* pThis, int nIndex, CString* newElement, int nCount)
    {
        InsertEmpty(pThis, nIndex, nCount);
        if (nCount != 0)
        {
            int position = nIndex;
            do
            {
                nCount--;
                CString* element = pThis->pData + position;
                position++;
                AssignFrom(element, newElement);
            }
            while (nCount != 0);
        }
    }
    /// <summary>
    /// Removes nCount elements at nIndex: their references are dropped first, then the tail is
    /// moved down over the gap and the size reduced. Example: size 5, nIndex 1, nCount 2 releases
    /// slots 1 and 2, moves slots 3 and 4 to 1 and 2, and leaves size 3. Slots past the new size
    /// still hold the moved pointers but lie outside nSize.
    /// </summary>
    internal static void RemoveAt(CStringArray* pThis, int nIndex, int nCount)
    {
        CString* data;
        int count = nCount;
        CString* element = pThis->pData + nIndex;
        if (nCount != 0)
        {
            do
            {
                count--;
                ReleaseRef(element);
                element++;
            }
            while (count != 0);
        }
        // moveCount counts the elements after the removed range and is 0 when the removal reaches
        // the end. The memmove byte count is that number shifted left by 2, four bytes per
        // element.
        int moveCount = pThis->nSize - nIndex - nCount;
        if (moveCount != 0)
        {
            data = pThis->pData;
            memmove(data + nIndex, data + (nIndex + nCount), (uint)(moveCount << 2));
        }
        pThis->nSize -= nCount;
    }
    /// <summary>
    /// Overwrites an existing slot. Unlike SetAtGrow there is no size check, so nIndex must be
    /// below nSize.
    /// </summary>
    internal static void SetAt(CStringArray* pThis, int nIndex, CString* newElement)
    {
        AssignFrom(pThis->pData + nIndex, newElement);
    }
    internal static int GetSize(CStringArray* pThis)
    {
        return pThis->nSize;
    }
    /// <summary>
    /// Points the string at emptyStringChars without touching any reference count. Use it only on
    /// storage that holds no reference yet; an existing buffer would keep its count unchanged.
    /// </summary>
    internal static void InitializeString(CString* pThis)
    {
        pThis->pchData = emptyStringChars;
    }
    /// <summary>
    /// Converts a NUL-terminated UTF-16 string to the ANSI code page (code page 0), writing at most
    /// count bytes. It returns WideCharToMultiByte's length, which counts the terminator because
    /// the source length is passed as -1. A zero count with a non-null buffer returns 0 without
    /// converting.
    /// </summary>
    internal static int ConvertWideToMultiByte(sbyte* mbstr, char* wcstr, uint count)
    {
        int mbstrLen;
        int result;
        if (count == 0 && mbstr != null)
        {
            result = 0;
        }
        else
        {
            mbstrLen = WideCharToMultiByte(0, 0, wcstr, -1, mbstr, (int)count, null, null);
            if (mbstrLen > 0)
            {
                // The last written byte is forced to NUL so the output always ends in a
                // terminator. A result of 0 means the conversion failed, and nothing is written.
                mbstr[mbstrLen - 1] = 0;
            }
            result = mbstrLen;
        }
        return result;
    }
    /// <summary>
    /// The reverse of ConvertWideToMultiByte: ANSI code page to UTF-16, with count in characters.
    /// The same zero-count rule applies, and the terminator is forced at index wcsLen - 1.
    /// </summary>
    internal static int ConvertMultiByteToWide(char* wcstr, sbyte* mbstr, uint count)
    {
        int wcsLen;
        if (count == 0 && wcstr != null)
        {
            return 0;
        }
        wcsLen = MultiByteToWideChar(0, 0, mbstr, -1, wcstr, (int)count);
        if (wcsLen > 0)
        {
            wcstr[wcsLen - 1] = '\0';
        }
        return wcsLen;
    }
    /// <summary>
    /// Repoints pThis at the shared empty string's characters without releasing the old buffer, so
    /// any reference it held is left as it was.
    /// </summary>
    internal static CString* AssignEmpty(CString* pThis)
    {
        CString* empty = GetEmptyString();
        pThis->pchData = empty->pchData;
        return pThis;
    }
    /// <summary>
    /// Allocates one block holding the 12-byte header, nLen characters and a terminator, hence nLen
    /// + 13 bytes, with a reference count of 1. Example: nLen 5 allocates 18 bytes, pchData points
    /// 12 bytes in, and the terminator sits at pchData[5]. nLen 0 allocates nothing and reuses the
    /// shared empty string instead.
    /// </summary>
    internal static void AllocateBuffer(CString* pThis, int nLen)
    {
        _CStringData* ptr;
        if (nLen == 0)
        {
            CString* empty = GetEmptyString();
            pThis->pchData = empty->pchData;
        }
        else
        {
            ptr = (_CStringData*)@new((uint)(nLen + 13));
            ptr->nAllocLength = nLen;
            ptr->nRefs = 1;
            *((sbyte*)ptr + 12 + nLen) = 0;
            ptr->nDataLength = nLen;
            // pchData always points just past the header, and the routines below find the header
            // by subtracting 12 from it.
            pThis->pchData = (sbyte*)ptr + 12;
        }
    }
    /// <summary>
    /// Blocks whose nAllocLength is zero are never deleted. AllocateBuffer gives every block it
    /// creates a nonzero length.
    /// </summary>
    internal static void FreeData(_CStringData* pData)
    {
        if (pData->nAllocLength != 0)
        {
            delete(pData);
        }
    }
    /// <summary>
    /// Drops this string's reference and deletes the block when the count falls to zero or below.
    /// The string is then pointed at the shared empty string, so it keeps no pointer to the
    /// released buffer.
    /// </summary>
    internal static void Detach(CString* pThis)
    {
        sbyte* chars;
        _CStringData* pData;
        chars = pThis->pchData;
        if (chars != null)
        {
            _CStringData* header = (_CStringData*)(chars - 12);
            if (header != null)
            {
                // InterlockedDecrement changes the count atomically. When strings sharing the
                // block are released on different threads, exactly one of them sees the count
                // reach zero.
                if (InterlockedDecrement(&header->nRefs) <= 0)
                {
                    chars = pThis->pchData;
                    if (chars != null)
                    {
                        pData = (_CStringData*)(chars - 12);
                    }
                    else
                    {
                        pData = null;
                    }
                    if (pData->nAllocLength != 0)
                    {
                        delete(pData);
                    }
                }
                CString* empty = GetEmptyString();
                pThis->pchData = empty->pchData;
            }
        }
    }
    /// <summary>
    /// Applies the same release rule as Detach to a bare header: decrement atomically, then delete
    /// only at zero or below and only with a nonzero nAllocLength. A null header is ignored.
    /// </summary>
    internal static void ReleaseData(_CStringData* pData)
    {
        if (pData != null && InterlockedDecrement(&pData->nRefs) <= 0 && pData->nAllocLength != 0)
        {
            delete(pData);
        }
    }
    /// <summary>
    /// Works like Detach except that pchData is not reset, so the CString can still point at a
    /// block that has just been deleted.
    /// </summary>
    internal static void ReleaseRef(CString* pThis)
    {
        sbyte* chars;
        _CStringData* pData;
        chars = pThis->pchData;
        if (chars != null)
        {
            _CStringData* header = (_CStringData*)(chars - 12);
            if (header != null && InterlockedDecrement(&header->nRefs) <= 0)
            {
                chars = pThis->pchData;
                if (chars != null)
                {
                    pData = (_CStringData*)(chars - 12);
                }
                else
                {
                    pData = null;
                }
                if (pData->nAllocLength != 0)
                {
                    delete(pData);
                }
            }
        }
    }
    /// <summary>
    /// A null source is treated as the empty string: length 0 is passed to AssignCopy, which does
    /// the actual copy.
    /// </summary>
    internal static CString* AssignFrom(CString* pThis, sbyte* lpsz)
    {
        int length;
        if (lpsz == null)
        {
            length = 0;
        }
        else
        {
            length = lstrlenA(lpsz);
        }
        AssignCopy(pThis, length, lpsz);
        return pThis;
    }
    /// <summary>
    /// The source length comes from its header's nDataLength rather than from scanning for a
    /// terminator.
    /// </summary>
    internal static CString* AssignFrom(CString* pThis, CString* @string)
    {
        sbyte* chars;
        _CStringData* pData;
        chars = @string->pchData;
        if (chars != null)
        {
            pData = (_CStringData*)(chars - 12);
        }
        else
        {
            pData = null;
        }
        AssignCopy(pThis, pData->nDataLength, chars);
        return pThis;
    }
    internal static int FindChar(CString* pThis, sbyte ch)
    {
        return FindChar(pThis, ch, 0);
    }
    /// <summary>
    /// Returns the index of the first ch at or after nStart, or -1. An nStart at or past the string
    /// length returns -1 before any search. _mbschr steps over multibyte characters, so ch matches
    /// only a whole character. Example: "abcab", ch 'b', nStart 2 gives 4.
    /// </summary>
    internal static int FindChar(CString* pThis, sbyte ch, int nStart)
    {
        sbyte* chars;
        _CStringData* pData;
        sbyte* found;
        long result;
        chars = pThis->pchData;
        if (chars != null)
        {
            pData = (_CStringData*)(chars - 12);
        }
        else
        {
            pData = null;
        }
        if (nStart >= pData->nDataLength)
        {
            return -1;
        }
        found = (sbyte*)_mbschr((byte*)(chars + nStart), (byte)ch);
        if (found == null)
        {
            result = -1L;
        }
        else
        {
            // The index is measured from the start of the string, not from nStart.
            result = found - pThis->pchData;
        }
        return (int)result;
    }
    /// <summary>
    /// Returns the index of the first character of pchData that appears in lpszCharSet, found with
    /// the multibyte-aware _mbspbrk, or -1 when none does.
    /// </summary>
    internal static int FindOneOf(CString* pThis, sbyte* lpszCharSet)
    {
        sbyte* found;
        long result;
        found = (sbyte*)_mbspbrk((byte*)pThis->pchData, (byte*)lpszCharSet);
        if (found == null)
        {
            result = -1L;
        }
        else
        {
            result = found - pThis->pchData;
        }
        return (int)result;
    }
    /// <summary>
    /// CopyBeforeWrite runs before pchData is read, so the in-place _mbsupr change is made to
    /// whatever buffer it leaves there. The next four methods follow the same order.
    /// </summary>
    internal static void MakeUpper(CString* pThis)
    {
        CopyBeforeWrite(pThis);
        _mbsupr((byte*)pThis->pchData);
    }
    internal static void MakeLower(CString* pThis)
    {
        CopyBeforeWrite(pThis);
        _mbslwr((byte*)pThis->pchData);
    }
    internal static void ReverseString(CString* pThis)
    {
        CopyBeforeWrite(pThis);
        _mbsrev((byte*)pThis->pchData);
    }
    /// <summary>
    /// CharToOemA is given the same buffer as both source and destination, so it converts in place.
    /// </summary>
    internal static void ToOem(CString* pThis)
    {
        sbyte* pchData;
        CopyBeforeWrite(pThis);
        pchData = pThis->pchData;
        CharToOemA(pchData, pchData);
    }
    internal static void FromOem(CString* pThis)
    {
        sbyte* pchData;
        CopyBeforeWrite(pThis);
        pchData = pThis->pchData;
        OemToCharA(pchData, pchData);
    }
    internal static sbyte* ReverseMbs(sbyte* _s1)
    {
        return (sbyte*)_mbsrev((byte*)_s1);
    }
    internal static sbyte* LowerMbs(sbyte* _String)
    {
        return (sbyte*)_mbslwr((byte*)_String);
    }
    internal static sbyte* _tcsupr(sbyte* _String)
    {
        return (sbyte*)_mbsupr((byte*)_String);
    }
    internal static sbyte* FindAnyOfSet(sbyte* _S, sbyte* _P)
    {
        return (sbyte*)_mbspbrk((byte*)_S, (byte*)_P);
    }
    internal static sbyte* FindAnyOf(sbyte* _s1, sbyte* _s2)
    {
        return (sbyte*)_mbspbrk((byte*)_s1, (byte*)_s2);
    }
    internal static sbyte* FindCharMbs(sbyte* _S, uint _C)
    {
        return (sbyte*)_mbschr((byte*)_S, _C);
    }
    internal static sbyte* FindByte(sbyte* _s1, uint _c)
    {
        return (sbyte*)_mbschr((byte*)_s1, _c);
    }
    /// <summary>
    /// Returns the length of a NUL-terminated string in bytes. A null pointer counts as 0 rather
    /// than being passed to lstrlenA.
    /// </summary>
    internal static int SafeLength(sbyte* lpsz)
    {
        int length;
        if (lpsz == null)
        {
            length = 0;
        }
        else
        {
            length = lstrlenA(lpsz);
        }
        return length;
    }
    /// <summary>
    /// The inverse of GetData: the characters start 12 bytes after the header.
    /// </summary>
    internal static sbyte* DataPointer(_CStringData* pThis)
    {
        return (sbyte*)((long)pThis + 12L);
    }
    /// <summary>
    /// Returns the header 12 bytes before the characters, or null when pchData is null.
    /// </summary>
    internal static _CStringData* GetData(CString* pThis)
    {
        if (pThis->pchData != null)
        {
            return (_CStringData*)(pThis->pchData - 12);
        }
        return null;
    }
    /// <summary>
    /// Returns 1 when no byte of s1 is a letter according to isalpha, and 0 at the first letter
    /// found; an empty string returns 1. Example: "123-45" gives 1, "12a" gives 0.
    /// </summary>
    internal static int HasNoLetters(sbyte* s1)
    {
        int result;
        sbyte* cursor;
        result = 1;
        cursor = s1;
        if (*s1 != 0)
        {
            do
            {
                if (isalpha(*cursor) != 0)
                {
                    result = 0;
                    break;
                }
                cursor++;
            }
            while (*cursor != 0);
        }
        return result;
    }
    /// <summary>
    /// Measures src and allocates a zero-filled buffer twice that length. ConvertBuffer writes the
    /// converted text there, which is then assigned to out and freed. If calloc fails, out is left
    /// unchanged.
    /// </summary>
    internal static void ConvertAndAssign(sbyte* src, CString* @out)
    {
        sbyte* lpstrDest;
        sbyte* end;
        end = src;
        if (*src != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        lpstrDest = (sbyte*)calloc((uint)((int)(end - src) << 1), 1U);
        if (lpstrDest != null)
        {
            ConvertBuffer(src, lpstrDest);
            AssignFrom(@out, lpstrDest);
            free(lpstrDest);
        }
    }
    /// <summary>
    /// Follows the same steps as ConvertAndAssign, with ConvertIso2022ToSjis as the converter. That
    /// converter writes no more bytes than it reads, plus one terminator.
    /// </summary>
    internal static void ConvertAndAssignNative(sbyte* src, CString* @out)
    {
        sbyte* lpstrDest;
        sbyte* end;
        end = src;
        if (*src != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        lpstrDest = (sbyte*)calloc((uint)((int)(end - src) << 1), 1U);
        if (lpstrDest != null)
        {
            ConvertIso2022ToSjis(src, lpstrDest);
            AssignFrom(@out, lpstrDest);
            free(lpstrDest);
        }
    }
    /// <summary>
    /// Decodes nLen bytes of quoted-printable text at pch, converts the result from ISO-2022-JP to
    /// Shift-JIS and assigns it to out. Both temporary buffers are freed before returning.
    /// </summary>
    internal static void ConvertLeadingAndAssign(sbyte* pch, int nLen, CString* @out)
    {
        sbyte* lpstrDest;
        sbyte saved;
        lpstrDest = (sbyte*)calloc((uint)(nLen << 1), 1U);
        if (lpstrDest != null)
        {
            // The byte after the range is saved and replaced by NUL so the decoder stops after
            // nLen bytes, then restored. pch[nLen] must therefore be writable.
            saved = pch[nLen];
            pch[nLen] = 0;
            QuotedPrintableDecode(pch, lpstrDest);
            pch[nLen] = saved;
            var end = lpstrDest;
            if (*lpstrDest != 0)
            {
                do
                {
                    end++;
                }
                while (*end != 0);
            }
            // One byte more than the decoded length is enough, because the ISO-2022-JP conversion
            // never grows the text and only adds a terminator.
            sbyte* lpstrDest2 = (sbyte*)calloc((uint)((int)(end - lpstrDest) + 1), 1U);
            if (lpstrDest2 != null)
            {
                ConvertIso2022ToSjis(lpstrDest, lpstrDest2);
                AssignFrom(@out, lpstrDest2);
                free(lpstrDest2);
            }
            free(lpstrDest);
        }
    }
    /// <summary>
    /// Converts ISO-2022-JP text to Shift-JIS using three modes switched by escape sequences. Mode
    /// 0 copies single bytes, mode 1 turns JIS X 0208 byte pairs into Shift-JIS pairs, and mode 2
    /// turns single bytes into half-width katakana by adding 128. Escape sequences produce no
    /// output, so the output is never longer than the input. The result is NUL-terminated, and its
    /// length without the terminator is returned.
    /// </summary>
    internal static int ConvertIso2022ToSjis(sbyte* @in, sbyte* @out)
    {
        sbyte* start = @out;
        int mode = 0;
        sbyte current = *@in;
        if (current != 0)
        {
            do
            {
                bool switched = false;
                if (current == 27)
                {
                    sbyte next = @in[1];
                    if (next == 40 && @in[2] == 66)
                    {
                        mode = 0;
                        @in += 3;
                        switched = true;
                    }
                    else if (next == 40 && @in[2] == 73)
                    {
                        mode = 2;
                        @in += 3;
                        switched = true;
                    }
                    else if (next != 0)
                    {
                        sbyte third = @in[2];
                        if (third != 0 && next == 36 && (third == 66 || third == 64))
                        {
                            @in += 3;
                            mode = 1;
                            switched = true;
                        }
                    }
                }
                if (!switched)
                {
                    if (mode == 0)
                    {
                        // In mode 0, ESC ( J is skipped without a mode change, so the text after
                        // it is copied like ASCII.
                        if (current == 27 && @in[1] == 40 && @in[2] == 74)
                        {
                            @in += 3;
                        }
                        else
                        {
                            *@out = current;
                            @out++;
                            @in++;
                        }
                    }
                    else if (mode == 1)
                    {
                        sbyte second = @in[1];
                        bool copyByte = true;
                        if (current == 27)
                        {
                            if (second != 0)
                            {
                                sbyte third = @in[2];
                                if (third != 0 && second == 40 && (third == 66 || third == 74))
                                {
                                    @in += 3;
                                    mode = 0;
                                    copyByte = false;
                                }
                            }
                        }
                        else if ((byte)(current + 223) <= 93 && (byte)(second + 223) <= 93)
                        {
                            int leadOffset;
                            if (current >= 95)
                            {
                                leadOffset = 176;
                            }
                            else
                            {
                                leadOffset = 112;
                            }
                            *@out = (sbyte)(((current + 1) >> 1) + leadOffset);
                            @out++;
                            int trailOffset;
                            if (current % 2 != 0)
                            {
                                if (second <= 95)
                                {
                                    trailOffset = 31;
                                }
                                else
                                {
                                    trailOffset = 32;
                                }
                            }
                            else
                            {
                                trailOffset = 126;
                            }
                            *@out = (sbyte)(second + trailOffset);
                            @out++;
                            @in += 2;
                            copyByte = false;
                        }
                        // In mode 1, bytes outside the pair range, such as CR and LF, and
                        // unrecognised escapes are copied unchanged, one byte at a time.
                        if (copyByte)
                        {
                            *@out = current;
                            @out++;
                            @in++;
                        }
                    }
                    else if (mode == 2)
                    {
                        bool changed = false;
                        if (current == 27)
                        {
                            sbyte next = @in[1];
                            if (next == 40 && @in[2] == 66)
                            {
                                mode = 0;
                                @in += 3;
                                changed = true;
                            }
                            else if (next == 36 && @in[2] == 66)
                            {
                                mode = 1;
                                @in += 3;
                                changed = true;
                            }
                        }
                        // Every byte that is not a recognised escape gets 128 added. Example: 49
                        // becomes 177.
                        if (!changed)
                        {
                            *@out = (sbyte)(current + 128);
                            @out++;
                            @in++;
                        }
                    }
                }
                current = *@in;
            }
            while (current != 0);
        }
        *@out = 0;
        return (int)(@out - start);
    }
    /// <summary>
    /// Passes each four-byte group to DecodeQuad and skips other bytes one at a time. A group
    /// starts at a letter, digit, '+', '/' or '=' with at least four bytes left, and only that
    /// first byte is checked. The pointer DecodeQuad returns becomes the next write position.
    /// Example: "QUJD\r\n" hands "QUJD" to DecodeQuad and skips CR and LF. The output is
    /// NUL-terminated, and its length is returned.
    /// </summary>
    internal static int Base64Encode(sbyte* ach_in, sbyte* ach_out)
    {
        sbyte* end;
        sbyte ch;
        sbyte* source;
        int position;
        sbyte* dest;
        end = ach_in;
        if (*ach_in != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        int length;
        length = (int)(end - ach_in);
        source = ach_in;
        dest = ach_out;
        if (0 < length)
        {
            position = 0;
            do
            {
                ch = *source;
                if (position + 4 <= length && ((65 <= ch && ch <= 90) || (97 <= ch && ch <= 122) || (48 <= ch && ch <= 57) || 43 == ch || 47 == ch || 61 == ch))
                {
                    dest = DecodeQuad(source, dest);
                    source += 4;
                    position += 4;
                    continue;
                }
                source++;
                position++;
            }
            while (position < length);
        }
        *dest = 0;
        return (int)(dest - ach_out);
    }
    /// <summary>
    /// Decodes quoted-printable text. '=' followed by CR LF is a soft line break and is dropped,
    /// '=' followed by two hex digits becomes one byte, and all other bytes are copied. Example:
    /// "a=3Db" gives "a=b", since 3 * 16 + 13 = 61. The output never exceeds the input, is
    /// NUL-terminated, and its length is returned.
    /// </summary>
    internal static int QuotedPrintableDecode(sbyte* ach_in, sbyte* ach_out)
    {
        sbyte* end;
        sbyte* source;
        int position;
        sbyte* dest;
        sbyte ch;
        end = ach_in;
        if (*ach_in != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        int length;
        length = (int)(end - ach_in);
        source = ach_in;
        dest = ach_out;
        if (0 < length)
        {
            position = 0;
            do
            {
                ch = *source;
                // An escape needs three bytes within the string, so an '=' among the last two
                // bytes is copied literally.
                if (ch == 61 && position + 3 <= length)
                {
                    if (source[1] == 13 && source[2] == 10)
                    {
                        source += 3;
                        position += 3;
                        continue;
                    }
                    int high;
                    // Subtracting 48 maps '0' to '9' onto 0 to 9, 'A' to 'F' onto 17 to 22, and
                    // 'a' to 'f' onto 49 to 54. Any other character counts as 0. Example: "=G1"
                    // gives 'G' - 48 = 23, which falls to the default, so the byte is 1.
                    switch (source[1] - 48)
                    {
                        case 0:
                            high = 0;
                            break;
                        case 1:
                            high = 1;
                            break;
                        case 2:
                            high = 2;
                            break;
                        case 3:
                            high = 3;
                            break;
                        case 4:
                            high = 4;
                            break;
                        case 5:
                            high = 5;
                            break;
                        case 6:
                            high = 6;
                            break;
                        case 7:
                            high = 7;
                            break;
                        case 8:
                            high = 8;
                            break;
                        case 9:
                            high = 9;
                            break;
                        case 17:
                        case 49:
                            high = 10;
                            break;
                        case 18:
                        case 50:
                            high = 11;
                            break;
                        case 19:
                        case 51:
                            high = 12;
                            break;
                        case 20:
                        case 52:
                            high = 13;
                            break;
                        case 21:
                        case 53:
                            high = 14;
                            break;
                        case 22:
                        case 54:
                            high = 15;
                            break;
                        default:
                            high = 0;
                            break;
                    }
                    int low;
                    switch (source[2] - 48)
                    {
                        case 0:
                            low = 0;
                            break;
                        case 1:
                            low = 1;
                            break;
                        case 2:
                            low = 2;
                            break;
                        case 3:
                            low = 3;
                            break;
                        case 4:
                            low = 4;
                            break;
                        case 5:
                            low = 5;
                            break;
                        case 6:
                            low = 6;
                            break;
                        case 7:
                            low = 7;
                            break;
                        case 8:
                            low = 8;
                            break;
                        case 9:
                            low = 9;
                            break;
                        case 17:
                        case 49:
                            low = 10;
                            break;
                        case 18:
                        case 50:
                            low = 11;
                            break;
                        case 19:
                        case 51:
                            low = 12;
                            break;
                        case 20:
                        case 52:
                            low = 13;
                            break;
                        case 21:
                        case 53:
                            low = 14;
                            break;
                        case 22:
                        case 54:
                            low = 15;
                            break;
                        default:
                            low = 0;
                            break;
                    }
                    *dest = (sbyte)(high * 16 + low);
                    dest++;
                    source += 3;
                    position += 3;
                    continue;
                }
                *dest = ch;
                source++;
                position++;
                dest++;
            }
            while (position < length);
        }
        *dest = 0;
        return (int)(dest - ach_out);
    }
    /// <summary>
    /// Returns the value of one hex digit in either case, using the same mapping as the decoder
    /// above. A non-hex character returns 0, so it cannot be told apart from '0'.
    /// </summary>
    internal static int HexDigitValue(sbyte cChar)
    {
        switch (cChar - 48)
        {
            case 0:
                return 0;
            case 1:
                return 1;
            case 2:
                return 2;
            case 3:
                return 3;
            case 4:
                return 4;
            case 5:
                return 5;
            case 6:
                return 6;
            case 7:
                return 7;
            case 8:
                return 8;
            case 9:
                return 9;
            case 17:
            case 49:
                return 10;
            case 18:
            case 50:
                return 11;
            case 19:
            case 51:
                return 12;
            case 20:
            case 52:
                return 13;
            case 21:
            case 53:
                return 14;
            case 22:
            case 54:
                return 15;
            default:
                return 0;
        }
    }
    /// <summary>
    /// Returns the module handle of MailLib.dll within the executing assembly, found by module name
    /// through Marshal.GetHINSTANCE.
    /// </summary>
    internal static HINSTANCE__* GetInstanceHandle()
    {
        return (HINSTANCE__*)Marshal.GetHINSTANCE(Assembly.GetExecutingAssembly().GetModule("MailLib.dll")).ToPointer();
    }
    /// <summary>
    /// Cuts a trailing LF and then CR in place, and returns a pointer past a tag of tag_length
    /// bytes, the one byte after it and any spaces that follow. Example: "+OK  hello\r\n" with
    /// tag_length 3 is truncated to "+OK  hello", and a pointer to "hello" is returned. The string
    /// must be at least two bytes long, since the bytes at length - 1 and length - 2 are read.
    /// </summary>
    internal static sbyte* SkipTagAndSpaces(sbyte* lpLine, int tag_length)
    {
        int offset = tag_length + 1;
        if (lpLine[offset] == 32)
        {
            do
            {
                offset++;
            }
            while (lpLine[offset] == 32);
        }
        sbyte* end = lpLine;
        if (*lpLine != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        int length = (int)(end - lpLine);
        if (lpLine[length - 1] == 10)
        {
            lpLine[length - 1] = 0;
        }
        // The CR check uses the length measured before the LF was cut. A CR LF ending therefore
        // loses both bytes, while a lone CR at the end stays.
        if (lpLine[length - 2] == 13)
        {
            lpLine[length - 2] = 0;
        }
        return lpLine + offset;
    }
    /// <summary>
    /// Zeroes a trailing '.', CR, LF. Any other ending, or a string shorter than three bytes, is
    /// left as it is. Example: "line\r\n.\r\n" becomes "line\r\n".
    /// </summary>
    internal static void TrimDotCrlf(sbyte* lpBuf)
    {
        sbyte* end = lpBuf;
        if (*lpBuf != 0)
        {
            do
            {
                end++;
            }
            while (*end != 0);
        }
        int length = (int)(end - lpBuf);
        if (length >= 3 && lpBuf[length - 3] == 46 && lpBuf[length - 2] == 13 && lpBuf[length - 1] == 10)
        {
            lpBuf[length - 3] = 0;
            lpBuf[length - 2] = 0;
            lpBuf[length - 1] = 0;
        }
    }
    /// <summary>
    /// Returns a pointer into the array with no bounds check.
    /// </summary>
    internal static CString* GetAt(CStringArray* pThis, int nIndex)
    {
        return pThis->pData + nIndex;
    }
    /// <summary>
    /// Appends by calling SetAtGrow at the current size and returns the new element's index.
    /// </summary>
    internal static int Add(CStringArray* pThis, CString* newElement)
    {
        int nSize;
        nSize = pThis->nSize;
        SetAtGrow(pThis, nSize, newElement);
        return nSize;
    }
    /// <summary>
    /// Compares with _mbscmp, byte-wise over multibyte characters, and is true only on an exact,
    /// case-sensitive match. The bool is marshalled as a single byte.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsEqualTo(CString* s1, sbyte* s2)
    {
        return _mbscmp((byte*)s1->pchData, (byte*)s2) == 0;
    }
    /// <summary>
    /// Returns _mbscmp's sign: negative, zero or positive as pThis sorts before, equal to or after
    /// lpsz.
    /// </summary>
    internal static int CompareTo(CString* pThis, sbyte* lpsz)
    {
        return _mbscmp((byte*)pThis->pchData, (byte*)lpsz);
    }
    internal static int CompareMbs(sbyte* _s1, sbyte* _s2)
    {
        return _mbscmp((byte*)_s1, (byte*)_s2);
    }
    internal static int MessageBox(WindowHandle* hWnd, sbyte* lpText, sbyte* lpCaption, uint uType)
    {
        return MessageBoxA(hWnd, lpText, lpCaption, uType);
    }
    internal static sbyte* GetBuffer(CString* pThis)
    {
        return pThis->pchData;
    }
    internal static sbyte* FindSubstring(sbyte* _Str, sbyte* _SubStr)
    {
        return SearchSubstring(_Str, _SubStr);
    }
    internal static sbyte* FindCharPointer(sbyte* _Str, int _Ch)
    {
        return FindChar(_Str, _Ch);
    }
    /// <summary>
    /// Releases the core's contents through ReleaseImap4Core, then frees the object only when bit 0
    /// of flags is set. The pointer is returned either way.
    /// </summary>
    internal static void* DestroyImap4Core(Imap4Core* core, uint flags)
    {
        ReleaseImap4Core(core);
        if ((flags & 1) != 0)
        {
            delete(core);
        }
        return core;
    }
    internal static std._Iterator_base* ResetIterator(std._Iterator_base* pThis)
    {
        pThis->_Unused = 0;
        return pThis;
    }
    /// <summary>
    /// Placement form: nothing is allocated, and _Where comes back as the object's address. The
    /// matching delete below does nothing.
    /// </summary>
    internal static void* ConstructAt(uint __unnamed000, void* _Where)
    {
        return _Where;
    }
    internal static void delete(void* _Ptr, void* _Where)
    {
    }
    /// <summary>
    /// The message is read by GetRecordText from the record stored 12 bytes into the exception
    /// object.
    /// </summary>
    internal static sbyte* GetWhat(std.logic_error* pThis)
    {
        return GetRecordText((ElementRecord*)((long)pThis + 12L));
    }
    /// <summary>
    /// Unloads the SSL library and its error strings, then frees the context object when bit 0 of
    /// flags is set.
    /// </summary>
    internal static void* DestroySsl(SslContextHandle* context, uint flags)
    {
        UnloadLibrary(context);
        if ((flags & 1) != 0)
        {
            delete(context);
        }
        return context;
    }
    /// <summary>
    /// WSACleanup runs only when the byte 160 bytes into the core is nonzero. 0 is returned either
    /// way.
    /// </summary>
    internal static short CleanupSocketsFor(Imap4Core* core)
    {
        if (*(byte*)((long)core + 160L) != 0)
        {
            WSACleanup();
        }
        return 0;
    }
}
