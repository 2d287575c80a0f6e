// SmtpCore: the SMTP protocol logic behind the Smtp component.
// Own state in the core's free space: 152 socket, 156 connected flag, 160 SslContextHandle*, 164 _SSL_INFO*,
// 168 bytes in the receive buffer, 172 read position in it, 176..4272 receive buffer, 4272..9432 reply line.
// Fragments of a split message (MessagePartial) are kept in keptFragments under the core's address.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using MailLib;

internal unsafe partial class Module1
{
    /// <summary>
    /// Kept fragments, keyed by the core's address. Each array slot holds a fragment still to send,
    /// or null once it is sent or cancelled. The entry is removed as soon as every slot is null, so
    /// the next SendMessage composes a new message.
    /// </summary>
    private static readonly Dictionary<IntPtr, string[]> keptFragments = new Dictionary<IntPtr, string[]>();
    /// <summary>
    /// Matches runs of characters in the half-width katakana range U+FF61 to U+FF9F; Iso2022Text
    /// converts these runs.
    /// </summary>
    private static readonly Regex HalfWidthKana = new Regex("[\uFF61-\uFF9F]+");

    /// <summary>
    /// True only when every char encodes to one UTF-8 byte, that is, all chars are below U+0080.
    /// For example, "abc" gives 3 bytes for 3 chars, but "é" gives 2 bytes for 1 char, so it is
    /// false.
    /// </summary>
    private static bool IsAscii(string text) => Encoding.UTF8.GetByteCount(text) == text.Length;

    /// <summary>Connect: socket, implicit TLS when SSLType is set, greeting, EHLO (HELO when refused), AUTH.</summary>
    internal static short Connect(SmtpCore* core)
    {
        byte* p = (byte*)core;
        // An existing connection is kept as it is; Connect never reconnects it.
        if (IsConnected(core))
            return 0;
        *(int*)(p + 132) = 0;
        // Clears the socket error and the SSL error text, so a failure reports only this attempt's
        // values.
        p[9436] = 0;
        *(int*)(p + 168) = *(int*)(p + 172) = 0;
        // An empty host fails with 2007 before any socket is opened.
        if (*((CString*)(p + 44))->pchData == 0)
            return SmtpFailure(core, 2007);
        // Passes the host, the port at 126 and the timeout at 148, with the socket error going to
        // 132. uint.MaxValue means the connect failed.
        uint sock = OpenSocket(((CString*)(p + 44))->pchData, *(ushort*)(p + 126), *(int*)(p + 148), (int*)(p + 132));
        if (sock == uint.MaxValue)
            return SmtpFailure(core, 2001);
        *(uint*)(p + 152) = sock;
        *(int*)(p + 156) = 1;
        short result = 0;
        // TLS starts before the greeting is read, so the 220 greeting arrives over SSL.
        if (*(SSLTypeValues*)(p + 10460) != SSLTypeValues.nmNoSSL)
            result = StartSsl(sock, *(SSLTypeValues*)(p + 10460), *(SSLVerifyValues*)(p + 10464), (int*)(p + 160), (int*)(p + 164), (sbyte*)(p + 9436));
        if (result == 0)
            result = SmtpExpect(core, 220, 2003);
        if (result == 0)
        {
            string domain = SmtpDomain(core);
            // Only a refusal (2003) falls back to HELO. Send or receive failures (2009, 2010) are
            // returned without a retry.
            result = SmtpCommand(core, "EHLO " + domain, 250, 2003);
            if (result == 2003)
                result = SmtpCommand(core, "HELO " + domain, 250, 2003);
        }
        if (result == 0)
            result = SmtpAuthenticate(core);
        // Any failure closes the socket and SSL and clears the connected flag, so a half-open
        // session never stays marked as connected.
        if (result != 0)
            SmtpClose(core);
        return SmtpFailure(core, result);
    }

