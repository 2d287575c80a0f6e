/*
 * Plain data holders for a parsed message. Mail carries the raw header, the body text and its
 * content type, the sender, the subject, the To, Cc and Bcc lists, and an Attachments list of
 * Attachment records; each Attachment holds a file name and MIME header values as strings. Neither
 * class parses or checks anything: other code fills the properties, and GetHeaderItem looks a
 * field up in the stored header text through Module1.HeaderField. A new Mail starts with empty
 * lists, null strings and a plain body type, so Attachments.Count can be read at once unless a
 * setter has put null in a list's place.
 */
namespace MailLib {
    using System.Collections.Generic;
    
    public class Attachment {
        
        // 添付ファイル名
        private string m_FileName;
        
        // Content-Type
        private string m_ContentType;
        
        // Content-Transfer-Encoding
        private string m_ContentTransferEncoding;
        
        // Content-Description
        private string m_ContentDescription;
        
        // Content-Disposition
        private string m_ContentDisposition;
        
        /// <summary>
        /// Every field starts null and only the setters fill them, so code reading FileName or
        /// ContentType must allow for null.
        /// </summary>
        public Attachment() {
            m_ContentDescription = null;
            m_ContentDisposition = null;
            m_ContentTransferEncoding = null;
            m_ContentType = null;
            m_FileName = null;
        }
        
        public string FileName {
            get {
                return m_FileName;
            }
            set {
                m_FileName = value;
            }
        }
        
        public string ContentType {
            get {
                return m_ContentType;
            }
            set {
                m_ContentType = value;
            }
        }
        
        public string ContentTransferEncoding {
            get {
                return m_ContentTransferEncoding;
            }
            set {
                m_ContentTransferEncoding = value;
            }
        }
        
        public string ContentDescription {
            get {
                return m_ContentDescription;
            }
            set {
                m_ContentDescription = value;
            }
        }
        
        public string ContentDisposition {
            get {
                return m_ContentDisposition;
            }
            set {
                m_ContentDisposition = value;
            }
        }
    }
    
    public class Mail {
        
        // メールヘッダ
        private string m_Header;
        
        // メール本文
        private string m_Body;
        
        // From
        private string m_From;
        
        // To
        private System.Collections.Generic.List<string> m_To;
        
        // Cc
        private System.Collections.Generic.List<string> m_Cc;
        
        // 件名
        private string m_Subject;
        
        // 添付ファイルコレクション
        private System.Collections.Generic.List<Attachment> m_Attachments;
        
        // 本文ContentType
        private BodyContentTypeValues m_BodyContentType;
        
        // Bcc
        private System.Collections.Generic.List<string> m_Bcc;
        
        /// <summary>
        /// The four lists are created here, so an unfilled Mail still has countable recipients and
        /// attachments, while Header, Body, From and Subject stay null until set.
        /// </summary>
        public Mail() {
            m_Body = null;
            m_Header = null;
            m_BodyContentType = MailLib.BodyContentTypeValues.nmPlain;
            m_From = null;
            m_Cc = new System.Collections.Generic.List<string>();
            m_Bcc = new System.Collections.Generic.List<string>();
            m_To = new System.Collections.Generic.List<string>();
            m_Subject = null;
            m_Attachments = new System.Collections.Generic.List<Attachment>();
        }
        
        /// <summary>
        /// Header is passed on as it is, null included, so what an unfilled Mail returns depends
        /// entirely on HeaderField.
        /// </summary>
        public string GetHeaderItem(string itemName) {
            return Module1.HeaderField(m_Header, itemName);
        }
        
        public string Subject {
            get {
                return m_Subject;
            }
            set {
                m_Subject = value;
            }
        }
        
        public string Body {
            get {
                return m_Body;
            }
            set {
                m_Body = value;
            }
        }
        
        public BodyContentTypeValues BodyContentType {
            get {
                return m_BodyContentType;
            }
            set {
                m_BodyContentType = value;
            }
        }
        
        public string Header {
            get {
                return m_Header;
            }
            set {
                m_Header = value;
            }
        }
        
        /// <summary>
        /// The list getters return the stored list itself, so adding to Attachments, To, Cc or Bcc
        /// changes this Mail directly; the setters accept any list, null included, which then
        /// breaks that guarantee of a countable list.
        /// </summary>
        public System.Collections.Generic.List<Attachment> Attachments {
            get {
                return m_Attachments;
            }
            set {
                m_Attachments = value;
            }
        }
        
        public string From {
            get {
                return m_From;
            }
            set {
                m_From = value;
            }
        }
        
        public System.Collections.Generic.List<string> To {
            get {
                return m_To;
            }
            set {
                m_To = value;
            }
        }
        
        public System.Collections.Generic.List<string> Cc {
            get {
                return m_Cc;
            }
            set {
                m_Cc = value;
            }
        }
        
        public System.Collections.Generic.List<string> Bcc {
            get {
                return m_Bcc;
            }
            set {
                m_Bcc = value;
            }
        }
    }
}
