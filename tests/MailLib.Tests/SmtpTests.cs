/*
 * Drives Smtp against a local SMTP test server that files each mail into a Maildir, then reads the
 * filed files to check headers and bodies. Open builds a configured but unconnected Smtp. Send
 * adds a default recipient and subject, sends the message and waits for it through Arrived, which
 * polls the user's new/ folder until the marker appears. Words turns ISO-2022-JP encoded words
 * back into text so that Japanese headers can be compared.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MailLib;
using Xunit;
using static TestServers;

// Smtp against the test smtp-server (tests/servers/start); each mail goes to smtp@localhost (a Maildir no other test reads)
// and is found there by a unique subject.
public class SmtpTests
{
    static readonly Encoding Jis = GetJis();
    /// <summary>
    /// Registers the code-pages provider, which GetEncoding(50221) needs; the encoding decodes the
    /// ISO-2022-JP text found in filed mail.
    /// </summary>
    static Encoding GetJis() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); return Encoding.GetEncoding(50221); }

    static Smtp Open(short port = 10025, SSLTypeValues ssl = SSLTypeValues.nmNoSSL)
    {
        var smtp = new Smtp { RemoteHost = "127.0.0.1", RemotePort = port, SSLType = ssl, DomainAddress = "client.test", From = "bob@localhost",
            ShowErrorMessage = ShowErrorMessageValues.nmErrorMessageOff, ReceiveTimeOut = 10000, ConnectTimeOut = 5000 };
        Assert.Equal(0, smtp.Init());
        return smtp;
    }

    // Sends with a unique ASCII subject (unless one is set) and returns the filed mail of user (Latin1, raw bytes).
    static string Send(Smtp smtp, string user = "smtp", string marker = null)
    {
        // Adds the default recipient only while To is empty, so tests that set their own
        // recipients keep them.
        if (smtp.To.Count == 0)
            smtp.To.Add("smtp@localhost");
        // When a marker is passed, Subject is left alone; otherwise a null Subject gets a unique
        // one, which also becomes the marker.
        marker ??= smtp.Subject ??= Unique("smtp");
        Assert.Equal(0, smtp.SendMessage());
        return Arrived(marker, user);
    }

    static string Arrived(string marker, string user = "smtp", int count = 1)
    {
        // Polls up to 50 times, 100 ms apart (about 5 s), since the file may land in the Maildir
        // after SendMessage returns.
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
        {
            // Reads every file as Latin1 and keeps those holding the marker; when several are
            // wanted they are joined with a \n#\n separator that the split test breaks apart
            // again.
            string[] found = Directory.GetFiles(Path.Combine(Servers, "mail", user, "new")).Select(f => File.ReadAllText(f, Encoding.Latin1)).Where(t => t.Contains(marker)).ToArray();
            if (found.Length >= count)
                return string.Join("\n#\n", found);
        }
        throw new Xunit.Sdk.XunitException("no mail with " + marker);
    }

    /// <summary>
    /// Replaces each base64 ISO-2022-JP encoded word with its decoded text; the lookahead also
    /// removes whitespace between adjacent encoded words, so a header split into several words
    /// joins up again.
    /// </summary>
    static string Words(string text) => Regex.Replace(text, @"=\?ISO-2022-JP\?B\?([^?]*)\?=(\s+(?==\?))?", m => Jis.GetString(Convert.FromBase64String(m.Groups[1].Value)));

    [Fact]
    public void SessionConnectsNoopsAndQuits()
    {
        Smtp smtp = Open();
        Assert.Equal(0, smtp.Connect());
        Assert.True(smtp.IsConnected());
        Assert.Equal(0, smtp.Noop());
        Assert.Equal(0, smtp.Quit());
        Assert.False(smtp.IsConnected());
        // Noop after Quit returns 2005, the same as for Pop3.
        Assert.Equal(2005, smtp.Noop());
        Assert.Equal(0, smtp.Connect());
        Assert.Equal(0, smtp.Disconnect());
        Assert.False(smtp.IsConnected());
        Smtp closed = Open(10026);
        // Connect to 10026 is expected to be refused, giving 2001 with the refusal recorded as the
        // socket error.
        Assert.Equal(2001, closed.Connect());
        Assert.Equal(10061, closed.LastSockError);
    }

    [Fact]
    public void AuthenticatesWithPlainLoginAndCramMd5()
    {
        foreach (var type in new[] { SmtpAuthTypeValues.nmSmtpAuthPlain, SmtpAuthTypeValues.nmSmtpAuthLogin, SmtpAuthTypeValues.nmSmtpAuthCRAMMD5 })
        {
            Smtp smtp = Open();
            smtp.SmtpAuthType = type;
            smtp.UserID = "bob";
            smtp.Password = "bobpw";
            Assert.Equal(0, smtp.Connect());
            // The server writes the authenticated user into the filed mail, where it appears as
            // user=<bob>.
            Assert.Contains("user=<bob>", Send(smtp));
            smtp.Quit();
            smtp.Password = "wrong";
            // Login happens inside Connect, so a wrong password fails Connect itself and leaves no
            // open session.
            Assert.Equal(2004, smtp.Connect());
            Assert.False(smtp.IsConnected());
        }
    }

    [Fact]
    public void ImplicitTlsVerifiesTheServerCertificate()
    {
        setenv("SSL_CERT_FILE", Path.Combine(Servers, "cert.pem"), 1);
        Smtp smtp = Open(10465, SSLTypeValues.nmSSLv23);
        smtp.SSLVerify = SSLVerifyValues.nmVerify;
        Assert.Equal(0, smtp.Connect());
        Send(smtp);
        Assert.Equal(0, smtp.Quit());
        Smtp untrusted = Open(10466, SSLTypeValues.nmSSLv23);
        untrusted.SSLVerify = SSLVerifyValues.nmVerify;
        // The server on 10466 is expected to present a certificate that cert.pem does not cover,
        // so verification fails in Connect with 2002 and a reason naming the certificate.
        Assert.Equal(2002, untrusted.Connect());
        Assert.Contains("certificate", untrusted.LastSSLError);
    }

    [Fact]
    public void SendsPlainHtmlAndJapaneseMail()
    {
        Smtp smtp = Open();
        Assert.Equal(0, smtp.Connect());
        string marker = Unique("jp");
        smtp.FromName = "ボブ";
        smtp.Subject = "件名テスト " + marker;
        smtp.DocInput = "本文ｶﾞｷﾞ\r\nline two";
        // To is already filled here, so Send does not add its default recipient.
        smtp.To.Add("Alice <smtp@localhost>");
        smtp.Cc.Add("carol@localhost");
        smtp.Bcc.Add("smtpbcc@localhost");
        smtp.Header = "X-Test: " + marker + "\r\nX-Other: two";
        smtp.IncludeDate = smtp.IncludeMessageId = true;
        // The filed copy is read from the Bcc recipient's Maildir by the X-Test marker; it must
        // not contain a Bcc header.
        string mail = Send(smtp, "smtpbcc", "X-Test: " + marker);
        Assert.DoesNotContain("Bcc", mail);
        Assert.Matches(@"Date: \w{3}, \d\d \w{3} \d{4}", mail);
        Assert.Contains("Message-ID: " + smtp.MessageID, mail);
        Assert.Contains("X-Other: two\r\n", mail);
        Assert.Contains("Content-Type: text/plain; charset=ISO-2022-JP", mail);
        Assert.Contains("Cc: carol@localhost", mail);
        // Turns the Latin1 text back into raw bytes, decodes them as ISO-2022-JP and then expands
        // the encoded words.
        string text = Words(Jis.GetString(Encoding.Latin1.GetBytes(mail)));
        Assert.Contains("From: ボブ <bob@localhost>", text);
        Assert.Contains("Subject: 件名テスト " + marker, text);
        // The half-width kana in DocInput arrive as full-width ガギ under the default CharConvOpt.
        Assert.Contains("\r\n\r\n本文ガギ\r\nline two\r\n", text);
        smtp.BodyContentType = BodyContentTypeValues.nmHtml;
        smtp.Subject = Unique("html");
        smtp.DocInput = "<p>hi</p>";
        smtp.CharConvOpt = HankakuKanaConversionValues.nmKanaNoConv;
        // An HTML body that is pure ASCII is labelled us-ascii.
        Assert.Contains("Content-Type: text/html; charset=us-ascii", Send(smtp));
        Assert.Equal(0, smtp.Quit());
    }

    [Fact]
    public void SendsAFileAsBase64AndQuotedPrintable()
    {
        // All byte values plus CRLF and a line starting with a dot, so both encodings must carry
        // control bytes and leading dots unchanged.
        byte[] data = Enumerable.Range(0, 256).Select(i => (byte)i).Concat(Encoding.ASCII.GetBytes("\r\n.dot\r\n")).ToArray();
        string dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(dir, "データ.bin"), data);
        Smtp smtp = Open();
        Assert.Equal(0, smtp.Connect());
        smtp.DocInType = DocInTypeValues.nmDocInFileName;
        // The path is given with backslashes and still opens.
        smtp.DocInFileName = dir.Replace('/', '\\') + "\\データ.bin";
        smtp.ContentType = "application/x-test";
        smtp.ContentDescription = "test data";
        smtp.FileNameEncoding = FnEncodingValues.nmBase64Encode;
        string mail = Send(smtp);
        // With nmBase64Encode the name parameter is an ISO-2022-JP base64 encoded word, and Words
        // shows that filename decodes to the original name.
        Assert.Contains("Content-Type: application/x-test; name=\"=?ISO-2022-JP?B?", mail);
        Assert.Contains("Content-Description: test data", mail);
        Assert.Contains("filename=\"データ.bin\"", Words(mail));
        // Captures the base64 text after the Content-Disposition line and the blank line, up to
        // the next '-', which never occurs in base64.
        Assert.Equal(data, Convert.FromBase64String(Regex.Match(mail, @"base64\r\nContent-Disposition[^\n]*\n\r\n([^-]*)").Groups[1].Value));
        smtp.ContentTransferEncoding = ContentTransferEncodingValues.nmCTEQP;
        // nmTradEncode writes the filename as raw ISO-2022-JP bytes inside the quotes, so it only
        // reads correctly after decoding the whole mail.
        smtp.FileNameEncoding = FnEncodingValues.nmTradEncode;
        smtp.DocInput = "see the file";
        smtp.Subject = Unique("qp");
        mail = Send(smtp);
        Assert.Contains("filename=\"データ.bin\"", Jis.GetString(Encoding.Latin1.GetBytes(mail)));
        Assert.Contains("\r\n\r\nsee the file\r\n", mail);
        string qp = Regex.Match(mail, "quoted-printable\r\nContent-Disposition[^\n]*\n\r\n(.*)\r\n--", RegexOptions.Singleline).Groups[1].Value;
        // Undoes quoted-printable by removing soft line breaks and turning each =XX into one char,
        // for example =0D into char 13, which Latin1 then maps back to the same byte.
        qp = Regex.Replace(qp.Replace("=\r\n", ""), "=([0-9A-F]{2})", m => ((char)Convert.ToByte(m.Groups[1].Value, 16)).ToString());
        Assert.Equal(data, Encoding.Latin1.GetBytes(qp));
        smtp.DocInFileName = dir + "/missing.bin";
        // A file that does not exist makes SendMessage return 2006, with the OS error recorded in
        // LastOSError.
        Assert.Equal(2006, smtp.SendMessage());
        Assert.Equal(2, smtp.LastOSError);
        smtp.Quit();
    }

    [Fact]
    public void RequestsDeliveryStatusNotification()
    {
        Smtp smtp = Open();
        Assert.Equal(0, smtp.Connect());
        smtp.DeliveryStatusNotify = DeliveryStatusNotifyValues.nmNotifyBoth;
        smtp.NotifyType = NotifyTypeValues.nmNotifyFull;
        smtp.EnvelopeID = "env+1";
        // The server echoes the envelope's RET, ENVID and NOTIFY values into the mail, which shows
        // how the three properties map to them.
        Assert.Contains("ret=<FULL> envid=<env+1> notify=<SUCCESS,FAILURE>", Send(smtp));
        smtp.Quit();
    }

    [Fact]
    public void SplitsAMessageIntoPartialMails()
    {
        Smtp smtp = Open();
        Assert.Equal(0, smtp.Connect());
        smtp.MessagePartial = MessagePartialValues.nmMsgPartial;
        smtp.PartCount = 3;
        smtp.To.Add("smtp@localhost");
        smtp.Subject = Unique("split");
        smtp.DocInput = string.Join("\r\n", Enumerable.Range(0, 30).Select(i => "line " + i));
        // Three SendMessage calls send pieces 1 to 3 of one message.
        for (int i = 0; i < 3; i++)
            Assert.Equal(0, smtp.SendMessage());
        // Sorting on the number=N match puts the pieces in order; with three pieces N is a single
        // digit.
        string[] parts = Arrived(smtp.Subject, count: 3).Split("\n#\n").OrderBy(p => Regex.Match(p, "number=(\\d)").Value).ToArray();
        string id = Regex.Match(parts[0], "id=(\"[^\"]+\")").Groups[1].Value;
        for (int i = 0; i < 3; i++)
            Assert.Contains($"Content-Type: message/partial; id={id}; number={i + 1}; total=3", parts[i]);
        // Cutting each piece's outer header at the first blank line and concatenating the rest
        // gives the inner message.
        string whole = string.Concat(parts.Select(p => p[(p.IndexOf("\r\n\r\n") + 4)..]));
        Assert.Contains("Subject: " + smtp.Subject, whole);
        Assert.Contains(smtp.DocInput, whole);
        smtp.Subject = Unique("cancel");
        Assert.Equal(0, smtp.SendMessage());
        // After piece 1 of a new message is sent, piece 2 is cancelled, a second cancel of it
        // gives 2007, and the next SendMessage sends piece 3, so two pieces arrive and one of them
        // is number=3.
        Assert.Equal(0, smtp.CancelMultiMessage(2));
        Assert.Equal(2007, smtp.CancelMultiMessage(2));
        Assert.Equal(0, smtp.SendMessage());
        Assert.Contains("number=3", Arrived(smtp.Subject, count: 2));
        // With every piece of that message sent or cancelled, cancelling piece 3 gives 2007.
        Assert.Equal(2007, smtp.CancelMultiMessage(3));
        Assert.Equal(0, smtp.SendMessage());
        // A new split message starts with the next SendMessage, and CancelAllMessage drops the
        // rest of it, leaving no piece 2 to cancel.
        Assert.Equal(0, smtp.CancelAllMessage());
        Assert.Equal(2007, smtp.CancelMultiMessage(2));
        smtp.Quit();
    }

    [Fact]
    public void TracesTheDialogue()
    {
        string trace = Path.GetTempFileName();
        Smtp smtp = Open();
        smtp.TraceFileName = trace;
        smtp.TraceOption = TraceOptionValues.nmTraceToFile;
        Assert.Equal(0, smtp.Connect());
        smtp.DocInput = ".\r\n.leading dot\r\nafter";
        // A line that is only a dot and a line starting with a dot both arrive unchanged.
        Assert.Contains("\r\n\r\n.\r\n.leading dot\r\nafter\r\n", Send(smtp));
        // Switched before Quit, so the QUIT line is traced with a timestamp.
        smtp.TraceOption = TraceOptionValues.nmTraceToFileWithTime;
        smtp.Quit();
        string text = File.ReadAllText(trace);
        Assert.Contains("EHLO client.test\r\n", text);
        // The trace holds the text as transmitted, where each leading dot is doubled.
        Assert.Contains("\r\n..\r\n..leading dot\r\n", text);
        Assert.Matches(@"\d{4}/\d\d/\d\d \d\d:\d\d:\d\d QUIT\r\n", text);
        // Server replies are traced as well as client commands.
        Assert.Matches(@"\n250[ -]", text);
    }
}
