using System.Collections.Generic;
using System.Text;
using MailLib;
using Xunit;

public class MimeTests
{
    static byte[] Raw(params string[] lines) => Encoding.Latin1.GetBytes(string.Join("\r\n", lines));

    static readonly byte[] Japanese = Raw(
        "From: =?ISO-2022-JP?B?GyRCN29MPhsoQg==?= <alice@localhost>",
        "To: bob@localhost, \"Carol, C\" <carol@localhost>", "Cc: =?UTF-8?B?5pel5pys6Kqe?= <dave@localhost>",
        "Subject: =?ISO-2022-JP?B?GyRCJUYlOSVIGyhC?=", "X-Folded: one", "\ttwo", "MIME-Version: 1.0",
        "Content-Type: multipart/mixed; boundary=\"=_b\"", "", "preamble", "--=_b",
        "Content-Type: text/plain; charset=ISO-2022-JP", "Content-Transfer-Encoding: 7bit", "",
        "\u001b$BK\\J8$G$9\u001b(B", "--=_b",
        "Content-Type: text/html; charset=UTF-8", "Content-Transfer-Encoding: quoted-printable",
        "Content-Disposition: attachment; filename=\"note.html\"", "", "caf=C3=A9 lo=", "ng", "--=_b",
        "Content-Type: application/octet-stream; name=\"\u001b$B;qNA\u001b(B.bin\"", "Content-Transfer-Encoding: base64",
        "Content-Description: data", "", "AAEC/w==", "--=_b--", "");

    [Fact]
    public void ParseMailDecodesJapaneseMultipart()
    {
        Mail mail = Module1.ParseMail(Japanese);
        Assert.Equal("テスト", mail.Subject);
        Assert.Equal("件名 <alice@localhost>", mail.From);
        Assert.Equal(new[] { "bob@localhost", "\"Carol, C\" <carol@localhost>" }, mail.To);
        Assert.Equal("日本語 <dave@localhost>", Assert.Single(mail.Cc));
        Assert.Equal("本文です", mail.Body);
        Assert.Equal(BodyContentTypeValues.nmPlain, mail.BodyContentType);
        Assert.Equal(2, mail.Attachments.Count);
        Assert.Equal(("note.html", "text/html", "quoted-printable"), (mail.Attachments[0].FileName, mail.Attachments[0].ContentType, mail.Attachments[0].ContentTransferEncoding));
        Assert.Equal(("資料.bin", "data", "base64"), (mail.Attachments[1].FileName, mail.Attachments[1].ContentDescription, mail.Attachments[1].ContentTransferEncoding));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, Module1.GetAttachmentData(Japanese, 1));
        Assert.Equal("café long", Encoding.UTF8.GetString(Module1.GetAttachmentData(Japanese, 0)));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, Module1.GetPartData(Japanese, 3));
        Assert.Null(Module1.GetPartData(Japanese, 4));
        string body = Module1.DecodeBody(Japanese, true, false, false);
        Assert.Contains("本文です", body);
        Assert.DoesNotContain("--=_b", body);
        Assert.Contains("--=_b--", Module1.DecodeBody(Japanese, false, true, true));
    }

    [Fact]
    public void MergePartialRebuildsThreeFragments()
    {
        string inner = "Subject: whole\r\nX-Inner: dropped\r\nContent-Type: text/plain\r\n\r\nline1\r\nline2\r\nline3\r\n";
        byte[] Fragment(int n, string part, string total) => Raw("From: a" + n + "@localhost", "Subject: outer " + n, "Message-ID: <" + n + "@x>",
            "Content-Type: message/partial; id=\"p1@x\"; number=" + n + total, "", part);
        var fragments = new List<byte[]> { Fragment(2, inner.Substring(40, 20), ""), Raw("Subject: other", "", "x"),
            Fragment(3, inner.Substring(60), "; total=3"), Fragment(1, inner.Substring(0, 40), "") };
        string merged = Encoding.Latin1.GetString(Module1.MergePartial(fragments));
        Assert.Equal("From: a1@localhost\r\nSubject: whole\r\nContent-Type: text/plain\r\n\r\nline1\r\nline2\r\nline3\r\n", merged);
        Assert.Null(Module1.MergePartial(fragments.GetRange(1, 3)));
        fragments.RemoveAt(2);
        Assert.Null(Module1.MergePartial(fragments));
    }

    [Fact]
    public void DecodeHeaderTextJoinsWordsAndRawJis()
    {
        Assert.Equal("件名: テスト and 日本語 a_b", Module1.DecodeHeaderText(
            "\u001b$B7oL>\u001b(B: =?ISO-2022-JP?B?GyRCJUYlOSVIGyhC?= and =?utf-8?q?=E6=97=A5?=  =?UTF-8?B?5pys6Kqe?= a_b"));
    }

    [Fact]
    public void GetHeaderItemFindsUnfoldedItem()
    {
        Mail mail = Module1.ParseMail(Japanese);
        Assert.Equal("one\ttwo", mail.GetHeaderItem("x-folded"));
        Assert.Equal("1.0", mail.GetHeaderItem("MIME-VERSION"));
        Assert.Null(mail.GetHeaderItem("Reply-To"));
    }
}