    /// <summary>AUTH per SmtpAuthType: 1 CRAM-MD5, 2 LOGIN, 3 PLAIN; a refusal gives 2004.</summary>
    private static short SmtpAuthenticate(SmtpCore* core)
    {
        // Types other than PLAIN, LOGIN and CRAM-MD5 send no AUTH command and return 0.
        SmtpAuthTypeValues type = *(SmtpAuthTypeValues*)((byte*)core + 40);
        string user = CoreText(core, 104), password = CoreText(core, 108);
        if (type == SmtpAuthTypeValues.nmSmtpAuthPlain)
            return SmtpCommand(core, "AUTH PLAIN " + Convert.ToBase64String(Ansi.GetBytes("\0" + user + "\0" + password)), 235, 2004);
        if (type == SmtpAuthTypeValues.nmSmtpAuthLogin)
        {
            // LOGIN takes three steps, each expecting 334 until the password, which expects 235. A
            // failure at any step stops the sequence.
            short result = SmtpCommand(core, "AUTH LOGIN", 334, 2004);
            if (result == 0)
                result = SmtpCommand(core, Convert.ToBase64String(Ansi.GetBytes(user)), 334, 2004);
            return result != 0 ? result : SmtpCommand(core, Convert.ToBase64String(Ansi.GetBytes(password)), 235, 2004);
        }
        if (type != SmtpAuthTypeValues.nmSmtpAuthCRAMMD5)
            return 0;
        short challenged = SmtpCommand(core, "AUTH CRAM-MD5", 334, 2004);
        if (challenged != 0)
            return challenged;
        // The challenge starts at 4276, four bytes into the reply line, which skips the "334 "
        // prefix.
        byte[] challenge = Convert.FromBase64String(AnsiString((sbyte*)core + 4276).Trim());
        // The digest is HMAC-MD5 of the decoded challenge, keyed with the password and written as
        // lowercase hex.
        string digest = Convert.ToHexStringLower(HmacMd5(Ansi.GetBytes(password), challenge));
        // The answer is base64 of "user digest", with a single space between the two.
        return SmtpCommand(core, Convert.ToBase64String(Ansi.GetBytes(user + " " + digest)), 235, 2004);
    }

    /// <summary>SendMessage: the next kept fragment (split sending) or the message composed afresh.</summary>
    internal static short SendMessage(SmtpCore* core)
    {
        if (!IsConnected(core))
            return SmtpFailure(core, 2005);
        string from = CoreText(core, 64);
        List<string> recipients = new List<string>();
        // Envelope recipients come from the lists at 48, 52 and 56; ComposeMessage writes only 48
        // and 52 into the header. An entry with '<' is cut to the text after the last '<', with
        // trailing '>' and spaces removed, so "Ann <a@x>" becomes "a@x".
        foreach (int offset in new[] { 48, 52, 56 })
            foreach (string entry in SplitAddresses(CoreText(core, offset)))
                recipients.Add(entry.LastIndexOf('<') < 0 ? entry : entry.Substring(entry.LastIndexOf('<') + 1).TrimEnd('>', ' '));
        if (from.Length == 0 || recipients.Count == 0)
            return SmtpFailure(core, 2007);
        short count = *(short*)((byte*)core + 128);
        // Split sending happens only when MessagePartial is nmMsgPartial and the fragment count at
        // 128 is above 1.
        bool partial = *(MessagePartialValues*)((byte*)core + 8) == MessagePartialValues.nmMsgPartial && count > 1;
        string[] kept = null;
        int next = -1;
        // The next fragment to send is the first non-null slot, so each SendMessage call sends one
        // fragment.
        if (partial && keptFragments.TryGetValue((IntPtr)core, out kept))
            next = Array.FindIndex(kept, fragment => fragment != null);
        string message = next >= 0 ? kept[next] : null;
        if (message == null)
        {
            short composed = ComposeMessage(core, out string outerHead, out message);
            if (composed != 0)
                return SmtpFailure(core, composed);
            if (partial)
            {
                // The split is done once, when no fragments are kept, and the fragments are stored
                // before the first one is sent.
                keptFragments[(IntPtr)core] = kept = SplitMessage(core, message, outerHead, count);
                message = kept[next = 0];
            }
        }
        short result = SmtpTransfer(core, from, recipients, message);
        // A slot is cleared only after a successful transfer. A failed fragment stays kept, and
        // the next SendMessage sends it again.
        if (result == 0 && partial)
        {
            kept[next] = null;
            if (Array.TrueForAll(kept, fragment => fragment == null))
                keptFragments.Remove((IntPtr)core);
        }
        return SmtpFailure(core, result);
    }

