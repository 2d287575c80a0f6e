/*
 * Declares the pinned static fields and the table of native entry points that this class calls
 * directly: OpenSSL for contexts, certificates, handshakes, reads, writes and error text; Winsock
 * for sockets; the C runtime for strings, memory, files and time; and Win32 for code pages, the
 * registry, message pumping and module loading. Every field is pinned at a fixed address, so
 * native code can keep a pointer to it across garbage collections. The OpenSSL entries impose an
 * order: library init and error strings, then a context built from a method table and loaded with
 * trust and keys, then SSL_new, SSL_set_fd and SSL_connect, then reads and writes. Teardown runs
 * in reverse: SSL_shutdown, SSL_free, SSL_CTX_free, then closesocket and WSACleanup.
 */
using System;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using Microsoft.Win32;

unsafe internal partial class Module1
{
    /// <summary>
    /// FixedAddressValueType keeps this field's address constant for its whole lifetime. An int*
    /// taken from it therefore stays valid, which is the kind of pointer InterlockedIncrement and
    /// InterlockedDecrement below expect.
    /// </summary>
    [FixedAddressValueType]
    internal static int Counter;

    /// <summary>
    /// State is a value type, because FixedAddressValueType applies only to value types. There is
    /// one pinned copy for every caller. Two threads reading and writing it without a lock get no
    /// ordering guarantee from the field itself.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State CurrentState;

    /// <summary>
    /// Like every static bool, it reads false until some code assigns it.
    /// </summary>
    [FixedAddressValueType]
    internal static bool IsActive;

    /// <summary>
    /// Has the same type as CurrentState and NextState, so plain assignment moves a whole State
    /// value between the three slots as a copy, not a shared reference.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State PreviousState;

    /// <summary>
    /// A plain int, so depth++ from managed code is a read-modify-write that is not atomic. Only
    /// the interlocked calls below, given its fixed address, change it atomically.
    /// </summary>
    [FixedAddressValueType]
    internal static int Depth;

    /// <summary>
    /// Holds a copied value rather than a reference, so changing NextState after assigning it
    /// elsewhere does not alter the earlier copy.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State NextState;

    /// <summary>
    /// Zero-initialized like every static until assigned, so a reader that runs first sees the
    /// State value with all fields zero.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress.State DefaultState;

    /// <summary>
    /// Unsigned, so subtracting past zero in unchecked arithmetic wraps to a very large value
    /// instead of going negative.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Pinned like the fields above, so native code that holds its address keeps seeing the same
    /// storage.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.HandleCell ExitPoint;

    /// <summary>
    /// Typed as a pointer to unmanaged parameterless function pointers. It can address a contiguous
    /// run of such entries, each called with no arguments and no result.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// Has the same type as the field above. Two pointers into one array bound a half-open range,
    /// and subtracting them gives the number of entries between them.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// The OpenSSL entries are found through the win32 stand-in, which links OpenSSL, and give no
    /// calling convention, unlike the Win32 and C runtime entries further down. PreserveSig keeps the signature exactly as declared.
    /// SuppressUnmanagedCodeSecurity skips the code-access-security stack walk on every call.
    /// SSL_shutdown sends the close-notify alert; a result of 0 means the peer's alert has not yet
    /// arrived, and a second call completes a two-way close.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_shutdown(ssl_st* p0);

    /// <summary>
    /// Returns the number of decrypted bytes placed in p1, at most p2, and often fewer than asked.
    /// A caller that needs a full record must loop. A result of zero or below is passed with the
    /// same ssl_st to SSL_get_error, which tells a closed connection from a retryable want-read or
    /// want-write.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_read(ssl_st* p0, void* p1, int p2);

    /// <summary>
    /// p2 is a byte count. On a non-blocking socket, a write that reports want-write must be
    /// repeated with the same buffer and length. A positive result is the number of bytes accepted.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_write(ssl_st* p0, void* p1, int p2);

    /// <summary>
    /// Maps a verification code, such as the result of SSL_get_verify_result, to static text. The
    /// returned pointer belongs to OpenSSL and is never freed by the caller.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe sbyte* X509_verify_cert_error_string(int p0);

    /// <summary>
    /// Reports the outcome of peer-certificate checking from the last handshake, where zero
    /// (X509_V_OK) means it passed. It means something only after SSL_connect has completed. No
    /// certificate at all also yields zero, so a caller must check separately that one was
    /// presented.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_get_verify_result(ssl_st* p0);

    /// <summary>
    /// p1 must be the exact return value of the SSL_connect, SSL_read, SSL_write or SSL_shutdown
    /// just made on p0. The result sorts it into want-read, want-write, zero-return for a clean
    /// close, or syscall and ssl for hard failures. Other OpenSSL calls in between can disturb the
    /// thread's error queue that it consults.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_get_error(ssl_st* p0, int p1);

