/*
 * Delivers test messages by writing files into alice's Maildir and then exercises Pop3 sessions
 * against a local POP3 server. Deliver writes one message and returns its subject, and
 * DeliverMultipart supplies a three-part MIME body to it. Open builds a Pop3 and, by default,
 * connects and authenticates it. Find turns a subject into the message number the other calls
 * take. The tests cover login, listing, retrieval to a property and to a file, parsing into Mail,
 * attachments, UIDL with delete and reset, message/partial reassembly, and TLS with tracing.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using MailLib;
using Xunit;
using static TestServers;

// Pop3 against the test Dovecot (tests/servers/start); mail is filed straight into alice's Maildir and found by its Subject.
public class Pop3Tests
{
    const string Japanese = "\u001b$B%F%9%H\u001b(B"; // テスト in ISO-2022-JP
    /// <summary>
    /// Holds all 256 byte values, so the base64 attachment round trip covers every byte.
    /// </summary>
    static readonly byte[] Data = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();

    static string Deliver(string subject, string rest = "\r\nhello\r\n")
    {
        // Writes into new/ under a GUID name, so concurrent deliveries never collide.
        string path = Path.Combine(Servers, "mail", "alice", "new", Guid.NewGuid().ToString("N"));
        // The header is fixed, and rest supplies any further headers, the blank line and the body;
        // Latin1 writes each char as one byte, so ESC sequences stay raw.
        File.WriteAllText(path, $"From: bob@localhost\r\nTo: alice@localhost\r\nCc: carol@localhost\r\nSubject: {subject}\r\n{rest}", Encoding.Latin1);
        // Hands the file to the mail user so the server can take it over, and waits for chown to
        // finish before going on.
        Process.Start("chown", $"mail:mail {path}")!.WaitForExit();
        return subject;
    }

    /// <summary>
    /// The parts are ISO-2022-JP text, base64 binary named data.bin, and a base64 text part named
    /// other.txt whose content the attachment test expects to read as other.
    /// </summary>
    static string DeliverMultipart(string subject) => Deliver(subject, "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n" +
        $"--b1\r\nContent-Type: text/plain; charset=ISO-2022-JP\r\n\r\n{Japanese}\r\n" +
        $"--b1\r\nContent-Type: application/octet-stream; name=\"data.bin\"\r\nContent-Transfer-Encoding: base64\r\n\r\n{Convert.ToBase64String(Data)}\r\n" +
        $"--b1\r\nContent-Type: text/plain; name=\"other.txt\"\r\nContent-Transfer-Encoding: base64\r\n\r\nb3RoZXI=\r\n--b1--\r\n");

    static Pop3 Open(bool connect = true, short port = 10110, SSLTypeValues ssl = SSLTypeValues.nmNoSSL)
    {
        var pop = new Pop3 { RemoteHost = "127.0.0.1", RemotePort = port, SSLType = ssl, UserID = "alice", Password = "alicepw",
            ShowErrorMessage = ShowErrorMessageValues.nmErrorMessageOff, ReceiveTimeOut = 10000 };
        Assert.Equal(0, pop.Init());
        // With connect false the caller runs Connect and Authenticate itself, after changing
        // AuthType or the SSL settings first.
        if (connect)
        {
            Assert.Equal(0, pop.Connect());
            Assert.Equal(0, pop.Authenticate());
        }
        return pop;
    }

    static short Find(Pop3 pop, string subject)
    {
        Assert.Equal(0, pop.ListMail(out DataSet ds, new[] { "Subject" }));
        // Compares the decoded Subject exactly; No comes back as int and is narrowed to the short
        // the Pop3 calls take, and 0 means not found.
        DataRow row = ds.Tables[0].Rows.Cast<DataRow>().FirstOrDefault(r => r["Subject"] as string == subject);
        return row == null ? (short)0 : (short)(int)row["No"];
    }

    [Fact]
    public void SessionLogsInWithUserPassAndApop()
    {
        Pop3 pop = Open(connect: false);
        Assert.Equal(0, pop.Connect());
        Assert.True(pop.IsConnected);
        Assert.Equal(0, pop.Authenticate());
        Assert.Equal(0, pop.Noop());
        Assert.Equal(0, pop.Quit());
        Assert.False(pop.IsConnected);
        // Noop on a session closed by Quit returns 2005 instead of touching the socket.
        Assert.Equal(2005, pop.Noop());
        // The same object reconnects after Quit, this time logging in with APOP.
        pop.AuthType = PopAuthTypeValues.nmAuthApop;
        Assert.Equal(0, pop.Connect());
        Assert.Equal(0, pop.Authenticate());
        Assert.Equal(0, pop.Quit());
        pop.Password = "wrong";
        Assert.Equal(0, pop.Connect());
        // A wrong password still connects; only Authenticate fails, and the server's -ERR line is
        // kept in LastErrorText.
        Assert.Equal(2004, pop.Authenticate());
        Assert.StartsWith("-ERR", pop.LastErrorText);
        Assert.Equal(0, pop.Quit());
        Assert.Equal(0, pop.Terminate());
    }

    [Fact]
    public void ListMailGivesNumberSizeAndHeaders()
    {
        string subject = Deliver(Unique("list"));
        // This subject carries an encoded word, which ListMail is expected to return decoded, with
        // its leading space.
        Deliver(subject + " =?ISO-2022-JP?B?GyRCJUYlOSVIGyhC?=");
        Pop3 pop = Open();
        Assert.Equal(0, pop.ListMail(out DataSet ds, new[] { "Subject", "From" }));
        var rows = ds.Tables[0].Rows.Cast<DataRow>().ToList();
        // ListMail covers every message in the maildrop, so its row count equals MessageCount even
        // with mail left by other tests.
        Assert.Equal(pop.MessageCount, rows.Count);
        DataRow row = rows.Single(r => r["Subject"] as string == subject);
        Assert.Equal("bob@localhost", row["From"]);
        Assert.True((int)row["Size"] > 0);
        Assert.Contains(rows, r => r["Subject"] as string == subject + " テスト");
        // ListMailFormat as a comma list takes the place of the header array; No and Size still
        // lead the columns.
        pop.ListMailFormat = "Subject, Date";
        Assert.Equal(0, pop.ListMail(out ds));
        Assert.Equal(new[] { "No", "Size", "Subject", "Date" }, ds.Tables[0].Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(rows.Count, ds.Tables[0].Rows.Count);
        pop.Quit();
    }

    [Fact]
    public void RetrieveGivesTextAndBodyToPropertyAndFile()
    {
        string subject = DeliverMultipart(Unique("body"));
        Pop3 pop = Open();
        short n = Find(pop, subject);
        pop.DocOutType = DocOutTypeValues.nmDocOutProperty;
        Assert.Equal(0, pop.RetrieveAsText(n));
        // RetrieveAsText returns the message as stored, with headers in delivery order and the
        // ISO-2022-JP bytes left undecoded.
        Assert.Contains($"Subject: {subject}\r\nMIME-Version: 1.0", pop.DocOutput);
        Assert.Contains(Japanese, pop.DocOutput);
        // With the defaults RetrieveMailBody drops the header, keeps the MIME boundaries and
        // decodes the text part.
        Assert.Equal(0, pop.RetrieveMailBody(n));
        Assert.Contains("--b1\r\n", pop.DocOutput);
        Assert.Contains("テスト", pop.DocOutput);
        Assert.DoesNotContain("Subject:", pop.DocOutput);
        // With MimeMark off, IncludeHeader on and Raw format, the header comes back, the
        // boundaries go and the text stays in its charset bytes.
        pop.MimeMark = false;
        pop.IncludeHeader = true;
        pop.Format = ContentFormatValues.nmRaw;
        Assert.Equal(0, pop.RetrieveMailBody(n));
        Assert.StartsWith("From: bob@localhost", pop.DocOutput);
        Assert.DoesNotContain("--b1", pop.DocOutput);
        Assert.Contains(Japanese, pop.DocOutput);
        string folder = Directory.CreateTempSubdirectory().FullName;
        pop.DocOutType = DocOutTypeValues.nmDocOutFileName;
        pop.DocOutFilePath = folder;
        pop.DocOutFileName = "mail.txt";
        // In file mode the message number goes before the extension, so mail.txt in the folder
        // becomes mail{n}.txt.
        Assert.Equal(0, pop.RetrieveAsText(n));
        Assert.Contains($"Subject: {subject}", File.ReadAllText(Path.Combine(folder, $"mail{n}.txt")));
        pop.DocOutFilePath = Path.Combine(folder, "missing");
        // Writing into a folder that does not exist fails with 2006, and the OS error is kept.
        Assert.Equal(2006, pop.RetrieveAsText(n));
        Assert.Equal(3, pop.LastOSError); // ERROR_PATH_NOT_FOUND
        pop.Quit();
    }

    [Fact]
    public void RetrieveMailParsesTheMessage()
    {
        string subject = DeliverMultipart(Unique("mail"));
        Pop3 pop = Open();
        Assert.Equal(0, pop.RetrieveMail(Find(pop, subject), out Mail mail));
        // To and Cc are lists, each holding the single delivered address.
        Assert.Equal((subject, "bob@localhost", "alice@localhost", "carol@localhost"), (mail.Subject, mail.From, mail.To.Single(), mail.Cc.Single()));
        // Body is the text part decoded from ISO-2022-JP; TrimEnd drops the part's trailing CRLF.
        Assert.Equal("テスト", mail.Body.TrimEnd());
        Assert.Equal(BodyContentTypeValues.nmPlain, mail.BodyContentType);
        // Both non-text parts count as attachments, named from their name parameter and kept in
        // message order.
        Assert.Equal(new[] { "data.bin", "other.txt" }, mail.Attachments.Select(a => a.FileName));
        Assert.Equal(("application/octet-stream", "base64"), (mail.Attachments[0].ContentType, mail.Attachments[0].ContentTransferEncoding));
        // GetHeaderItem returns the whole header value, parameters included.
        Assert.Equal("multipart/mixed; boundary=\"b1\"", mail.GetHeaderItem("Content-Type"));
        pop.Quit();
    }

    [Fact]
    public void SaveAttachmentWritesTheNamedOrFirstAttachment()
    {
        string subject = DeliverMultipart(Unique("file"));
        Pop3 pop = Open();
        short n = Find(pop, subject);
        string folder = Directory.CreateTempSubdirectory().FullName;
        // copy.bin matches no attachment name and receives the first attachment's bytes, while
        // other.txt matches one and receives that part.
        Assert.Equal(0, pop.SaveAttachment(n, Path.Combine(folder, "copy.bin")));
        Assert.Equal(Data, File.ReadAllBytes(Path.Combine(folder, "copy.bin")));
        Assert.Equal(0, pop.SaveAttachment(n, Path.Combine(folder, "other.txt")));
        Assert.Equal("other", File.ReadAllText(Path.Combine(folder, "other.txt")));
        pop.Quit();
    }

    [Fact]
    public void UidlDeleteAndReset()
    {
        string subject = Deliver(Unique("delete"));
        Pop3 pop = Open();
        short n = Find(pop, subject);
        Assert.Equal(0, pop.GetUIDL(n, out string uidl));
        Assert.False(string.IsNullOrEmpty(uidl));
        // Delete only marks the message; GetUIDL on it then fails with -ERR until Reset unmarks it
        // and the same UIDL comes back.
        Assert.Equal(0, pop.Delete(n));
        Assert.Equal(2003, pop.GetUIDL(n, out _));
        Assert.StartsWith("-ERR", pop.LastErrorText);
        Assert.Equal(0, pop.Reset());
        Assert.Equal(0, pop.GetUIDL(n, out string again));
        Assert.Equal(uidl, again);
        Assert.Equal(0, pop.Delete(n));
        // The deletion takes effect at Quit, so a fresh session no longer finds the subject and
        // Find gives 0.
        Assert.Equal(0, pop.Quit());
        pop = Open();
        Assert.Equal(0, Find(pop, subject));
        pop.Quit();
    }

    [Fact]
    public void PartialMailComesBackWhole()
    {
        string subject = Unique("split"), id = Guid.NewGuid().ToString("N");
        // Only the first chunk carries the inner header, so concatenating the three chunks gives
        // the whole inner message.
        string[] chunks = { $"Subject: {subject}\r\nContent-Type: text/plain\r\n\r\nfirst line\r\n", "second line\r\n", "third line\r\n" };
        for (int i = 0; i < 3; i++)
            Deliver($"{subject} ({i + 1}/3)", $"MIME-Version: 1.0\r\nContent-Type: message/partial; id=\"{id}\"; number={i + 1}; total=3\r\n\r\n{chunks[i]}");
        Pop3 pop = Open();
        // Starts from piece 2 to show that RetrieveMail with nmMsgPartial gathers the sibling
        // pieces by id and returns the inner message with its own Subject.
        short n = Find(pop, subject + " (2/3)");
        pop.MessagePartial = MessagePartialValues.nmMsgPartial;
        Assert.Equal(0, pop.RetrieveMail(n, out Mail mail));
        Assert.Equal((subject, "first line\r\nsecond line\r\nthird line\r\n"), (mail.Subject, mail.Body));
        Assert.Equal(0, pop.Delete(Find(pop, subject + " (3/3)")));
        // With piece 3 deleted, the set is incomplete and reassembly fails with 2007.
        Assert.Equal(2007, pop.RetrieveMail(n, out _));
        pop.Quit();
    }

    [Fact]
    public void TlsVerifiesTheServerAndTraces()
    {
        string trace = Path.GetTempFileName();
        // Points SSL_CERT_FILE at the test servers' cert.pem before connecting with verification
        // on.
        setenv("SSL_CERT_FILE", Path.Combine(Servers, "cert.pem"), 1);
        Pop3 pop = Open(connect: false, port: 10995, ssl: SSLTypeValues.nmSSLv23);
        pop.SSLVerify = SSLVerifyValues.nmVerify;
        pop.TraceOption = TraceOptionValues.nmTraceToFile;
        pop.TraceFileName = trace;
        Assert.Equal(0, pop.Connect());
        Assert.Equal(0, pop.Authenticate());
        Assert.Equal(0, pop.Quit());
        // The trace records the dialogue line by line, starting with the server greeting and
        // including the USER command as sent inside TLS.
        string[] lines = File.ReadAllLines(trace);
        Assert.StartsWith("+OK", lines[0]);
        Assert.Contains("USER alice", lines);
        pop.SSLType = SSLTypeValues.nmNoSSL; // the closed TLS session is not asked for pending data
        // The same object connects again in plain text on the non-TLS port.
        pop.RemotePort = 10110;
        Assert.Equal(0, pop.Connect());
        Assert.Equal(0, pop.Quit());
    }
}
