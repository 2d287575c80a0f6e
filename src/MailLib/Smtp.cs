/*
 * Wraps a native SMTP engine in a .NET component. The constructor allocates and builds a
 * fixed-size native core block. Each property setter keeps a managed copy of its value and also
 * writes that value into the block at a fixed byte offset. Getters return the managed copy, except
 * the error, message-id and SSL-error properties, which read the native block directly. Recipient
 * lists stay managed until SendMessage joins them into the core just before it hands control to
 * the native send. The methods at the end forward the core pointer to native entry points, so any
 * property the native code should see has to be set before the call that uses it.
 */
namespace MailLib {
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    
    /// <summary>
    /// Component whose state lives in two places: the m_ fields below, which the getters read back,
    /// and the native block behind m_pCore, which the native calls work on.
    /// </summary>
    [System.Drawing.ToolboxBitmapAttribute(typeof(Smtp), "Smtp.bmp")]
    public class Smtp : System.ComponentModel.Component {
        
        /// <summary>
        /// Points to the 10468-byte native block, and every offset used below is a byte offset into
        /// it; it stays null if the allocation returned null.
        /// </summary>
        private unsafe SmtpCore* m_pCore;
        private ContentTransferEncodingValues m_ContentTransferEncoding;
        private DocInTypeValues m_DocInType;
        private MessagePartialValues m_MessagePartial;
        private HankakuKanaConversionValues m_CharConvOpt;
        private ShowErrorMessageValues m_ShowErrorMessage;
        private TraceOptionValues m_TraceOption;
        private FnEncodingValues m_FileNameEncoding;
        private BodyContentTypeValues m_BodyContentType;
        private DeliveryStatusNotifyValues m_DeliveryStatusNotify;
        private NotifyTypeValues m_NotifyType;
        private SmtpAuthTypeValues m_SmtpAuthType;
        private SSLTypeValues m_sslType;
        private SSLVerifyValues m_sslVerify;
        private string m_RemoteHost;
        /// <summary>
        /// These lists are copied into the core only by SendMessage; To and MailTo both expose
        /// m_To.
        /// </summary>
        private System.Collections.Generic.List<string> m_Bcc;
        private System.Collections.Generic.List<string> m_Cc;
        private System.Collections.Generic.List<string> m_To;
        private string m_Header;
        private string m_From;
        private string m_DomainAddress;
        private string m_DocInput;
        private string m_DocInFileName;
        private string m_Subject;
        private string m_ContentType;
        private string m_FromName;
        private string m_ContentDescription;
        private string m_TraceFileName;
        private string m_EnvelopeID;
        private string m_UserID;
        private string m_Password;
        private short m_sRemotePort;
        private short m_sPartCount;
        private int m_lSendTimeOut;
        private int m_lReceiveTimeOut;
        private int m_lConnectTimeOut;
        private uint m_dwLastSockError;
        private uint m_dwLastOSError;
        private bool m_bPumpMessage;
        private bool m_bIncludeMessageId;
        private bool m_bIncludeDate;
        private bool m_bInitSocket;
        
        /// <summary>
        /// These defaults fill only the managed fields and none is written into the core, so until
        /// a setter runs the native side keeps whatever ConstructSmtpCore put there, and a getter
        /// may report a default the core does not hold.
        /// </summary>
        public unsafe Smtp() {
            // 25 is the standard SMTP port.
            this.m_sRemotePort = 25;
            this.m_sPartCount = 0;
            this.m_CharConvOpt = MailLib.HankakuKanaConversionValues.nmKanaConv;
            this.m_ContentTransferEncoding = MailLib.ContentTransferEncodingValues.nmCTEBase64;
            this.m_MessagePartial = MailLib.MessagePartialValues.nmMsgSingle;
            this.m_ShowErrorMessage = MailLib.ShowErrorMessageValues.nmErrorMessageOn;
            this.m_DocInType = MailLib.DocInTypeValues.nmDocInProperty;
            this.m_dwLastSockError = 0;
            this.m_dwLastOSError = 0;
            this.m_bPumpMessage = false;
            this.m_bIncludeMessageId = false;
            this.m_bIncludeDate = false;
            this.m_TraceOption = MailLib.TraceOptionValues.nmTraceOff;
            this.m_FileNameEncoding = MailLib.FnEncodingValues.nmBase64Encode;
            this.m_BodyContentType = MailLib.BodyContentTypeValues.nmPlain;
            this.m_DeliveryStatusNotify = MailLib.DeliveryStatusNotifyValues.nmNoNotify;
            this.m_NotifyType = MailLib.NotifyTypeValues.nmNotifyHeader;
            this.m_lSendTimeOut = 0;
            this.m_lReceiveTimeOut = 0;
            this.m_lConnectTimeOut = 0;
            this.m_SmtpAuthType = MailLib.SmtpAuthTypeValues.nmSmtpAuthNone;
            this.m_bInitSocket = true;
            this.m_sslType = MailLib.SSLTypeValues.nmNoSSL;
            this.m_To = new System.Collections.Generic.List<string>();
            this.m_Cc = new System.Collections.Generic.List<string>();
            this.m_Bcc = new System.Collections.Generic.List<string>();
            // The raw block is allocated first and then constructed in place, so a failure during
            // construction can still free it.
            SmtpCore* memory = ((SmtpCore*)(Module1.@new(10468u)));
            // Stays false only if ConstructSmtpCore throws; the finally block then frees the raw
            // memory before the exception propagates, and m_pCore is never assigned.
            bool constructed = false;
            SmtpCore* core;
            try {
                if ((memory != null)) {
                    core = Module1.ConstructSmtpCore(memory);
                }
                else {
                    // A null allocation leaves the core null, which Init checks but the other
                    // methods pass through unchanged.
                    core = null;
                }
                constructed = true;
            }
            finally {
                if ((constructed == false)) {
                    Module1.delete(((void*)(memory)));
                }
            }
            this.m_pCore = core;
        }
        