    /// <summary>
    /// Runs the client side of the handshake over the descriptor attached by SSL_set_fd, so that
    /// call must come first. It returns 1 on success. On a non-blocking socket it may return zero
    /// or below with want-read or want-write, and is called again once select reports the socket
    /// ready.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_connect(ssl_st* p0);

    /// <summary>
    /// Releases the connection object from SSL_new together with its buffers, and the pointer must
    /// not reach any SSL_ call afterwards. The socket attached with SSL_set_fd stays open and still
    /// needs closesocket.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void SSL_free(ssl_st* p0);

    /// <summary>
    /// p1 is an int, while socket below returns an unsigned handle, so the caller converts it. The
    /// call returns 1 on success and 0 if the internal socket BIO could not be created.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_set_fd(ssl_st* p0, int p1);

    /// <summary>
    /// Stores an opaque pointer in slot p1 of the connection. OpenSSL neither copies nor frees what
    /// p2 points to, so that memory must outlive the connection. A verify callback reaches it again
    /// through SSL_get_ex_data.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_set_ex_data(ssl_st* p0, int p1, void* p2);

    /// <summary>
    /// Creates a per-connection object that takes the verify settings, trust store and key from the
    /// context as they stand at this moment, so the context is configured first. It returns null on
    /// failure, and ERR_get_error then gives the reason.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe ssl_st* SSL_new(ssl_ctx_st* p0);

    /// <summary>
    /// Adds OpenSSL's built-in trust locations to the context's lookups and returns 1 on success.
    /// It adds to, rather than replaces, locations given to SSL_CTX_load_verify_locations.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_set_default_verify_paths(ssl_ctx_st* p0);

    /// <summary>
    /// p1 names a PEM file of trusted certificates and p2 a hashed directory; either may be null,
    /// but not both. It returns 1 on success, or 0 with the reason on the error queue.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_load_verify_locations(ssl_ctx_st* p0, sbyte* p1, sbyte* p2);

    /// <summary>
    /// Drops one reference to the context, and each ssl_st from SSL_new holds its own reference.
    /// The memory goes only after those are freed too, and a store installed with
    /// SSL_CTX_set_cert_store is freed along with it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void SSL_CTX_free(ssl_ctx_st* p0);

    /// <summary>
    /// Limits how long a chain verification accepts; a chain longer than the limit fails with a
    /// depth error. The callback side can see where that error happened through
    /// X509_STORE_CTX_get_error_depth.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void SSL_CTX_set_verify_depth(ssl_ctx_st* p0, int p1);

    /// <summary>
    /// Supplies the pointer OpenSSL hands to the password callback when it decrypts an encrypted
    /// PEM key. Only the pointer is stored, so its memory must stay valid until the key has been
    /// loaded.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void SSL_CTX_set_default_passwd_cb_userdata(ssl_ctx_st* p0, void* p1);

    /// <summary>
    /// A general control entry behind many OpenSSL macros: p1 selects the command, p2 and p3 carry
    /// its integer and pointer arguments, and what the return means depends on the command.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_ctrl(ssl_ctx_st* p0, int p1, int p2, void* p3);

    /// <summary>
    /// The Win32 entries use DllImport with StdCall, the Win32 convention, and SetLastError, so the
    /// runtime captures the thread's last error right after the call for Marshal.GetLastWin32Error.
    /// LocalFree returns null on success and gives back the same handle on failure, the reverse of
    /// how most allocators signal errors.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe void* LocalFree(void* p0);

    /// <summary>
    /// Removes and returns the oldest code from this thread's OpenSSL error queue, or zero when it
    /// is empty. Looping until zero drains every reason, so stale entries are not mistaken for the
    /// cause of the next failure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern uint ERR_get_error();

    /// <summary>
    /// Formats a code from ERR_get_error. With p1 null it writes into a static area that the next
    /// call overwrites; a non-null p1 must hold at least 256 bytes.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe sbyte* ERR_error_string(uint p0, sbyte* p1);

    /// <summary>
    /// Builds a context from one of the method tables below, and that method fixes which protocol
    /// versions the handshake may use. SSL_library_init must already have run, and the call returns
    /// null on failure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe ssl_ctx_st* SSL_CTX_new(ssl_method_st* p0);

    /// <summary>
    /// Each of these method functions returns a static table owned by OpenSSL that is never freed.
    /// They differ only in the protocol version a context built from them speaks.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe ssl_method_st* SSLv2_client_method();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe ssl_method_st* SSLv3_client_method();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe ssl_method_st* TLSv1_client_method();

    /// <summary>
    /// Unlike the three fixed-version methods above, this one negotiates the highest version that
    /// both sides have enabled.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe ssl_method_st* SSLv23_client_method();

    /// <summary>
    /// p0 holds the allocation flags and p1 the size in bytes. The call returns null on failure,
    /// and the reason comes from the captured last error. The block goes back through LocalFree,
    /// not free or delete, because each allocator tracks only its own blocks.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe void* LocalAlloc(uint p0, uint p1);