    /// <summary>The envelope (with the DSN parameters when DeliveryStatusNotify asks), DATA and the dot-stuffed message.</summary>
    private static short SmtpTransfer(SmtpCore* core, string from, List<string> recipients, string message)
    {
        byte* p = (byte*)core;
        DeliveryStatusNotifyValues notify = *(DeliveryStatusNotifyValues*)(p + 32);
        string envelopeId = CoreText(core, 100), dsn = "", notifyText = "";
        if (notify != DeliveryStatusNotifyValues.nmNoNotify)
        {
            // RET is FULL or HDRS. ENVID is added only when an envelope id is set, and it is
            // xtext-encoded.
            dsn = (*(NotifyTypeValues*)(p + 36) == NotifyTypeValues.nmNotifyFull ? " RET=FULL" : " RET=HDRS") + (envelopeId.Length > 0 ? " ENVID=" + XText(envelopeId) : "");
            // The low two bits of DeliveryStatusNotify pick the list; for example, 3 gives "
            // NOTIFY=SUCCESS,FAILURE".
            notifyText = " NOTIFY=" + new[] { "", "SUCCESS", "FAILURE", "SUCCESS,FAILURE" }[(int)notify & 3];
        }
        short result = SmtpCommand(core, "MAIL FROM:<" + from + ">" + dsn, 250, 2003);
        foreach (string recipient in recipients)
            if (result == 0)
                result = SmtpCommand(core, "RCPT TO:<" + recipient + ">" + notifyText, 250, 2003);
        if (result == 0)
            result = SmtpCommand(core, "DATA", 354, 2003);
        // Dot-stuffing doubles a leading '.' and every '.' that follows a CRLF, so "a\r\n.b"
        // becomes "a\r\n..b". The ".\r\n" terminator is then appended.
        if (result == 0)
            result = SmtpWrite(core, (message.StartsWith('.') ? "." : "") + message.Replace("\r\n.", "\r\n..") + ".\r\n");
        if (result == 0)
            result = SmtpExpect(core, 250, 2003);
        // After a refusal, RSET clears the transaction and its own result is ignored. Send and
        // receive failures skip it.
        if (result == 2003)
            SmtpCommand(core, "RSET", 250, 2003);
        return result;
    }

    /// <summary>xtext (RFC 3461): bytes outside 33..126 and '+', '=' as +XX.</summary>
    private static string XText(string text)
    {
        StringBuilder encoded = new StringBuilder();
        // Each byte outside 33..126, or a '+' or '=', becomes + and two hex digits; for example,
        // "a+b" becomes "a+2Bb".
        foreach (byte b in Ansi.GetBytes(text))
            encoded.Append(b > 32 && b < 127 && b != 43 && b != 61 ? ((char)b).ToString() : "+" + b.ToString("X2"));
        return encoded.ToString();
    }

