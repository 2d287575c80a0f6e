/*
 * Drives the Imap4 class end to end against a local IMAP server, checking return codes, Result,
 * LastErrorText and the properties each command fills. Open makes an initialised session, logged
 * in if asked. NewBox gives each test a freshly named mailbox so tests don't see each other's
 * messages, and Filled appends six fixed messages to one and selects it. The codes checked are 0
 * on success, 2003 where the server refuses a command or ends the session, 2004 for failed
 * authentication, 2005 with no connection, 2006 for a file that can't be written, and 2007 for a
 * missing message or part or a mail that isn't partial.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MailLib;
using Xunit;
using static TestServers;

// Imap4 against the test Dovecot (tests/servers/start); each test works in a mailbox of its own.
public class Imap4Tests
{

    static Imap4 Open(bool login = true, SSLTypeValues ssl = SSLTypeValues.nmNoSSL, string password = "alicepw")
    {
        // Plain sessions use port 10143 and TLS sessions 10993; error dialogs are off so failures
        // show only in return codes and LastErrorText, and Init must succeed before Connect.
        var imap = new Imap4 { RemoteHost = "127.0.0.1", RemotePort = (short)(ssl == SSLTypeValues.nmNoSSL ? 10143 : 10993), SSLType = ssl,
            UserID = "alice", Password = password, ShowErrorMessage = ShowErrorMessageValues.nmErrorMessageOff, ReceiveTimeOut = 10000 };
        Assert.Equal(0, imap.Init());
        if (login)
        {
            Assert.Equal(0, imap.Connect());
            Assert.Equal(0, imap.LogIn());
        }
        return imap;
    }

    static string NewBox(Imap4 imap)
    {
        // The leading t lets the t* pattern in ListMailBox find the box, and eight hex digits of a
        // new GUID keep boxes apart between tests and runs.
        string box = "t" + Guid.NewGuid().ToString("N")[..8];
        Assert.Equal(0, imap.CreateMailBox(box));
        return box;
    }

    /// <summary>
    /// The {0} is filled in twice, so a message's subject and body can each be searched for and
    /// compared.
    /// </summary>
    const string Text = "From: alice@localhost\r\nTo: bob@localhost\r\nSubject: hello {0}\r\n\r\nbody {0}\r\n";

    [Fact]
    public void SessionLogsInRunsCommandsAndLogsOut()
    {
        Imap4 imap = Open(login: false);
        Assert.Equal(0, imap.Connect());
        Assert.True(imap.IsConnected());
        Assert.Equal(0, imap.LogIn());
        Assert.Equal(0, imap.Capablity());
        Assert.Contains("IMAP4rev1", imap.Result);
        Assert.Equal(0, imap.Namespace());
        Assert.Contains("* NAMESPACE ((\"\" \"/\"))", imap.Result);
        Assert.Equal(0, imap.Imap4Command("LIST \"\" INBOX"));
        Assert.Contains("* LIST (", imap.Result);
        Assert.Equal(0, imap.Noop());
        Assert.Equal(0, imap.LogOut());
        Assert.False(imap.IsConnected());
        // Once LogOut has closed the connection, a command returns 2005 instead of reaching the
        // server.
        Assert.Equal(2005, imap.Noop());
        // Each SASL mechanism gets a fresh session, since LogOut ended the previous one.
        foreach (string mechanism in new[] { "PLAIN", "LOGIN", "CRAM-MD5" })
        {
            imap = Open(login: false);
            Assert.Equal(0, imap.Connect());
            Assert.Equal(0, imap.Authenticate(mechanism));
            Assert.Equal(0, imap.LogOut());
        }
        Assert.Equal(0, imap.Terminate());
    }

    [Fact]
    public void WrongPasswordFails()
    {
        Imap4 imap = Open(login: false, password: "wrong");
        Assert.Equal(0, imap.Connect());
        // The server's refusal comes back as 2004 with its reply in LastErrorText; the connection
        // stays open, so Authenticate can be tried on it and LogOut still returns 0.
        Assert.Equal(2004, imap.LogIn());
        Assert.Contains("AUTHENTICATIONFAILED", imap.LastErrorText);
        Assert.Equal(2004, imap.Authenticate("CRAM-MD5"));
        Assert.Equal(0, imap.LogOut());
    }

    [Fact]
    public void MailBoxesAreManagedAndCounted()
    {
        Imap4 imap = Open();
        string box = NewBox(imap), moved = box + "x";
        Assert.Equal(0, imap.RenameMailBox(box, moved));
        Assert.Equal(0, imap.ListMailBox("", "t*", out string[] names, out int count));
        Assert.Contains(moved, names);
        // MailBoxes holds the names from the latest ListMailBox, so the old name is gone after the
        // rename.
        Assert.DoesNotContain(box, imap.MailBoxes);
        Assert.Equal(names.Length, count);
        Assert.Equal(0, imap.SubscribeMailBox(moved));
        Assert.Equal(0, imap.ListSubscribed("", "*", out names));
        Assert.Contains(moved, names);
        Assert.Equal(0, imap.UnsubscribeMailBox(moved));
        Assert.Equal(0, imap.ListSubscribed("", "*", out names));
        Assert.DoesNotContain(moved, names);
        for (int i = 0; i < 3; i++)
            Assert.Equal(0, imap.AppendToMailBox(moved, i == 0 ? "\\Seen" : "", "", string.Format(Text, i)));
        Assert.Equal(0, imap.Status(moved, out int messages, out int recent, out int unseen));
        // Three messages, all recent, and two unseen because only the first was appended with
        // \Seen.
        Assert.Equal((3, 3, 2), (messages, recent, unseen));
        imap.MailBoxName = moved;
        Assert.Equal(0, imap.ExamineMailBox());
        Assert.Equal((3, 3, 2), (imap.NumOfMails, imap.NumOfRecents, imap.NumOfUnseen));
        Assert.Contains("[READ-ONLY]", imap.Result);
        Assert.Equal(0, imap.SelectMailBox());
        Assert.Contains("* 3 EXISTS", imap.Result);
        Assert.Equal(0, imap.CheckMailBox());
        // With SyncStatusResults on, Expunge updates NumOfMails: three messages less the two
        // marked deleted leaves one.
        imap.SyncStatusResults = true;
        Assert.Equal(0, imap.Imap4Command("STORE 1:2 +FLAGS (\\Deleted)"));
        Assert.Equal(0, imap.Expunge());
        Assert.Equal(1, imap.NumOfMails);
        Assert.Equal(0, imap.CloseMailBox());
        Assert.Equal(0, imap.DeleteMailBox(moved));
        Assert.Equal(0, imap.ListMailBox("", moved, out names));
        Assert.Empty(names);
        imap.MailBoxName = moved;
        // The deleted mailbox makes the server answer NO, which SelectMailBox and DeleteMailBox
        // both report as 2003.
        Assert.Equal(2003, imap.SelectMailBox());
        Assert.Contains("doesn't exist", imap.LastErrorText);
        Assert.Equal(2003, imap.DeleteMailBox(moved));
        imap.LogOut();
    }

    [Fact]
    public void AppendedMessageIsFoundBySearch()
    {
        Imap4 imap = Open();
        string box = NewBox(imap);
        Assert.Equal(0, imap.AppendToMailBox(box, "", "", string.Format(Text, "one")));
        // The second message gets \Flagged and an internal date of 1 January 2020, so both
        // searches below match it alone.
        Assert.Equal(0, imap.AppendToMailBox(box, "(\\Flagged)", "01-Jan-2020 10:00:00 +0900", string.Format(Text, "two")));
        imap.MailBoxName = box;
        Assert.Equal(0, imap.SelectMailBox());
        Assert.Equal(0, imap.Search("SUBJECT two", out int[] found, out int count));
        Assert.Equal(new[] { 2 }, found);
        Assert.Equal(1, count);
        Assert.Equal(0, imap.Search("FLAGGED BEFORE 2-Jan-2020", out found));
        Assert.Equal(new[] { 2 }, found);
        // The server refuses an unknown search key, and that comes back as 2003.
        Assert.Equal(2003, imap.Search("NOSUCHKEY", out found));
        Assert.Equal(0, imap.DeleteMailBox(box));
        imap.LogOut();
    }

    [Fact]
    public void TlsVerifiesTheServerAndTraces()
    {
        string trace = Path.GetTempFileName();
        Imap4 imap = Open(login: false, ssl: SSLTypeValues.nmSSLv23);
        imap.SSLVerify = SSLVerifyValues.nmVerify;
        // Verification needs the test server's certificate, named through SSL_CERT_FILE before
        // Connect.
        setenv("SSL_CERT_FILE", Path.Combine(Servers, "cert.pem"), 1);
        imap.TraceOption = TraceOptionValues.nmTraceToFileWithTime;
        imap.TraceFileName = trace;
        Assert.Equal(0, imap.Connect());
        Assert.Equal(0, imap.LogIn());
        Assert.Equal(0, imap.LogOut());
        string[] lines = File.ReadAllLines(trace);
        // With nmTraceToFileWithTime each line starts with a date and time, and the first traced
        // line is the server greeting.
        Assert.Matches(@"^\d{4}/\d\d/\d\d \d\d:\d\d:\d\d \* OK", lines[0]);
        // The LOGIN command appears with the tag A0001 and the quoted user name.
        Assert.Contains(lines, line => line.Contains("A0001 LOGIN \"alice\""));
    }
    /// <summary>
    /// 300 bytes that count up from 0 and wrap round after 255, so the file holds every byte value.
    /// </summary>
    static readonly byte[] FileData = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
    /// <summary>
    /// The message the three partial mails rebuild, cut for them at characters 60 and 90.
    /// </summary>
    const string Whole = "From: alice@localhost\r\nSubject: whole\r\nMIME-Version: 1.0\r\n\r\nfirst part\r\nsecond part\r\nthird part\r\n";

    // A mailbox holding 1 plain (\Seen \Flagged), 2 Japanese, 3 with a file, 4-6 one mail split in 3; selected.
    static string Filled(Imap4 imap)
    {
        // iso-2022-jp needs the code pages provider on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Encoding jis = Encoding.GetEncoding("iso-2022-jp");
        // Each partial mail carries the same id and a total of three, differing only in its
        // number.
        string box = NewBox(imap), id = "Content-Type: message/partial; id=\"p1@localhost\"; total=3; number=";
        // Message 2's ISO-2022-JP body goes through Latin1 so each JIS byte stays one character;
        // the split parts go in as 1, 3, 2, so message 5 is part 3 and message 6 part 2.
        string[] mails =
        {
            string.Format(Text, "plain"),
            "From: alice@localhost\r\nSubject: =?ISO-2022-JP?B?" + Convert.ToBase64String(jis.GetBytes("日本語の件名")) + "?=\r\nMIME-Version: 1.0\r\n"
                + "Content-Type: text/plain; charset=ISO-2022-JP\r\n\r\n" + Encoding.Latin1.GetString(jis.GetBytes("本文です")) + "\r\n",
            "From: alice@localhost\r\nSubject: file\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"b1\"\r\n\r\n--b1\r\n"
                + "Content-Type: text/plain\r\n\r\nsee file\r\n--b1\r\nContent-Type: application/octet-stream; name=\"data.bin\"\r\n"
                + "Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"data.bin\"\r\n\r\n"
                + Convert.ToBase64String(FileData, Base64FormattingOptions.InsertLineBreaks) + "\r\n--b1--\r\n",
            "From: alice@localhost\r\nSubject: split 1\r\n" + id + "1\r\n\r\n" + Whole[..60],
            "From: alice@localhost\r\nSubject: split 3\r\n" + id + "3\r\n\r\n" + Whole[90..],
            "From: alice@localhost\r\nSubject: split 2\r\n" + id + "2\r\n\r\n" + Whole[60..90],
        };
        // Only the first message is appended with \Seen \Flagged; the rest stay unseen.
        for (int i = 0; i < mails.Length; i++)
            Assert.Equal(0, imap.AppendToMailBox(box, i == 0 ? "\\Seen \\Flagged" : "", "", mails[i]));
        imap.MailBoxName = box;
        Assert.Equal(0, imap.SelectMailBox());
        return box;
    }

    [Fact]
    public void FetchesGiveBackWhatWasStored()
    {
        Imap4 imap = Open();
        string box = Filled(imap), folder = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(0, imap.FetchMail("1:2", "(FLAGS)"));
        Assert.Contains("* 1 FETCH (FLAGS (\\Flagged \\Seen", imap.Result);
        // The third argument makes this a UID FETCH; in this new box message 2 has UID 2.
        Assert.Equal(0, imap.FetchMail("2", "(UID)", true));
        Assert.Contains("* 2 FETCH (UID 2)", imap.Result);
        Assert.Equal(0, imap.FetchMail(2, out Mail mail));
        Assert.Equal(("日本語の件名", "本文です"), (mail.Subject, mail.Body.TrimEnd()));
        Assert.Equal(0, imap.FetchMail(3, out mail, true));
        Assert.Equal("data.bin", Assert.Single(mail.Attachments).FileName);
        // There is no message 99, which is reported as 2007.
        Assert.Equal(2007, imap.FetchMail(99, out mail, true));
        Assert.Equal(0, imap.FetchMailHeader(1, out string header));
        Assert.Equal(header, imap.MailHeader);
        Assert.EndsWith("Subject: hello plain\r\n\r\n", header);
        Assert.Equal(0, imap.FetchMailBody(1, out string body));
        Assert.Equal(("body plain\r\n", body), (imap.MailBody, imap.MailBody));
        // Message 3 has two parts, the text and the attachment; the attachment's size is the
        // length of its stored base64 text, line breaks included, not the 300 decoded bytes.
        Assert.Equal(0, imap.FetchMailStructure(3, out int count, out string[] types, out string[] names, out string[] encodings, out string[] sizes));
        Assert.Equal(2, count);
        Assert.Equal(new[] { "text/plain", "application/octet-stream" }, imap.ContType);
        Assert.Equal(new[] { "", "data.bin" }, imap.Names);
        Assert.Equal("base64", imap.Encodings[1], ignoreCase: true);
        Assert.Equal(Convert.ToBase64String(FileData, Base64FormattingOptions.InsertLineBreaks).Length, imap.Sizes[1]);
        // Until DocOutType changes, an attachment is written to DocOutFilePath, given with
        // backslashes, under DocOutFileName with the message number before the extension, so
        // out.bin becomes out3.bin.
        imap.DocOutFilePath = folder.Replace('/', '\\');
        imap.DocOutFileName = "out.bin";
        Assert.Equal(0, imap.FetchMailAttachment(3, 2));
        Assert.Equal(FileData, File.ReadAllBytes(Path.Combine(folder, "out3.bin")));
        Assert.Equal(2007, imap.FetchMailAttachment(3, 5));
        imap.DocOutFilePath = Path.Combine(folder, "missing");
        // A folder that doesn't exist makes the write fail with 2006 and leaves the system error
        // in LastOSError.
        Assert.Equal(2006, imap.FetchMailAttachment(3, 2));
        Assert.Equal(3, imap.LastOSError); // ERROR_PATH_NOT_FOUND
        imap.DocOutType = DocOutTypeValues.nmDocOutProperty;
        // With nmDocOutProperty the decoded part goes to Result instead of a file.
        Assert.Equal(0, imap.FetchMailAttachment(3, 1));
        Assert.Equal("see file", imap.Result);
        Assert.Equal(0, imap.FetchMail("2", "(BODY.PEEK[HEADER.FIELDS (SUBJECT)])"));
        // DecodeText decodes the encoded-word in the header that the fetch left in Result.
        Assert.Equal(0, imap.DecodeText(out string text));
        Assert.Contains("Subject: 日本語の件名", text);
        Assert.Equal(0, imap.AppendToMailBox(box, "", "", "Subject: sjis\r\nContent-Type: text/plain; charset=Shift_JIS\r\n\r\n日本語の本文\r\n"));
        Assert.Equal(0, imap.FetchMail("7", "(BODY.PEEK[TEXT])"));
        Assert.Contains("日本語の本文", imap.Result); // 8-bit text reads through code page 932
        Assert.Equal(0, imap.DeleteMailBox(box));
        imap.LogOut();
    }

    [Fact]
    public void ListMailListsEveryMessageWithItsFlags()
    {
        Imap4 imap = Open();
        string box = Filled(imap);
        Imap4 other = Open(); // another session changes flags: the server tells of it with FETCH answers of its own
        other.MailBoxName = box;
        Assert.Equal(0, other.SelectMailBox());
        Assert.Equal(0, other.Store("2", "+FLAGS (\\Answered)"));
        other.LogOut();
        // Each list entry joins the named header fields with a tab, in the order given here.
        imap.ListMailFormat = "Subject,From";
        Assert.Equal(0, imap.ListMail(out int count, out string[] list, out int[] flags));
        Assert.Equal(6, count);
        Assert.Equal(new[] { "hello plain\talice@localhost", "日本語の件名\talice@localhost", "file\talice@localhost", "split 1\talice@localhost" }, list[..4]);
        // Message 1 has \Seen and \Flagged from its append, and message 2 has \Answered, which
        // only the other session set.
        Assert.Equal(new[] { (int)(ImapFlagsValues.nmSeen | ImapFlagsValues.nmFlagged), (int)ImapFlagsValues.nmAnswered }, flags[..2]);
        imap.QuickList = true;
        // With QuickList on, ListMail must give the same entries as before.
        Assert.Equal(0, imap.ListMail(out string[] quick, out flags));
        Assert.Equal(list, quick);
        Assert.Equal(0, imap.DeleteMailBox(box));
        imap.LogOut();
    }

    [Fact]
    public void StoreCopyAndDeleteChangeTheMailBox()
    {
        Imap4 imap = Open();
        string box = Filled(imap), other = NewBox(imap);
        Assert.Equal(0, imap.Store("2", "+FLAGS (\\Answered)"));
        Assert.Equal(0, imap.Copy("1:2", other));
        Assert.Equal(0, imap.Status(other, out int messages, out _, out int unseen));
        // Message 1 was seen and message 2 not, so the copy holds two messages with one unseen.
        Assert.Equal((2, 1), (messages, unseen));
        // DeleteMail only marks message 3 \Deleted without expunging it, so a DELETED search still
        // finds it.
        Assert.Equal(0, imap.DeleteMail("3"));
        Assert.Equal(0, imap.Search("ANSWERED", out int[] found));
        Assert.Equal(new[] { 2 }, found);
        Assert.Equal(0, imap.Search("DELETED", out found));
        Assert.Equal(new[] { 3 }, found);
        Assert.Equal(2003, imap.Copy("1", other + "none"));
        Assert.Equal(0, imap.DeleteMailBox(other));
        Assert.Equal(0, imap.DeleteMailBox(box));
        Assert.Equal(2003, imap.Noop()); // the server says BYE after the selected mailbox is deleted
        Assert.False(imap.IsConnected());
    }

    [Fact]
    public void MergePartialMailsRestoresTheSplitMail()
    {
        Imap4 imap = Open();
        string box = Filled(imap);
        imap.DocOutType = DocOutTypeValues.nmDocOutProperty;
        // Starting from message 5, the third part, merging still rebuilds the whole text in
        // Result.
        Assert.Equal(0, imap.MergePartialMails(5));
        Assert.Equal("From: alice@localhost\r\nSubject: whole\r\nMIME-Version: 1.0\r\n\r\nfirst part\r\nsecond part\r\nthird part\r\n", imap.Result);
        // Message 1 is not a partial mail, which is reported as 2007.
        Assert.Equal(2007, imap.MergePartialMails(1));
        Assert.Equal(0, imap.DeleteMailBox(box));
        imap.LogOut();
    }
}