    /// <summary>
    /// Replaces the context's trust store with p1 and takes ownership of it: the old store is
    /// freed, and p1 is later freed by SSL_CTX_free. The caller must neither free p1 nor share it
    /// with a second context.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void SSL_CTX_set_cert_store(ssl_ctx_st* p0, x509_store_st* p1);

    /// <summary>
    /// Adds a trusted certificate, and the store takes its own reference. The caller therefore
    /// still releases its x509_st with X509_free.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int X509_STORE_add_cert(x509_store_st* p0, x509_st* p1);

    /// <summary>
    /// Decodes one DER certificate from *p1, reading at most p2 bytes, and advances *p1 past what
    /// it consumed, so a copy of the pointer is passed if the start is still needed. For example, a
    /// 1,200-byte certificate in a 4,096-byte buffer moves *p1 forward by 1,200. With p0 null it
    /// returns a new x509_st, or null on malformed input.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe x509_st* d2i_X509(x509_st** p0, byte** p1, int p2);

    /// <summary>
    /// Returns an empty store, or null on failure. Once the store is given to
    /// SSL_CTX_set_cert_store, the context owns it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe x509_store_st* X509_STORE_new();

    /// <summary>
    /// Confirms that the key loaded into the context matches the certificate loaded into it. It can
    /// only be called after both have been loaded, and returns 1 on a match.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_check_private_key(ssl_ctx_st* p0);

    /// <summary>
    /// p2 selects the file encoding, PEM or ASN.1. An encrypted PEM key is decrypted through the
    /// password callback and its user data, so those are set before this call.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_use_PrivateKey_file(ssl_ctx_st* p0, sbyte* p1, int p2);

    /// <summary>
    /// Loads the client certificate from a file in the encoding that p2 selects, and returns 1 on
    /// success.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_use_certificate_file(ssl_ctx_st* p0, sbyte* p1, int p2);

    /// <summary>
    /// Releases the container read by d2i_PKCS12_fp. The key, certificate and chain that
    /// PKCS12_parse extracted are separate objects that still need their own frees.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void PKCS12_free(PKCS12* p0);

    /// <summary>
    /// Drops the caller's reference only. After SSL_CTX_use_PrivateKey the context holds its own
    /// reference, so freeing the key here does not remove it from the context.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void EVP_PKEY_free(evp_pkey_st* p0);

    /// <summary>
    /// Installs a key that is already in memory, such as the one PKCS12_parse returns, instead of
    /// reading one from a file. It returns 1 on success.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_use_PrivateKey(ssl_ctx_st* p0, evp_pkey_st* p1);

    /// <summary>
    /// Releases one reference to a certificate. SSL_CTX_use_certificate and X509_STORE_add_cert
    /// each take their own reference, so the caller frees its copy after handing it over.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void X509_free(x509_st* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int SSL_CTX_use_certificate(ssl_ctx_st* p0, x509_st* p1);

    /// <summary>
    /// Decrypts the container with password p1 and writes a new private key, its matching
    /// certificate and, through p4, any extra chain certificates. Each output belongs to the
    /// caller, and p4 may be null to skip the chain. The call returns 1 on success and 0 on a wrong
    /// password or damaged data.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int PKCS12_parse(PKCS12* p0, sbyte* p1, evp_pkey_st** p2, x509_st** p3, stack_st** p4);

    /// <summary>
    /// The C runtime entries use Cdecl, where the caller cleans the stack. fclose returns zero on
    /// success, and the stream pointer is invalid afterwards even if the close failed.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int fclose(_iobuf* p0);

    /// <summary>
    /// Reads one DER-encoded container from an open stream, so the stream must be opened in binary
    /// mode. With p1 null it returns a newly allocated container, or null if the data cannot be
    /// parsed.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe PKCS12* d2i_PKCS12_fp(_iobuf* p0, PKCS12** p1);

    /// <summary>
    /// p1 is the mode string. A b in it stops the runtime from translating line endings, which
    /// binary data such as DER needs. The call returns null if the file cannot be opened, and
    /// errno, read through _errno, holds the reason.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe _iobuf* fopen(sbyte* p0, sbyte* p1);

    /// <summary>
    /// Registers the password-based encryption algorithms that PKCS12_parse relies on, so it is
    /// called before parsing.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern void PKCS12_PBE_add();

    /// <summary>
    /// Compares two NUL-terminated strings ignoring ASCII case. Only a result of zero means they
    /// are equal; the sign of any other result gives their order.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _stricmp(sbyte* p0, sbyte* p1);

    /// <summary>
    /// Overrides the error recorded for the certificate now being checked. Called from a verify
    /// callback, it changes what SSL_get_verify_result reports afterwards.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void X509_STORE_CTX_set_error(x509_store_ctx_st* p0, int p1);

    /// <summary>
    /// Reads back the pointer that SSL_set_ex_data stored under the same slot p1. A slot that was
    /// never set gives null.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void* SSL_get_ex_data(ssl_st* p0, int p1);

