/*
 * Sends one Japanese mail with a 3000-byte file through Smtp as three message/partial pieces, then
 * reads it back as bob. Pop3 reassembles the pieces into a Mail and saves the attachment, and
 * Imap4 merges the pieces found in INBOX.
 */
using System.IO;
using System.Linq;
using MailLib;
using Xunit;
using static TestServers;

// What Smtp sends, Pop3 and Imap4 read back from Dovecot: a Japanese mail with a file, split in 3.
public class RoundTripTests
{
    [Fact]
    public void SplitJapaneseMailWithAFileComesBackWhole()
    {
        const string subject = "日本語の件名", text = "本文です。\r\n";
        // i * 7 wraps modulo 256 in the byte cast, which gives a varied pattern; for example i =
        // 37 gives 259, which becomes 3.
        byte[] data = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
        string file = Path.Combine(Path.GetTempPath(), "roundtrip.bin"), saved = file + ".saved";
        File.WriteAllBytes(file, data);
        // DocInput becomes the body and the file named by DocInFileName the attachment; with
        // nmMsgPartial and PartCount 3, each SendMessage sends the next piece.
        var smtp = new Smtp { RemoteHost = "127.0.0.1", RemotePort = 10025, From = "alice@localhost", Subject = subject, DocInput = text,
            DocInType = DocInTypeValues.nmDocInFileName, DocInFileName = file, MessagePartial = MessagePartialValues.nmMsgPartial,
            PartCount = 3, ShowErrorMessage = ShowErrorMessageValues.nmErrorMessageOff, ReceiveTimeOut = 10000 };
        smtp.To.Add("bob@localhost");
        Assert.Equal(0, smtp.Init());
        Assert.Equal(0, smtp.Connect());
        for (int i = 0; i < 3; i++)
            Assert.Equal(0, smtp.SendMessage());
        Assert.Equal(0, smtp.Quit());

        var pop = new Pop3 { RemoteHost = "127.0.0.1", RemotePort = 10110, UserID = "bob", Password = "bobpw", ReceiveTimeOut = 10000,
            MessagePartial = MessagePartialValues.nmMsgPartial, ShowErrorMessage = ShowErrorMessageValues.nmErrorMessageOff };
        Assert.Equal(0, pop.Init());
        Assert.Equal(0, pop.Connect());
        Assert.Equal(0, pop.Authenticate());
        // Message 1 is one of the pieces, and with nmMsgPartial RetrieveMail returns the whole
        // reassembled mail.
        Assert.Equal(0, pop.RetrieveMail(1, out Mail mail));
        Assert.Equal((subject, text, "roundtrip.bin"), (mail.Subject, mail.Body, mail.Attachments.Single().FileName));
        Assert.Equal(0, pop.SaveAttachment(1, saved));
        Assert.Equal(data, File.ReadAllBytes(saved));
        Assert.Equal(0, pop.Quit());

        var imap = new Imap4 { RemoteHost = "127.0.0.1", RemotePort = 10143, UserID = "bob", Password = "bobpw", MailBoxName = "INBOX",
            DocOutType = DocOutTypeValues.nmDocOutProperty, ShowErrorMessage = ShowErrorMessageValues.nmErrorMessageOff, ReceiveTimeOut = 10000 };
        Assert.Equal(0, imap.Init());
        Assert.Equal(0, imap.Connect());
        Assert.Equal(0, imap.LogIn());
        Assert.Equal(0, imap.SelectMailBox());
        // The three pieces sit in INBOX as separate mails.
        Assert.Equal(3, imap.NumOfMails);
        // Merging from mail 2 still finds its siblings, and DecodeResult hands back the merged
        // text.
        Assert.Equal(0, imap.MergePartialMails(2));
        imap.DecodeResult(out string merged);
        Assert.Contains("Subject: " + subject, merged);
        Assert.Equal(0, imap.LogOut());
    }
}