    /// <summary>
    /// Composes the message from the core: header, then the text body, or with nmDocInFileName a multipart/mixed with
    /// the text (if any) and the file. The result is 7-bit text, one char a byte; outerHead is the part of the header
    /// that message/partial fragments repeat.
    /// </summary>
    private static short ComposeMessage(SmtpCore* core, out string outerHead, out string message)
    {
        byte* p = (byte*)core;
        // keepKana is true for nmKanaNoConv. It is passed to every encoder below, so header and
        // body treat kana the same way.
        bool keepKana = *(HankakuKanaConversionValues*)(p + 12) == HankakuKanaConversionValues.nmKanaNoConv;
        outerHead = message = null;
        StringBuilder head = new StringBuilder();
        string from = CoreText(core, 64), fromName = CoreText(core, 88), subject = CoreText(core, 80);
        head.Append("From: " + (fromName.Length == 0 ? from : EncodeAddress("\"" + fromName + "\" <" + from + ">", keepKana)) + "\r\n");
        foreach ((string field, int offset) in new[] { ("To", 48), ("Cc", 52) })
        {
            List<string> entries = SplitAddresses(CoreText(core, offset));
            for (int i = 0; i < entries.Count; i++)
                entries[i] = EncodeAddress(entries[i], keepKana);
            if (entries.Count > 0)
                head.Append(field + ": " + string.Join(",\r\n ", entries) + "\r\n");
        }
        if (subject.Length > 0)
            head.Append("Subject: " + EncodeWords(subject, keepKana, 15) + "\r\n");
        if (*(int*)(p + 116) != 0)
            head.Append("Date: " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + DateTimeOffset.Now.ToString("zzz").Replace(":", "") + "\r\n");
        // outerHead is captured before Message-ID and the extra header lines. It carries its own
        // MIME-Version, and SplitMessage repeats it on each fragment.
        outerHead = head + "MIME-Version: 1.0\r\n";
        // Clears the Message-ID buffer at 9948, so it holds an id only when one is generated for
        // this message.
        p[9948] = 0;
        if (*(int*)(p + 120) != 0)
        {
            // The id combines UTC time down to milliseconds, 12 hex characters of a new GUID and
            // SmtpDomain.
            string id = "<" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "." + Guid.NewGuid().ToString("N").Substring(0, 12) + "@" + SmtpDomain(core) + ">";
            head.Append("Message-ID: " + id + "\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(id + "\0");
            // Copies the id with its terminating NUL into the buffer at 9948, at most 512 bytes.
            Marshal.Copy(bytes, 0, (IntPtr)(p + 9948), Math.Min(bytes.Length, 512));
        }
        // Each non-blank line of the extra header text at 60 has its CR removed, and its ANSI
        // bytes are carried one char per byte.
        foreach (string line in CoreText(core, 60).Split('\n'))
            if (line.Trim().Length > 0)
                head.Append(Encoding.Latin1.GetString(Ansi.GetBytes(line.TrimEnd('\r'))) + "\r\n");
        head.Append("MIME-Version: 1.0\r\n");
        // Normalizes CRLF, a lone CR and a lone LF all to CRLF, then ensures non-empty text ends
        // with CRLF.
        string text = CoreText(core, 72).Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        if (text.Length > 0 && !text.EndsWith("\r\n"))
            text += "\r\n";
        bool ascii = IsAscii(text);
        // ASCII text is declared us-ascii, and anything else is converted to ISO-2022-JP. Both are
        // declared 7bit because ISO-2022-JP bytes stay below 128.
        string textEntity = "Content-Type: text/" + (*(BodyContentTypeValues*)(p + 28) == BodyContentTypeValues.nmHtml ? "html" : "plain") + "; charset=" + (ascii ? "us-ascii" : "ISO-2022-JP")
            + "\r\nContent-Transfer-Encoding: 7bit\r\n\r\n" + (ascii ? text : Iso2022Text(text, keepKana));
        // Without a file, the message is the header followed directly by the text entity, with no
        // multipart wrapper.
        if (*(DocInTypeValues*)(p + 4) != DocInTypeValues.nmDocInFileName)
        {
            message = head + textEntity;
            return 0;
        }
        string path = CoreText(core, 76);
        if (path.Length == 0)
            return 2007;
        byte[] data;
        try
        {
            // Backslashes become the platform's separator before the file is read.
            data = File.ReadAllBytes(path.Replace('\\', Path.DirectorySeparatorChar));
        }
        catch (Exception e)
        {
            *(int*)(p + 136) = e.HResult & 0xFFFF;
            // The low 16 bits of the exception's HResult go to 136, and SmtpFailure shows them
            // with 2006.
            return 2006;
        }
        string name = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        // The file name is quoted. It is written either as base64 encoded words in one chunk or as
        // raw ISO-2022-JP, per FnEncoding.
        name = "\"" + (*(FnEncodingValues*)(p + 24) == FnEncodingValues.nmBase64Encode ? EncodeWords(name, keepKana, int.MaxValue) : Iso2022Text(name, keepKana)) + "\"";
        string contentType = CoreText(core, 84), description = CoreText(core, 92);
        bool qp = *(ContentTransferEncodingValues*)p == ContentTransferEncodingValues.nmCTEQP;
        // A new GUID gives each message its own boundary, which the file's encoded content cannot
        // contain.
        string boundary = "----=_MailLib_" + Guid.NewGuid().ToString("N");
        head.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
        // The text part is added only when there is body text, so an empty body gives a multipart
        // that holds just the file.
        if (text.Length > 0)
            head.Append("--" + boundary + "\r\n" + textEntity + "\r\n");
        head.Append("--" + boundary + "\r\nContent-Type: " + (contentType.Length > 0 ? contentType : "application/octet-stream") + "; name=" + name + "\r\n");
        if (description.Length > 0)
            head.Append("Content-Description: " + EncodeWords(description, keepKana, 15) + "\r\n");
        head.Append("Content-Transfer-Encoding: " + (qp ? "quoted-printable" : "base64") + "\r\nContent-Disposition: attachment; filename=" + name + "\r\n\r\n");
        // Base64 with InsertLineBreaks breaks lines at 76 characters. The closing boundary ends
        // the multipart.
        head.Append((qp ? QuotedPrintable(data) : Convert.ToBase64String(data, Base64FormattingOptions.InsertLineBreaks)) + "\r\n--" + boundary + "--\r\n");
        message = head.ToString();
        return 0;
    }

    private static string SmtpDomain(SmtpCore* core)
    {
        // EHLO, HELO, Message-ID and the fragment id use this domain, with the host name used when
        // none is set.
        string domain = CoreText(core, 68);
        return domain.Length > 0 ? domain : System.Net.Dns.GetHostName();
    }

    /// <summary>RFC 2046 5.2.2: the message as count message/partial mails with one id, number 1..count, total count.</summary>
    private static string[] SplitMessage(SmtpCore* core, string message, string outerHead, int count)
    {
        // All fragments share one id, which is quoted because it contains '@'.
        string id = "\"" + Guid.NewGuid().ToString("N") + "@" + SmtpDomain(core) + "\"";
        string[] fragments = new string[count];
        for (int i = 1, start = 0; i <= count; i++)
        {
            // Each cut looks for the next CRLF at or after the larger of start and length*i/count,
            // and the cut falls after that CRLF. For example, with 1000 chars, count 3 and a CRLF
            // at 340, the first cut is at 342. When no CRLF remains, that fragment takes the rest
            // and later ones are empty.
            int end = i == count ? -1 : message.IndexOf("\r\n", Math.Max(start, message.Length * i / count), StringComparison.Ordinal);
            end = end < 0 ? message.Length : end + 2;
            // Each fragment is outerHead, the message/partial Content-Type, a blank line and its
            // slice of the full composed message, header included.
            fragments[i - 1] = outerHead + "Content-Type: message/partial; id=" + id + "; number=" + i + "; total=" + count + "\r\n\r\n" + message.Substring(start, end - start);
            start = end;
        }
        return fragments;
    }

    /// <summary>Text to ISO-2022-JP, one char a byte: half-width kana become full-width first (nmKanaConv) or stay as ESC ( I (code page 50221).</summary>
    private static string Iso2022Text(string text, bool keepKana)
    {
        // For conversion, runs of half-width kana are NFKC-normalized to full-width and encoded
        // with 50220. Kept kana stay half-width and are encoded with 50221.
        if (!keepKana)
            text = HalfWidthKana.Replace(text, run => run.Value.Normalize(NormalizationForm.FormKC));
        // The Latin1 round trip turns each encoded byte into exactly one char.
        return Encoding.Latin1.GetString(Encoding.GetEncoding(keepKana ? 50221 : 50220).GetBytes(text));
    }

    /// <summary>RFC 2047: non-ASCII text as B-encoded ISO-2022-JP words of up to chunk characters, folded; ASCII as is.</summary>
    private static string EncodeWords(string text, bool keepKana, int chunk)
    {
        if (IsAscii(text))
            return text;
        List<string> words = new List<string>();
        // Each chunk of chars is encoded separately, so every word is complete ISO-2022-JP. The
        // words are folded with CRLF and a space.
        for (int i = 0; i < text.Length; i += chunk)
            words.Add("=?ISO-2022-JP?B?" + Convert.ToBase64String(Encoding.Latin1.GetBytes(Iso2022Text(text.Substring(i, Math.Min(chunk, text.Length - i)), keepKana))) + "?=");
        return string.Join("\r\n ", words);
    }

    /// <summary>An address entry with a non-ASCII display name gets the name as encoded words.</summary>
    private static string EncodeAddress(string entry, bool keepKana)
    {
        int angle = entry.LastIndexOf('<');
        // An entry with no '<', or one that is fully ASCII, stays unchanged. Otherwise the display
        // name is stripped of spaces and quotes, encoded, and followed by a space and the
        // angle-address part.
        return angle < 0 || IsAscii(entry) ? entry : EncodeWords(entry.Substring(0, angle).Trim().Trim('"'), keepKana, 15) + " " + entry.Substring(angle);
    }

    /// <summary>Quoted-printable (RFC 2045 6.7): CRLF pairs stay line breaks, other bytes outside 33..126 and '=' as =XX, lines up to 76.</summary>
    private static string QuotedPrintable(byte[] data)
    {
        StringBuilder text = new StringBuilder();
        int column = 0;
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            // A CRLF pair is written as a hard line break and resets the column.
            if (b == 13 && i + 1 < data.Length && data[i + 1] == 10)
            {
                text.Append("\r\n");
                column = 0;
                i++;
                continue;
            }
            // lineEnd is true at the end of the data or just before a CRLF, where a space or tab
            // has to be encoded.
            bool lineEnd = i + 1 == data.Length || data[i + 1] == 13 && i + 2 < data.Length && data[i + 2] == 10;
            // For example, '=' becomes "=3D", and a tab before CRLF becomes "=09".
            string piece = b > 32 && b < 127 && b != 61 || (b == 32 || b == 9) && !lineEnd ? ((char)b).ToString() : "=" + b.ToString("X2");
            // The soft break "=" plus CRLF comes before any piece that would pass 75 columns, so
            // no line exceeds 76 with its '='.
            if (column + piece.Length > 75)
            {
                text.Append("=\r\n");
                column = 0;
            }
            text.Append(piece);
            column += piece.Length;
        }
        return text.ToString();
    }