    /// <summary>
    /// Gives the slot under which OpenSSL keeps the ssl_st inside the store context during
    /// verification. A callback that receives only the store context uses it to reach the
    /// connection.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern int SSL_get_ex_data_X509_STORE_CTX_idx();

    /// <summary>
    /// With the index from the call above, this returns the ssl_st. The full path goes from store
    /// context to ssl_st, then through SSL_get_ex_data to the data attached to the connection.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void* X509_STORE_CTX_get_ex_data(x509_store_ctx_st* p0, int p1);

    /// <summary>
    /// Gives the depth of the failing certificate: zero is the server's own, one its issuer, and so
    /// on. In a chain of server, intermediate and root, a failure on the root reports depth 2.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe int X509_STORE_CTX_get_error_depth(x509_store_ctx_st* p0);

    /// <summary>
    /// Releases one load count taken by LoadLibraryA. The module is unmapped only when its count
    /// reaches zero, and after that any pointer into it is invalid. The call returns nonzero on
    /// success.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int FreeLibrary(HINSTANCE__* p0);

    /// <summary>
    /// Undoes SSL_load_error_strings, so afterwards ERR_error_string produces only numeric codes.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern void ERR_free_strings();

    /// <summary>
    /// Takes an ANSI module name or path. It returns null on failure, with the reason in the
    /// captured last error, and each success is matched by one FreeLibrary. The handle also serves
    /// as p0 for LoadStringA.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* p0);

    /// <summary>
    /// Mixes p1 bytes from p0 into OpenSSL's random pool. They add entropy only to the extent they
    /// are unpredictable.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void RAND_seed(void* p0, int p1);

    /// <summary>
    /// The runtime's pseudo-random sequence, which yields values from 0 to RAND_MAX and repeats for
    /// the same srand seed.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rand();

    /// <summary>
    /// Returns 1 once the pool holds enough seed to produce output and 0 otherwise. That makes it
    /// usable as the test for a loop that keeps seeding until the pool is ready.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern int RAND_status();

    /// <summary>
    /// Gathers seed from operating-system sources into the pool, and returns 1 on success.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern int RAND_poll();

    /// <summary>
    /// Loads readable texts for ERR_error_string; without them, formatted errors carry only
    /// numbers. It is done once, before errors are formatted.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern void SSL_load_error_strings();

    /// <summary>
    /// Registers ciphers and digests and always returns 1. It must run before SSL_CTX_new or any
    /// method table is used.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern int SSL_library_init();

    /// <summary>
    /// Copies p2 bytes and stays correct when the ranges overlap. For example, shifting the 500
    /// unread bytes at offset 200 of a buffer down to offset 0 overlaps the source and destination,
    /// and memmove still gives the right result. It returns p0.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* memmove(void* p0, void* p1, uint p2);

    /// <summary>
    /// The @ prefix is needed because new is a C# keyword; p0 is a byte count.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* @new(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void delete(void* p0);

    /// <summary>
    /// Converts OEM code-page text in p0 to the ANSI code page in p1. The ANSI version keeps the
    /// byte length, so p1 may be the same buffer as p0 for an in-place conversion.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int OemToCharA(sbyte* p0, sbyte* p1);

    /// <summary>
    /// The reverse conversion. Characters with no OEM equivalent are replaced, so a round trip
    /// through both calls can lose characters.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int CharToOemA(sbyte* p0, sbyte* p1);

    /// <summary>
    /// Reverses a string in place by whole multibyte characters, so a double-byte character keeps
    /// its lead and trail bytes in order. The bytes A, lead, trail, B become B, lead, trail, A. It
    /// returns p0.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe byte* _mbsrev(byte* p0);

    /// <summary>
    /// Lowercases in place, skipping double-byte characters so that their trail bytes are never
    /// taken for ASCII letters.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe byte* _mbslwr(byte* p0);

    /// <summary>
    /// Uppercases in place under the same multibyte rule as _mbslwr.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe byte* _mbsupr(byte* p0);

    /// <summary>
    /// Finds the first character of p0 that also appears in the set p1, comparing whole multibyte
    /// characters, and returns null if there is none.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe byte* _mbspbrk(byte* p0, byte* p1);

    /// <summary>
    /// p1 is a uint, so a double-byte character can be searched for as one value. A byte-wise
    /// search could match the trail byte of some other character.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe byte* _mbschr(byte* p0, uint p1);

    /// <summary>
    /// Counts bytes before the terminator, not characters, so a string of three double-byte
    /// characters gives 6.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int lstrlenA(sbyte* p0);

    /// <summary>
    /// Atomically subtracts one from *p0 and returns the new value. Exactly one caller sees the
    /// count reach zero, even under concurrent releases.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int InterlockedDecrement(int* p0);

    /// <summary>
    /// Copies string resource p1 of module p0 into p2, truncated to fit p3 characters including the
    /// terminator. It returns the count copied without the terminator, or zero when the resource
    /// does not exist.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int LoadStringA(HINSTANCE__* p0, uint p1, sbyte* p2, int p3);

