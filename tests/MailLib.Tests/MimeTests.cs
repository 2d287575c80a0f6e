/*
 * Parses a hand-built multipart message with encoded-word headers, a folded header and three
 * differently encoded parts, then checks how Mail.GetHeaderItem looks up header values by name.
 */
using System.Text;
using MailLib;
using Xunit;

public class MimeTests
{
    /// <summary>
    /// Joins the lines with CRLF and maps each char to one byte through Latin1, so the lines
    /// holding ESC sequences reach the parser as raw bytes.
    /// </summary>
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
    public void GetHeaderItemFindsUnfoldedItem()
    {
        Mail mail = Module1.ParseMail(Japanese);
        // The folded value comes back with the CRLF removed and the tab kept, names match in any
        // case, and an absent header gives null.
        Assert.Equal("one\ttwo", mail.GetHeaderItem("x-folded"));
        Assert.Equal("1.0", mail.GetHeaderItem("MIME-VERSION"));
        Assert.Null(mail.GetHeaderItem("Reply-To"));
    }
}