    /// <summary>Quit: QUIT, then the connection closes whatever the answer.</summary>
    internal static short Quit(SmtpCore* core)
    {
        if (!IsConnected(core))
            return SmtpFailure(core, 2005);
        // The QUIT result is returned, but the connection closes regardless of it.
        short result = SmtpCommand(core, "QUIT", 221, 2003);
        SmtpClose(core);
        return SmtpFailure(core, result);
    }

    internal static short Noop(SmtpCore* core) => SmtpFailure(core, IsConnected(core) ? SmtpCommand(core, "NOOP", 250, 2003) : (short)2005);

    /// <summary>CancelMultiMessage: drops kept fragment partNumber (1-based); 2007 when there is none such.</summary>
    internal static short CancelMultiMessage(SmtpCore* core, short partNumber)
    {
        // partNumber is 1-based, so 1 drops slot 0. A slot that is already null counts as missing
        // and gives 2007.
        if (!keptFragments.TryGetValue((IntPtr)core, out string[] kept) || partNumber < 1 || partNumber > kept.Length || kept[partNumber - 1] == null)
            return SmtpFailure(core, 2007);
        kept[partNumber - 1] = null;
        // Once every slot is null the entry is removed, and the next SendMessage composes a new
        // message.
        if (Array.TrueForAll(kept, fragment => fragment == null))
            keptFragments.Remove((IntPtr)core);
        return 0;
    }