    /// <summary>
    /// Atomically adds one and returns the new value. It needs a stable int*, which a field pinned
    /// with FixedAddressValueType provides.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int InterlockedIncrement(int* p0);

    /// <summary>
    /// p0 is the source code page and p1 holds flags. With p3 at -1 the input is read through its
    /// terminator. With p5 at zero nothing is written and the required size in UTF-16 units is
    /// returned, so a first call sizes the buffer and a second converts. Three single-byte
    /// characters plus the terminator need 4 units.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, char* p4, int p5);

    /// <summary>
    /// Uses the same two-call sizing in the other direction, with p5 counted in bytes; a
    /// double-byte target may need two bytes per character. p6 is the fallback character and p7
    /// receives whether it was used. Both must be null when the target is UTF-8.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    /// <summary>
    /// Orders two strings by whole multibyte characters, and zero means equal.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _mbscmp(byte* p0, byte* p1);

    /// <summary>
    /// Compares at most p2 bytes and stops early at a terminator. Used as a prefix test, comparing
    /// abcdef with abc and p2 of 3 returns zero.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int strncmp(sbyte* p0, sbyte* p1, uint p2);

    /// <summary>
    /// Lowercases byte by byte in place and returns p0. Unlike _mbslwr, it treats each byte on its
    /// own.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe sbyte* _strlwr(sbyte* p0);

    /// <summary>
    /// Blocks the calling thread until the user closes the box. p3 holds style flags, and the
    /// result names the button pressed, or zero on failure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int MessageBoxA(WindowHandle* p0, sbyte* p1, sbyte* p2, uint p3);

    /// <summary>
    /// Releases blocks from malloc, calloc or realloc only, and passing null does nothing.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void free(void* p0);

    /// <summary>
    /// Allocates p0 elements of p1 bytes each, zero-filled, and returns null when the product
    /// overflows or memory runs out.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* calloc(uint p0, uint p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "strstr")]
    public static extern unsafe sbyte* SearchSubstring(sbyte* p0, sbyte* p1);

    /// <summary>
    /// The argument must be representable as unsigned char or be EOF, so a byte from an sbyte
    /// buffer goes through byte first. Anything that is not a lowercase letter comes back
    /// unchanged.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int toupper(int p0);

    /// <summary>
    /// Uppercases byte by byte in place and returns p0.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe sbyte* _strupr(sbyte* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "strchr")]
    public static extern unsafe sbyte* FindChar(sbyte* p0, int p1);

    /// <summary>
    /// Closes a Win32 handle and returns nonzero on success. Sockets are closed with closesocket
    /// instead.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int CloseHandle(void* p0);

    /// <summary>
    /// Reads up to p2 bytes into p1 and stores the actual count in *p3. A successful read with a
    /// count of zero means end of file. With p4 null the read is synchronous, and then p3 must not
    /// be null.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int ReadFile(void* p0, void* p1, uint p2, uint* p3, _OVERLAPPED* p4);

    /// <summary>
    /// Returns an int file handle, or HFILE_ERROR (-1) on failure. The _OFSTRUCT receives the full
    /// path and an error code.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int OpenFile(sbyte* p0, _OFSTRUCT* p1, uint p2);

    /// <summary>
    /// Writes the system directory into p0 and returns its length without the terminator. If p1 is
    /// too small, it returns the size needed including the terminator, so a 20-character path with
    /// p1 of 10 returns 21. Any result not below p1 means nothing usable was written.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe uint GetSystemDirectoryA(sbyte* p0, uint p1);

    /// <summary>
    /// Follows the same argument range rule as toupper.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int isalpha(int p0);

