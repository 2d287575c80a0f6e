/*
 * Checks the native decoders and MD5 by calling Module1's functions directly on calloc'd buffers
 * rather than through a mail session. N makes zero-terminated native copies of test text. Run
 * passes one such copy and a zeroed output buffer to a decoder pointer. Md5 makes the init, update
 * and final calls in the order the digest needs.
 */
using System;
using System.Linq;
using MailLib;
using Xunit;

// The native half's own rules (decoders, MD5) through libwin32.
public unsafe class CoreTests
{
    // Native text below 2 GB, as the code expects.
    static sbyte* N(string text, int room = 64)
    {
        // calloc zeroes the whole block, so the byte after the text is already its terminator and
        // the room bytes stay free.
        byte[] bytes = Module1.Ansi.GetBytes(text);
        sbyte* native = (sbyte*)Module1.calloc((uint)(bytes.Length + room), 1);
        for (int i = 0; i < bytes.Length; i++)
            native[i] = (sbyte)bytes[i];
        return native;
    }

    static byte[] Run(delegate*<sbyte*, sbyte*, int> decoder, string input)
    {
        sbyte* output = N("", input.Length + 4);
        // The decoder returns how many bytes it wrote, and only that many are copied back out of
        // the zeroed buffer.
        int length = decoder(N(input), output);
        return new ReadOnlySpan<byte>(output, length).ToArray();
    }

    [Fact]
    public void DecodersFollowTheirRules()
    {
        // Line breaks inside Base64 input are skipped, padding trims the last group to one or two
        // bytes, and "=3D" and lowercase "=e3" in quoted-printable both give the byte they name
        // while a bare trailing "=" stays as it is.
        Assert.Equal("ABCDEF", Module1.Ansi.GetString(Run(&Module1.Base64Encode, "QUJD\r\nREVG")));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, Run(&Module1.Base64Encode, "AAEC/w=="));
        Assert.Equal("A", Module1.Ansi.GetString(Run(&Module1.Base64Encode, "QQ==")));
        Assert.Equal(new byte[] { (byte)'a', (byte)'=', (byte)'b', 0xE3, 0x81, 0x82, (byte)'x', (byte)'=' }, Run(&Module1.QuotedPrintableDecode, "a=3Db=e3=81=82x="));
        Assert.Equal("soft break", Module1.Ansi.GetString(Run(&Module1.QuotedPrintableDecode, "soft =\r\nbreak")));
        Assert.Equal(Convert.FromHexString("836583588367" + "B1" + "4142"), Run(&Module1.ConvertIso2022ToSjis, "\u001b$B%F%9%H\u001b(I1\u001b(BA\u001b(JB"));
    }

    static string Md5(byte[] input)
    {
        byte* context = (byte*)Module1.calloc(88, 1), digest = (byte*)Module1.calloc(16, 1);
        byte* data = (byte*)Module1.calloc((uint)input.Length + 1, 1);
        input.CopyTo(new Span<byte>(data, input.Length));
        Module1.MD5Init((MD5_CTX*)context);
        // Feeding one byte and then the rest checks that partial input carries across MD5Update
        // calls; the input needs at least one byte, or the second length would wrap to a huge
        // uint.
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
}