        public unsafe string RemoteHost {
            get {
                return m_RemoteHost;
            }
            set {
                m_RemoteHost = value;
                // AssignText copies the string into the native string slot at offset 44; the
                // string slots sit 4 bytes apart from 44 to 108, with 48, 52 and 56 filled by
                // SendMessage from the recipient lists.
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 44));
            }
        }
        
        public unsafe short RemotePort {
            get {
                return m_sRemotePort;
            }
            set {
                // The port is stored as a 16-bit value at offset 126, next to PartCount, which is
                // also 16-bit, at 128.
                m_sRemotePort = value;
                *((short*)(((byte*)(m_pCore)) + 126)) = value;
            }
        }
        
        public unsafe string DomainAddress {
            get {
                return m_DomainAddress;
            }
            set {
                m_DomainAddress = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 68));
            }
        }
        
        public unsafe string DocInput {
            get {
                return m_DocInput;
            }
            set {
                m_DocInput = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 72));
            }
        }
        
        public unsafe string DocInFileName {
            get {
                return m_DocInFileName;
            }
            set {
                m_DocInFileName = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 76));
            }
        }
        
        public unsafe string Subject {
            get {
                return m_Subject;
            }
            set {
                m_Subject = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 80));
            }
        }
        
        public unsafe string From {
            get {
                return m_From;
            }
            set {
                m_From = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 64));
            }
        }
        
        /// <summary>
        /// Returns the live list, so callers add addresses to it directly; nothing reaches the core
        /// until SendMessage joins it.
        /// </summary>
        public System.Collections.Generic.List<string> To {
            get {
                return m_To;
            }
        }
        
        public System.Collections.Generic.List<string> Cc {
            get {
                return m_Cc;
            }
        }
        
        public System.Collections.Generic.List<string> Bcc {
            get {
                return m_Bcc;
            }
        }
        
        public unsafe string Header {
            get {
                return m_Header;
            }
            set {
                m_Header = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 60));
            }
        }
        
        public unsafe DocInTypeValues DocInType {
            get {
                return m_DocInType;
            }
            set {
                // The enum settings occupy 32-bit slots from offset 0 (ContentTransferEncoding) to
                // 40 (SmtpAuthType), 4 bytes apart, each holding the raw enum value.
                m_DocInType = value;
                *((int*)(((byte*)(m_pCore)) + 4)) = ((int)(value));
            }
        }
        
        public unsafe ContentTransferEncodingValues ContentTransferEncoding {
            get {
                return m_ContentTransferEncoding;
            }
            set {
                m_ContentTransferEncoding = value;
                *((int*)(m_pCore)) = ((int)(value));
            }
        }
        
        public unsafe string ContentType {
            get {
                return m_ContentType;
            }
            set {
                m_ContentType = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 84));
            }
        }
        
        public unsafe string FromName {
            get {
                return m_FromName;
            }
            set {
                m_FromName = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 88));
            }
        }
        
        public unsafe string ContentDescription {
            get {
                return m_ContentDescription;
            }
            set {
                m_ContentDescription = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 92));
            }
        }
        
        public unsafe short PartCount {
            get {
                return m_sPartCount;
            }
            set {
                m_sPartCount = value;
                *((short*)(((byte*)(m_pCore)) + 128)) = value;
            }
        }
        
        public unsafe MessagePartialValues MessagePartial {
            get {
                return m_MessagePartial;
            }
            set {
                m_MessagePartial = value;
                *((int*)(((byte*)(m_pCore)) + 8)) = ((int)(value));
            }
        }
        
        public unsafe HankakuKanaConversionValues CharConvOpt {
            get {
                return m_CharConvOpt;
            }
            set {
                m_CharConvOpt = value;
                *((int*)(((byte*)(m_pCore)) + 12)) = ((int)(value));
            }
        }
        
        public unsafe ShowErrorMessageValues ShowErrorMessage {
            get {
                return m_ShowErrorMessage;
            }
            set {
                m_ShowErrorMessage = value;
                *((int*)(((byte*)(m_pCore)) + 16)) = ((int)(value));
            }
        }
        
        /// <summary>
        /// Uses the same backing list as To; assigning replaces m_To, so To afterwards returns the
        /// assigned list, and a list obtained earlier from To is no longer the one sent. Assigning
        /// null makes SendMessage throw when string.Join receives the null list.
        /// </summary>
        public System.Collections.Generic.List<string> MailTo {
            get {
                return m_To;
            }
            set {
                m_To = value;
            }
        }
        
        public unsafe int SendTimeOut {
            get {
                return m_lSendTimeOut;
            }
            set {
                // The timeouts go as given to offsets 140, 144 and 148; no range is checked here.
                m_lSendTimeOut = value;
                *((int*)(((byte*)(m_pCore)) + 140)) = value;
            }
        }
        
        public unsafe int ReceiveTimeOut {
            get {
                return m_lReceiveTimeOut;
            }
            set {
                m_lReceiveTimeOut = value;
                *((int*)(((byte*)(m_pCore)) + 144)) = value;
            }
        }
        
        public unsafe int ConnectTimeOut {
            get {
                return m_lConnectTimeOut;
            }
            set {
                m_lConnectTimeOut = value;
                *((int*)(((byte*)(m_pCore)) + 148)) = value;
            }
        }
        
        public unsafe int LastSockError {
            get {
                // Read straight from the core at offset 132 rather than from a managed field, so
                // it shows whatever the native code last stored there; LastOSError does the same
                // at 136.
                return *((int*)(((byte*)(m_pCore)) + 132));
            }
        }
        
        public unsafe int LastOSError {
            get {
                return *((int*)(((byte*)(m_pCore)) + 136));
            }
        }
        
        public unsafe bool PumpMessage {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return m_bPumpMessage;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                // The flag is stored as a 32-bit int, -1 for true and 0 for false, the same way
                // IncludeDate is stored at 116 and IncludeMessageId at 120.
                m_bPumpMessage = value;
                *((int*)(((byte*)(m_pCore)) + 112)) = ((int)(value ? -1 : 0));
            }
        }
        
        public unsafe TraceOptionValues TraceOption {
            get {
                return m_TraceOption;
            }
            set {
                m_TraceOption = value;
                *((int*)(((byte*)(m_pCore)) + 20)) = ((int)(value));
            }
        }
        
        public unsafe string TraceFileName {
            get {
                return m_TraceFileName;
            }
            set {
                m_TraceFileName = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 96));
            }
        }
        
        public unsafe bool IncludeDate {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return m_bIncludeDate;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                m_bIncludeDate = value;
                *((int*)(((byte*)(m_pCore)) + 116)) = ((int)(value ? -1 : 0));
            }
        }
        
        public unsafe bool IncludeMessageId {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return m_bIncludeMessageId;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                m_bIncludeMessageId = value;
                *((int*)(((byte*)(m_pCore)) + 120)) = ((int)(value ? -1 : 0));
            }
        }
        
        public unsafe FnEncodingValues FileNameEncoding {
            get {
                return m_FileNameEncoding;
            }
            set {
                m_FileNameEncoding = value;
                *((int*)(((byte*)(m_pCore)) + 24)) = ((int)(value));
            }
        }
        
        public unsafe BodyContentTypeValues BodyContentType {
            get {
                return m_BodyContentType;
            }
            set {
                m_BodyContentType = value;
                *((int*)(((byte*)(m_pCore)) + 28)) = ((int)(value));
            }
        }
        
        public unsafe string EnvelopeID {
            get {
                return m_EnvelopeID;
            }
            set {
                m_EnvelopeID = value;
                // Like the other string properties, the setter copies the text into the core at
                // once, so later changes to the managed string field alone would not reach it.
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 100));
            }
        }
        
        public unsafe NotifyTypeValues NotifyType {
            get {
                return m_NotifyType;
            }
            set {
                m_NotifyType = value;
                *((int*)(((byte*)(m_pCore)) + 36)) = ((int)(value));
            }
        }
        
        public unsafe DeliveryStatusNotifyValues DeliveryStatusNotify {
            get {
                return m_DeliveryStatusNotify;
            }
            set {
                m_DeliveryStatusNotify = value;
                *((int*)(((byte*)(m_pCore)) + 32)) = ((int)(value));
            }
        }
        
        public unsafe string UserID {
            get {
                return m_UserID;
            }
            set {
                m_UserID = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 104));
            }
        }
        
        public unsafe string Password {
            get {
                return m_Password;
            }
            set {
                m_Password = value;
                Module1.AssignText(value, (CString*)((byte*)m_pCore + 108));
            }
        }
        
        public unsafe SmtpAuthTypeValues SmtpAuthType {
            get {
                return m_SmtpAuthType;
            }
            set {
                m_SmtpAuthType = value;
                *((int*)(((byte*)(m_pCore)) + 40)) = ((int)(value));
            }
        }
        
        public unsafe string MessageID {
            get {
                // Copies a null-terminated 8-bit string starting at offset 9948; the sbyte* string
                // constructor decodes it with Encoding.Default and copies it, so the result does
                // not change if the core later rewrites that buffer.
                return new string(((sbyte*)(((byte*)(m_pCore)) + 9948)));
            }
        }
        
        public unsafe bool InitSocket {
            [return: MarshalAs(UnmanagedType.U1)]
            get {
                return m_bInitSocket;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set {
                // Unlike the other flags, this one is written as a single byte at offset 124, not
                // as a -1/0 int.
                m_bInitSocket = value;
                *((bool*)(((byte*)(m_pCore)) + 124)) = value;
            }
        }
        
        public unsafe SSLTypeValues SSLType {
            get {
                return m_sslType;
            }
            set {
                // Offset 10460 and SSLVerify's 10464 are the last two ints of the block: 10464 + 4
                // = 10468, the size allocated in the constructor.
                m_sslType = value;
                *((int*)(((byte*)(m_pCore)) + 10460)) = ((int)(value));
            }
        }
        
        public unsafe SSLVerifyValues SSLVerify {
            get {
                return m_sslVerify;
            }
            set {
                m_sslVerify = value;
                *((int*)(((byte*)(m_pCore)) + 10464)) = ((int)(value));
            }
        }
        
        public unsafe string LastSSLError {
            get {
                // Error text is read from offset 9436 the same way as MessageID, as a fresh
                // managed copy on each get.
                return new string(((sbyte*)(((byte*)(m_pCore)) + 9436)));
            }
        }
        
        public unsafe short Init() {
            SmtpCore* core = m_pCore;
            // Init is the only method that guards against a null core; in that case it returns 0
            // without calling native code.
            if ((core != null)) {
                return Module1.Init(core);
            }
            return 0;
        }
        
        public unsafe short Connect() {
            // Connect and the calls below pass m_pCore as it is and return the native result code
            // unchanged.
            return Module1.Connect(m_pCore);
        }
        
        public unsafe short SendMessage() {
            // Recipients are joined just before the send: To = ["a@x", "b@y"] becomes "a@x, b@y",
            // and an empty list gives an empty string. Changes made to the lists after this call
            // reach the core only at the next SendMessage.
            Module1.AssignText(string.Join(", ", m_To), (CString*)((byte*)m_pCore + 48));
            Module1.AssignText(string.Join(", ", m_Cc), (CString*)((byte*)m_pCore + 52));
            Module1.AssignText(string.Join(", ", m_Bcc), (CString*)((byte*)m_pCore + 56));
            return Module1.SendMessage(m_pCore);
        }
        
        public unsafe short Quit() {
            return Module1.Quit(m_pCore);
        }
        
        public unsafe short Noop() {
            return Module1.Noop(m_pCore);
        }
        
        public unsafe short CancelMultiMessage(short partNumber) {
            // partNumber goes straight to the native call; it is not checked against PartCount
            // here.
            return Module1.CancelMultiMessage(m_pCore, partNumber);
        }
        
        public unsafe short CancelAllMessage() {
            return Module1.CancelAllMessage(m_pCore);
        }
        
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool IsConnected() {
            // The native answer is returned as is; the U1 attribute marshals it as a one-byte
            // boolean.
            return Module1.IsConnected(m_pCore);
        }
        
        public unsafe short Disconnect() {
            return Module1.Disconnect(m_pCore);
        }
    }
}