    /// <summary>
    /// ThisCall passes p0 as the object pointer of a C++ member call, and p1 is the only other
    /// argument.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall, EntryPoint = "ConstructExceptionCopy")]
    public static extern unsafe std.exception* ConstructException(std.exception* p0, std.exception* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe void DestroyException(std.exception* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void ReleaseMemory(void* p0);

    /// <summary>
    /// The three ConstructRecord overloads differ only in their second argument (none, a string, or
    /// another record), and C# overload resolution picks one by argument type. All of them use
    /// ThisCall with p0 as the object.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe std.ElementRecord* ConstructRecord(std.ElementRecord* p0, sbyte* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall, EntryPoint = "ConstructRecordFrom")]
    public static extern unsafe std.ElementRecord* ConstructRecord(std.ElementRecord* p0, std.ElementRecord* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe void DestroyRecord(std.ElementRecord* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe std.ElementRecord* AppendRecord(std.ElementRecord* p0, sbyte* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe sbyte* GetRecordText(std.ElementRecord* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe std.AssignableBlock* AssignBlock(std.AssignableBlock* p0, std.AssignableBlock* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall, EntryPoint = "AppendRecordFrom")]
    public static extern unsafe std.ElementRecord* AppendRecord(std.ElementRecord* p0, std.ElementRecord* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall, EntryPoint = "ConstructRecordEmpty")]
    public static extern unsafe std.ElementRecord* ConstructRecord(std.ElementRecord* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe void CopyRecord(std.ElementRecord* p0, std.ElementRecord* p1);

    /// <summary>
    /// Raises a native C++ exception carrying object p0, described by p1, and never returns to its
    /// caller.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    /// <summary>
    /// The __Cxx entries take exception objects and records as void pointers, so the managed type
    /// system checks nothing about their arguments.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void __CxxUnregisterExceptionObject(void* p0, int p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int __CxxQueryExceptionSize();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int __CxxDetectRethrow(void* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int __CxxRegisterExceptionObject(void* p0, void* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    /// <summary>
    /// Invokes the runtime's invalid-parameter handler, which by default ends the process.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void _invalid_parameter_noinfo();

    /// <summary>
    /// A loop of PeekMessageA, TranslateMessage and DispatchMessageA keeps a thread's windows
    /// responsive without blocking when the queue is empty. This call hands each message to its
    /// window procedure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int DispatchMessageA(tagMSG* p0);

    /// <summary>
    /// Turns key presses into character messages before they are dispatched.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int TranslateMessage(tagMSG* p0);

    /// <summary>
    /// Unlike GetMessage, it returns at once, with zero when nothing is waiting. p2 and p3 bound
    /// the message range, with both zero meaning all, and p4 says whether the message is removed
    /// from the queue.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int PeekMessageA(tagMSG* p0, WindowHandle* p1, uint p2, uint p3, uint p4);

    /// <summary>
    /// May return a moved block. On failure it returns null and leaves the old block allocated, so
    /// the result goes into a separate variable before it replaces the original pointer.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* realloc(void* p0, uint p1);

    /// <summary>
    /// Reports the size of a block from malloc, calloc or realloc, and applies only to those
    /// blocks.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint _msize(void* p0);

    /// <summary>
    /// Writes the string without its terminator and adds no newline. A negative result means an
    /// error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int fputs(sbyte* p0, _iobuf* p1);

    /// <summary>
    /// Converts seconds since the epoch at *p0 into local broken-down time, in a runtime-owned
    /// buffer that the next call overwrites. It returns null for values it cannot convert, such as
    /// negative times.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe tm* _localtime64(long* p0);

    /// <summary>
    /// Returns the current time as seconds since the Unix epoch in UTC, and also stores it in *p0
    /// unless p0 is null.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe long _time64(long* p0);

    /// <summary>
    /// May send fewer than p2 bytes and returns the count actually sent, or SOCKET_ERROR with the
    /// code from WSAGetLastError. A complete write loops and advances the pointer: sending 1,000
    /// bytes that returns 600 leaves 400 to send from offset 600.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int send(uint p0, sbyte* p1, int p2, int p3);

    /// <summary>
    /// Returns the number of whole items written. With p1 of 1 and p2 of 512, any result below 512
    /// means a write error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint fwrite(void* p0, uint p1, uint p2, _iobuf* p3);

    /// <summary>
    /// Returns the address of the calling thread's errno. Reading through it right after a failing
    /// runtime call gives that call's reason.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int* _errno();

    /// <summary>
    /// Compares at most p2 bytes ignoring ASCII case, and zero means the compared parts are equal.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _strnicmp(sbyte* p0, sbyte* p1, uint p2);

    /// <summary>
    /// Skips leading whitespace, reads an optional sign and digits, and stops at the first
    /// non-digit, so 42abc gives 42. It returns zero when there are no digits, so a zero result
    /// alone cannot tell the string 0 from text without digits.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int atoi(sbyte* p0);

    /// <summary>
    /// Tests a byte against the system ANSI code page. True means the following byte belongs to the
    /// same character, and the two must not be split when cutting or scanning a string.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern int IsDBCSLeadByte(byte p0);

    /// <summary>
    /// Copies at most p2 bytes. Shorter sources are padded with zeros up to p2, but a source of p2
    /// bytes or more gets no terminator: hello with p2 of 3 leaves hel unterminated.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe sbyte* strncpy(sbyte* p0, sbyte* p1, uint p2);

    /// <summary>
    /// Follows the same argument range rule as toupper.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int isspace(int p0);

    /// <summary>
    /// Follows the same argument range rule as toupper.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int isdigit(int p0);

    /// <summary>
    /// Parses like atoi into a 32-bit long, which is the same width as int on Windows.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int atol(sbyte* p0);

    /// <summary>
    /// Returns the bytes received, zero when the peer closed the connection gracefully, or
    /// SOCKET_ERROR. On a non-blocking socket with nothing ready, the error is WSAEWOULDBLOCK,
    /// which means wait rather than failure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int recv(uint p0, sbyte* p1, int p2, int p3);

    /// <summary>
    /// p0 is ignored on Windows. The fd_set arguments are rewritten to hold only the ready sockets,
    /// so they are rebuilt before each call. A null timeout blocks indefinitely and a zeroed
    /// timeval polls. The result is the ready count, or zero on timeout.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int select(int p0, fd_set* p1, fd_set* p2, fd_set* p3, timeval* p4);

    /// <summary>
    /// Releases the socket handle. An ssl_st still attached to it through SSL_set_fd must not be
    /// used afterwards.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern int closesocket(uint p0);

    /// <summary>
    /// p1 points to a filled address of length p2, with the port in network order through htons. On
    /// a non-blocking socket it returns SOCKET_ERROR with WSAEWOULDBLOCK, and completion shows up
    /// when select reports the socket writable.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int connect(uint p0, sockaddr* p1, int p2);

    /// <summary>
    /// Counts milliseconds since system start in 32 bits and wraps about every 49.7 days. An
    /// unsigned difference still gives the right elapsed time across one wrap: a start of
    /// 4,294,967,000 and a current value of 500 give 796 ms.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern uint GetTickCount();

    /// <summary>
    /// Converts a port to network byte order, which on little-endian x86 swaps its two bytes. Port
    /// 25 (0x0019) becomes 0x1900, which would read as 6400 if used unconverted.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern ushort htons(ushort p0);

    /// <summary>
    /// With the FIONBIO command, a nonzero *p2 makes the socket non-blocking and zero makes it
    /// blocking again. Other commands return their values through p2.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int ioctlsocket(uint p0, int p1, uint* p2);

    /// <summary>
    /// Returns a structure that Winsock owns, which the next such call on the thread overwrites, so
    /// needed addresses are copied out at once. It handles IPv4 only and returns null on failure,
    /// with the reason from WSAGetLastError.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe hostent* gethostbyname(sbyte* p0);

    /// <summary>
    /// Returns an unsigned handle, with INVALID_SOCKET (all bits set) on failure. A check for a
    /// value below zero can never detect that failure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern uint socket(int p0, int p1, int p2);

    /// <summary>
    /// Each successful WSAStartup is matched by one WSACleanup. The last one ends Winsock use for
    /// the process and makes any open sockets unusable.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern int WSACleanup();

    /// <summary>
    /// Reads the code of the thread's last Winsock failure, before any further Winsock call
    /// replaces it.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern int WSAGetLastError();

    /// <summary>
    /// p0 packs the requested version with the major number in the low byte, so version 2.2 is
    /// 0x0202. It returns zero on success, and only then may other Winsock calls be used.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int WSAStartup(ushort p0, WSAData* p1);

    /// <summary>
    /// Together with the overload above, ConstructException has three forms: with no argument, with
    /// another exception, or with a pointer to a string pointer.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall)]
    public static extern unsafe std.exception* ConstructException(std.exception* p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.ThisCall, EntryPoint = "ConstructExceptionText")]
    public static extern unsafe std.exception* ConstructException(std.exception* p0, sbyte** p1);

    /// <summary>
    /// Checks p3 against the destination size p1 before copying. Copying 300 bytes into a 256-byte
    /// destination copies nothing, calls the invalid-parameter handler and returns a nonzero error
    /// code.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int memmove_s(void* p0, uint p1, void* p2, uint p3);

    /// <summary>
    /// Returns the bytes read, which may be fewer than p2. End of file gives zero, and an error
    /// gives -1 with the reason in errno.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _read(int p0, void* p1, uint p2);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int _close(int p0);

    /// <summary>
    /// p1 holds the open flags, p2 the sharing mode, and p3 the permission, which is used only when
    /// a file is created. The call returns a descriptor, or -1.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _sopen(sbyte* p0, int p1, int p2, int p3);

    /// <summary>
    /// Fills size and times for an open descriptor, with 64-bit times and a 32-bit size field, so
    /// only sizes within that range are reported.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _fstat64i32(int p0, _stat64i32* p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl, EntryPoint = "strrchr")]
    public static extern unsafe sbyte* FindLastChar(sbyte* p0, int p1);

    /// <summary>
    /// Splits the string in place by writing terminators over delimiters, and keeps its position in
    /// hidden runtime state. The first call passes the string and later calls pass null, so a,b
    /// split on a comma gives a, then b, then null. Starting another tokenizing loop in between
    /// loses the first loop's place.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe sbyte* strtok(sbyte* p0, sbyte* p1);

    /// <summary>
    /// Returns uninitialized memory, or null when the allocation fails.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* malloc(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int RegCloseKey(HKEY__* p0);

    /// <summary>
    /// p3 receives the value type and p4 the data. p5 is in-out: the size of p4 on entry and the
    /// bytes written on return. With p4 null it only reports the needed size. A stored string may
    /// lack a terminator, so the returned size, not a scan, bounds it. ERROR_MORE_DATA means p4 was
    /// too small.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int RegQueryValueExA(HKEY__* p0, sbyte* p1, uint* p2, uint* p3, byte* p4, uint* p5);

    /// <summary>
    /// Returns a Win32 error code directly, with zero for success, rather than setting the last
    /// error. p3 is the access mask, and the key handle written to *p4 is closed with RegCloseKey.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int RegOpenKeyExA(HKEY__* p0, sbyte* p1, uint p2, uint p3, HKEY__** p4);

    /// <summary>
    /// Enumerates subkeys when called with p1 at 0, 1, 2 and so on until it returns
    /// ERROR_NO_MORE_ITEMS. Each name arrives in p2, which holds p3 bytes.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int RegEnumKeyA(HKEY__* p0, uint p1, sbyte* p2, uint p3);

    /// <summary>
    /// Becomes nonzero only after a read has tried to go past the end, so it is checked after fread
    /// comes back short, not before the read.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int feof(_iobuf* p0);

    /// <summary>
    /// Returns the number of whole items read. With p1 of 1 and p2 of 4,096, a final 1,000-byte
    /// tail returns 1,000, and feof then tells end of file from an error.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint fread(void* p0, uint p1, uint p2, _iobuf* p3);

    /// <summary>
    /// Fills the bias fields in minutes, where UTC equals local time plus Bias, so a zone one hour
    /// east of UTC has a Bias of -60. The result says whether standard or daylight time applies
    /// now, or is TIME_ZONE_ID_INVALID on failure.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe uint GetTimeZoneInformation(_TIME_ZONE_INFORMATION* p0);

    /// <summary>
    /// Formats a tm as fixed text of 26 bytes, counting a newline and the terminator, in a runtime
    /// buffer shared with ctime that the next call overwrites.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe sbyte* asctime(tm* p0);

    /// <summary>
    /// Writes the local host name into p0, which is p1 bytes long. It requires WSAStartup first and
    /// returns SOCKET_ERROR when the buffer is too short.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern unsafe int gethostname(sbyte* p0, int p1);

    /// <summary>
    /// Formats tm p3 by pattern p2 into p0, which holds p1 bytes. It returns the bytes written
    /// without the terminator, or zero if the result did not fit, in which case the buffer contents
    /// are unspecified.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe uint strftime(sbyte* p0, uint p1, sbyte* p2, tm* p3);

    /// <summary>
    /// Does the same as asctime applied to the local time of *p0, with the same shared buffer, and
    /// returns null for times it cannot convert.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe sbyte* _ctime64(long* p0);

    /// <summary>
    /// Follows the same argument range rule as toupper.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int isprint(int p0);

    /// <summary>
    /// Copies the string with its terminator only if it fits in p1 bytes, so a 10-character source
    /// needs p1 of at least 11. Otherwise it writes a terminator at p0's first byte, calls the
    /// invalid-parameter handler and returns an error code.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int strcpy_s(sbyte* p0, uint p1, sbyte* p2);

    /// <summary>
    /// Returns the length in bytes of the file open on descriptor p0, or -1; as an int it covers
    /// sizes below 2 GB.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int _filelength(int p0);

    /// <summary>
    /// p2 is the origin: the start, the current position or the end. A successful seek returns zero
    /// and clears the end-of-file indicator that feof reports.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int fseek(_iobuf* p0, int p1, int p2);

    /// <summary>
    /// Gives the descriptor beneath a stream, so _filelength or _fstat64i32 can be applied to a
    /// file opened with fopen.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _fileno(_iobuf* p0);

    /// <summary>
    /// p1 selects the check: existence, read, write or both. The call returns 0 when that access is
    /// allowed and -1 otherwise, with errno telling a missing file from a denied one.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int _access(sbyte* p0, int p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern unsafe void* _getFiberPtrId();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void _amsg_exit(int p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32")]
    public static extern void __security_init_cookie();

    /// <summary>
    /// Suspends the thread for at least p0 milliseconds, and zero gives up the rest of its time
    /// slice. Window messages on this thread are not processed while it sleeps.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
    public static extern void Sleep(uint p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ThrowLoadException(string p0, Exception p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ThrowLoadException(string p0);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void HandleModuleFailure();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void ThrowNestedLoadException(Exception p0, Exception p1);

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void RegisterUninitializer(EventHandler p0);

    /// <summary>
    /// Runs the runtime's exit-time cleanup, such as atexit handlers and stream flushing, without
    /// ending the process.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void _cexit();

    /// <summary>
    /// Ends the process through the C++ termination handler and does not return.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void terminate();

    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    /// <summary>
    /// Encodes a pointer with a per-process secret. The encoded value is only meaningful after
    /// _decode_pointer restores it, and it is never called or dereferenced directly.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* _encode_pointer(void* p0);

    /// <summary>
    /// The inverse of _encode_pointer. Decoding a value that was never encoded yields a meaningless
    /// pointer.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* _decode_pointer(void* p0);

    /// <summary>
    /// Returns what _encode_pointer gives for null. A stored encoded slot can be compared against
    /// it to test for emptiness without decoding.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    [DllImport("win32", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern unsafe void* _encoded_null();
}