    /// <summary>
    /// Drops all kept fragments for this core; this succeeds even when none exist.
    /// </summary>
    internal static short CancelAllMessage(SmtpCore* core)
    {
        keptFragments.Remove((IntPtr)core);
        return 0;
    }

    internal static bool IsConnected(SmtpCore* core) => *(int*)((byte*)core + 156) != 0;

    internal static short Disconnect(SmtpCore* core)
    {
        if (IsConnected(core))
            SmtpClose(core);
        return 0;
    }

    /// <summary>
    /// The SSL session is shut down before the socket closes, and is released, unloaded and deleted
    /// afterwards. The socket, flag, handle and info fields are all zeroed.
    /// </summary>
    private static void SmtpClose(SmtpCore* core)
    {
        byte* p = (byte*)core;
        SslContextHandle* handle = (SslContextHandle*)*(uint*)(p + 160);
        _SSL_INFO* info = (_SSL_INFO*)*(uint*)(p + 164);
        if (handle != null)
            SslShutdown(handle, info);
        closesocket(*(uint*)(p + 152));
        if (handle != null)
        {
            SslRelease(handle, info);
            UnloadLibrary(handle);
            delete(handle);
        }
        *(int*)(p + 152) = *(int*)(p + 156) = *(int*)(p + 160) = *(int*)(p + 164) = 0;
    }

