using System;
using System.Linq;
using MailLib;
using Xunit;

// The first commit's own rules (decoders, MD5, CString/CStringArray, IMAP and POP3 text helpers) through libwin32.
public unsafe class CoreTests
{
    // Native text below 2 GB, as the code expects.
    static sbyte* N(string text, int room = 64)
    {
        byte[] bytes = Module1.Ansi.GetBytes(text);
        sbyte* native = (sbyte*)Module1.calloc((uint)(bytes.Length + room), 1);
        for (int i = 0; i < bytes.Length; i++)
            native[i] = (sbyte)bytes[i];
        return native;
    }

    static byte[] Run(delegate*<sbyte*, sbyte*, int> decoder, string input)
    {
        sbyte* output = N("", input.Length + 4);
        int length = decoder(N(input), output);
        return new ReadOnlySpan<byte>(output, length).ToArray();
    }

    static string S(sbyte* text) => Module1.AnsiString(text);

    [Fact]
    public void DecodersFollowTheirRules()
    {
        Assert.Equal("ABCDEF", Module1.Ansi.GetString(Run(&Module1.Base64Encode, "QUJD\r\nREVG")));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, Run(&Module1.Base64Encode, "AAEC/w=="));
        Assert.Equal("A", Module1.Ansi.GetString(Run(&Module1.Base64Encode, "QQ==")));
        Assert.Equal(new byte[] { (byte)'a', (byte)'=', (byte)'b', 0xE3, 0x81, 0x82, (byte)'x', (byte)'=' }, Run(&Module1.QuotedPrintableDecode, "a=3Db=e3=81=82x="));
        Assert.Equal(Convert.FromHexString("836583588367" + "B1" + "4142"), Run(&Module1.ConvertIso2022ToSjis, "\u001b$B%F%9%H\u001b(I1\u001b(BA\u001b(JB"));
    }

    static string Md5(byte[] input)
    {
        byte* context = (byte*)Module1.calloc(88, 1), digest = (byte*)Module1.calloc(16, 1);
        byte* data = (byte*)Module1.calloc((uint)input.Length + 1, 1);
        input.CopyTo(new Span<byte>(data, input.Length));
        Module1.MD5Init((MD5_CTX*)context);
        Module1.MD5Update((MD5_CTX*)context, data, 1);
        Module1.MD5Update((MD5_CTX*)context, data + 1, (uint)input.Length - 1);
        Module1.MD5Final(digest, (MD5_CTX*)context);
        return Convert.ToHexStringLower(new ReadOnlySpan<byte>(digest, 16));
    }

    [Fact]
    public void Md5MatchesKnownDigests()
    {
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", Md5("abc"u8.ToArray()));
        Assert.Equal("887f30b43b2867f4a9accceee7d16e6c", Md5(Enumerable.Repeat((byte)'a', 200).ToArray()));
    }

    [Fact]
    public void CStringAssignsAndCopiesBeforeWrite()
    {
        CString* a = (CString*)Module1.calloc(8, 1), b = a + 1;
        Module1.InitializeString(a);
        Module1.InitializeString(b);
        Module1.AssignFrom(a, N("mail"));
        Module1.AssignFrom(a, N("日本 text"));
        Assert.Equal(("日本 text", 9), (S(a->pchData), Module1.GetData(a)->nDataLength));
        b->pchData = a->pchData;
        Module1.GetData(a)->nRefs++;
        Module1.MakeUpper(b);
        Assert.Equal(("日本 text", "日本 TEXT", 1, 1), (S(a->pchData), S(b->pchData), Module1.GetData(a)->nRefs, Module1.GetData(b)->nRefs));
    }

    [Fact]
    public void CStringArrayGrowsInsertsAndRemoves()
    {
        CStringArray* array = (CStringArray*)Module1.calloc(16, 1);
        CString* item = (CString*)Module1.calloc(4, 1);
        Module1.InitializeString(item);
        Module1.SetAtGrow(array, 2, N("c"));
        Module1.AssignFrom(item, N("d"));
        Assert.Equal(3, Module1.Add(array, item));
        Module1.AssignFrom(item, N("x"));
        Module1.InsertAt(array, 1, item, 2);
        Module1.RemoveAt(array, 0, 2);
        Assert.Equal(new[] { "x", "", "c", "d" }, Enumerable.Range(0, Module1.GetSize(array)).Select(i => S(Module1.GetAt(array, i)->pchData)));
    }

    [Fact]
    public void ImapTokenParsersSplitLines()
    {
        Imap4Core* core = (Imap4Core*)Module1.calloc(57696, 1);
        sbyte* line = N("* LIST (\\HasNoChildren) \"/\" \"My Box\"");
        Assert.Equal(("LIST", "/", "My"), (S(Module1.ParseAtomToken(core, line, 2)), S(Module1.ParseAtomToken(core, line, 4)), S(Module1.ParseAtomToken(core, line, 5))));
        Assert.Equal("My Box", S(Module1.ParseQuotedToken(core, line, 5)));
        Assert.Equal("(d) e", S(Module1.SkipParenGroup(core, N("(a (b) c) x (d) e"))));
        Assert.Equal("", S(Module1.SkipParenGroup(core, N("(a) b"))));
    }

    [Fact]
    public void Pop3TextHelpersCleanText()
    {
        Assert.Equal("a b", S(Module1.StripQuotes(null, N("\"a b\""))));
        Assert.Equal("a b", S(Module1.TrimTrailingSpaces(null, N("a b   "))));
        sbyte* name = N("日本?a/b\"");
        Module1.SanitizeFileName(null, name);
        Assert.Equal("日本_a_b", S(name));
    }
}
