// The native types of the mixed assembly: the 32-bit MFC, MSVC runtime, std, Win32, Winsock and
// OpenSSL layouts the code reads at fixed offsets.
global using ElementRecord = std.ElementRecord;
global using EmptyBlockA = std.EmptyBlockA;
global using EmptyBlockB = std.EmptyBlockB;
global using HandleCell = CrtImplementationDetails.HandleCell;
using System.Runtime.InteropServices;

namespace MailLib
{
    [StructLayout(LayoutKind.Sequential, Size = 10468)] internal struct SmtpCore { }
    [StructLayout(LayoutKind.Sequential, Size = 33768)] internal struct Pop3Core { }
    [StructLayout(LayoutKind.Sequential, Size = 57696)] internal struct Imap4Core { }
}

namespace Microsoft.VisualC
{
    [System.AttributeUsage(System.AttributeTargets.All)] internal sealed class DebugInfoInPDBAttribute : System.Attribute { }
    [System.AttributeUsage(System.AttributeTargets.All)]
    internal sealed class MiscellaneousBitsAttribute : System.Attribute { public MiscellaneousBitsAttribute(int bits) { } }
}

namespace std
{
    /// <summary>A std::string in its 32-bit MSVC layout, the element of ElementVector.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)] internal struct ElementRecord { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct exception { }
    [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct logic_error { }
    internal struct _Iterator_base { public int _Unused; }
}

/// <summary>An MFC CString: one 4-byte slot holding the 32-bit address of its characters.</summary>
internal unsafe struct CString
{
    private uint slot;
    public sbyte* pchData { get => (sbyte*)slot; set => slot = (uint)value; }
}

/// <summary>The header before a CString's characters.</summary>
internal struct _CStringData { public int nRefs; public int nDataLength; public int nAllocLength; }

/// <summary>An MFC CStringArray without its vtable: a 32-bit array of CString slots, size, capacity, growth.</summary>
internal unsafe struct CStringArray
{
    private uint data;
    public int nSize;
    public int nMaxSize;
    public int nGrowBy;
    public CString* pData { get => (CString*)data; set => data = (uint)value; }
}

/// <summary>The per-connection SSL record from LocalAlloc; OpenSSL objects stay in real pointers.</summary>
internal unsafe struct _SSL_INFO { public ssl_st* hSsl; public ssl_ctx_st* hCtx; public int nVerifyDepth; }
internal struct SslContextHandle { public int nLoaded; }
internal struct ssl_st { }
internal struct ssl_ctx_st { }
internal struct ssl_method_st { }
internal struct x509_st { }
internal struct x509_store_st { }
internal struct x509_store_ctx_st { }
internal struct evp_pkey_st { }
internal struct stack_st { }
internal struct PKCS12 { }
internal struct _iobuf { }
internal struct HINSTANCE__ { }
internal struct HKEY__ { }
internal struct WindowHandle { }
internal struct _OVERLAPPED { }
internal struct _EXCEPTION_POINTERS { }
internal struct _s__ThrowInfo { }
[StructLayout(LayoutKind.Sequential, Size = 28)] internal struct tagMSG { }
[StructLayout(LayoutKind.Sequential, Size = 136)] internal struct _OFSTRUCT { }
[StructLayout(LayoutKind.Sequential, Size = 48)] internal struct _stat64i32 { }
[StructLayout(LayoutKind.Sequential, Size = 172)] internal struct _TIME_ZONE_INFORMATION { public int Bias; }
[StructLayout(LayoutKind.Sequential, Size = 400)] internal struct WSAData { }
internal struct tm { public int tm_sec, tm_min, tm_hour, tm_mday, tm_mon, tm_year, tm_wday, tm_yday, tm_isdst; }
internal unsafe struct fd_set { public uint fd_count; public fixed uint fd_array[64]; }
internal struct timeval { public int tv_sec; public int tv_usec; }
internal unsafe struct sockaddr { public ushort sa_family; public ushort sin_port; public uint sin_addr; public fixed byte sin_zero[8]; }
/// <summary>The C library's own hostent, read where it puts it (64-bit pointers).</summary>
internal unsafe struct hostent { public sbyte* h_name; public sbyte** h_aliases; public int h_addrtype; public int h_length; public byte** h_addr_list; }
[StructLayout(LayoutKind.Sequential, Size = 88)] internal struct MD5_CTX { }

// std::vector<int> and std::vector<std::string> (16 bytes: proxy, first, last, end) and their helpers.
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct IntVector { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct ElementVector { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct IntIterator { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct IntIterator2 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct EntryIterator { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ElementIterator { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IntAllocatorHolder { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ElementAllocatorHolder { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IteratorProxy { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IteratorProxyTag { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct _Container_base { }
internal struct random_access_iterator_tag { }
internal struct forward_iterator_tag { }
internal struct _Range_checked_iterator_tag { }
internal struct _Scalar_ptr_iterator_tag { }
internal struct _Nonscalar_ptr_iterator_tag { }
internal struct _Undefined_move_tag { }
internal struct _Swap_move_tag { }
internal struct _Unchanged_checked_iterator_base_type_tag { }

// The C++/CLI runtime's handle cells (4-byte GCHandle slots) and module markers.
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HandleSlot { }
internal static class CrtImplementationDetails
{
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HandleCell { }
    internal struct ThisModule { }
    internal static class Progress { internal struct State { public int Value; } }
}