    /// <summary>Shows a failure when ShowErrorMessage is on; a broken transfer (2009, 2010) also closes the connection.</summary>
    private static short SmtpFailure(SmtpCore* core, short code)
    {
        if (code == 0)
            return 0;
        byte* p = (byte*)core;
        // 2009 and 2010 close the connection, so a later call fails with 2005 until Connect runs
        // again.
        if ((code == 2009 || code == 2010) && IsConnected(core))
            SmtpClose(core);
        string text = code switch
        {
            2001 => "cannot connect to the server (socket error " + *(int*)(p + 132) + ")",
            2002 => "SSL failed: " + AnsiString((sbyte*)(p + 9436)),
            2003 or 2004 => "the server refused: " + AnsiString((sbyte*)(p + 4272)),
            2005 => "not connected",
            2006 => "cannot read the file (error " + *(int*)(p + 136) + ")",
            2007 => "missing or bad argument",
            2009 => "send failed (socket error " + *(int*)(p + 132) + ")",
            _ => "receive failed (socket error " + *(int*)(p + 132) + ")",
        };
        // The ShowErrorMessage setting at 16 decides how the text is shown.
        ShowError(*(ShowErrorMessageValues*)(p + 16), "Smtp error " + code + ": " + text);
        return code;
    }

    /// <summary>Sends a command line, reads the reply: 0 when it has the expected code (251 passes for 250), else failure.</summary>
    private static short SmtpCommand(SmtpCore* core, string command, int expected, short failure)
    {
        short result = SmtpWrite(core, command + "\r\n");
        return result != 0 ? result : SmtpExpect(core, expected, failure);
    }

    /// <summary>Reads a reply (all its lines; the last stays at core+4272): 0 for the expected code, 2010 when none came, else failure.</summary>
    private static short SmtpExpect(SmtpCore* core, int expected, short failure)
    {
        sbyte* line;
        // A line whose fourth char is '-' continues a multiline reply. Only the last line stays in
        // the buffer, and only its code is checked.
        do
        {
            line = SmtpReadLine(core);
            if (line == null)
                return 2010;
        }
        while (lstrlenA(line) > 3 && line[3] == '-');
        int code = atoi(line);
        // 251 also passes where 250 is expected; for example, RCPT answered with 251 succeeds.
        return (short)(code == expected || expected == 250 && code == 251 ? 0 : failure);
    }

    /// <summary>Waits until the socket can be read within ReceiveTimeOut (no wait when 0); false, LastSockError 10060, when the time runs out.</summary>
    private static bool SmtpWait(SmtpCore* core) =>
        WaitSocket(*(uint*)((byte*)core + 152), (int*)((byte*)core + 160), *(int*)((byte*)core + 144), true, (int*)((byte*)core + 132));

    /// <summary>Sends text (one char a byte) over the socket or SSL in pieces within SendTimeOut, tracing it; 2009 on failure.</summary>
    private static short SmtpWrite(SmtpCore* core, string text)
    {
        byte* p = (byte*)core;
        // A NUL is appended so the trace sees a C string, and the length passed to SendBytes
        // leaves it out.
        byte[] bytes = Encoding.Latin1.GetBytes(text + "\0");
        fixed (byte* data = bytes)
        {
            WriteTrace(*(TraceOptionValues*)(p + 20), (CString*)(p + 96), (sbyte*)data);
            return SendBytes(*(uint*)(p + 152), (int*)(p + 160), data, bytes.Length - 1, *(int*)(p + 140), (int*)(p + 132), *(int*)(p + 112) != 0);
        }
    }

    /// <summary>Reads one line into core+4272 (CR LF dropped, cut at the buffer's end) and traces it; null on failure.</summary>
    private static sbyte* SmtpReadLine(SmtpCore* core)
    {
        byte* p = (byte*)core;
        int length = 0;
        while (true)
        {
            // The buffer is refilled only when the read position at 172 has reached the count at
            // 168.
            if (*(int*)(p + 172) >= *(int*)(p + 168))
            {
                // Messages are pumped before the wait when the flag at 112 is set.
                if (*(int*)(p + 112) != 0)
                    PumpMessages();
                if (!SmtpWait(core))
                    return null;
                // Reads up to 4096 bytes into the buffer at 176, through SSL when a handle is set
                // and through recv otherwise.
                int count = *(uint*)(p + 160) != 0 ? SslRead((SslContextHandle*)*(uint*)(p + 160), (_SSL_INFO*)*(uint*)(p + 164), (sbyte*)(p + 176), 4096)
                    : recv(*(uint*)(p + 152), (sbyte*)(p + 176), 4096, 0);
                // A count of 0 (closed by the peer) records 10054 at 132, and a negative count
                // records WSAGetLastError.
                if (count <= 0)
                {
                    *(int*)(p + 132) = count == 0 ? 10054 : WSAGetLastError();
                    return null;
                }
                *(int*)(p + 168) = count;
                *(int*)(p + 172) = 0;
            }
            byte c = p[176 + (*(int*)(p + 172))++];
            if (c == 10)
                break;
            // A CR is dropped wherever it appears. Bytes beyond 5159 are dropped too, leaving the
            // last byte of the 5160-byte line buffer for the NUL.
            if (c != 13 && length < 5159)
                p[4272 + length++] = c;
        }
        p[4272 + length] = 0;
        WriteTrace(*(TraceOptionValues*)(p + 20), (CString*)(p + 96), (sbyte*)(p + 4272));
        return (sbyte*)(p + 4272);
    }
}
