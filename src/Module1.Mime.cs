// Message parsing that Pop3 and Imap4 share: MIME entities, transfer encodings, charsets, RFC 2047
// encoded-words and message/partial merging. Work is on byte strings (Latin-1, one char per byte);
// the decoding itself goes through Base64Encode, QuotedPrintableDecode and ConvertIso2022ToSjis.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MailLib;

internal unsafe partial class Module1
{
    private static readonly Encoding Bytes = Encoding.Latin1;
    /// <summary>
    /// Passing true makes GetString throw on invalid UTF-8, and Text relies on that exception to
    /// fall back to Ansi.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Matches a whole run of encoded-words separated only by whitespace, so replacing the run
    /// drops the whitespace between adjacent words.
    /// </summary>
    private static readonly Regex EncodedWords = new Regex(@"=\?[^?\s]+\?[BbQq]\?[^?\s]*\?=(\s*=\?[^?\s]+\?[BbQq]\?[^?\s]*\?=)*");
    /// <summary>
    /// Group 1 is the charset, stopping before any '*' suffix; group 2 is the encoding letter;
    /// group 3 is the encoded text.
    /// </summary>
    private static readonly Regex EncodedWord = new Regex(@"=\?([^?*\s]+)[^?\s]*\?([BbQq])\?([^?\s]*)\?=");
    /// <summary>
    /// Lower-case field names that IsEnclosedField tests, together with every content-* field; when
    /// partials are merged, these fields come from the enclosed message instead of the first
    /// fragment's header.
    /// </summary>
    private static readonly string[] EnclosedFields = { "subject", "message-id", "encrypted", "mime-version" };

    /// <summary>Raw message bytes (CRLF lines, dot-unstuffed) into a Mail.</summary>
    internal static Mail ParseMail(byte[] raw)
    {
        var (head, body) = SplitEntity(Bytes.GetString(raw));
        // Header keeps the header block only passed through Text, while Subject and From are also
        // decoded as encoded-words.
        var mail = new Mail { Header = Text(head), Subject = HeaderText(head, "Subject"), From = HeaderText(head, "From") };
        mail.To.AddRange(Addresses(HeaderField(head, "To")));
        mail.Cc.AddRange(Addresses(HeaderField(head, "Cc")));
        // Only the first non-attachment text leaf becomes the body; later text leaves are neither
        // body nor attachment.
        bool bodyFound = false;
        foreach (var (h, b) in Leaves(head, body))
        {
            string type = ContentType(h);
            // The attachment test runs first, so a text part carrying a filename is listed as an
            // attachment and never becomes the body; the filename from Content-Disposition takes
            // precedence over the Content-Type name.
            if (IsAttachment(h))
                mail.Attachments.Add(new Attachment
                {
                    FileName = DecodeHeaderText(Text(Param(HeaderField(h, "Content-Disposition"), "filename") ?? Param(HeaderField(h, "Content-Type"), "name"))),
                    ContentType = type, ContentTransferEncoding = HeaderField(h, "Content-Transfer-Encoding"),
                    ContentDescription = HeaderText(h, "Content-Description"), ContentDisposition = HeaderField(h, "Content-Disposition")
                });
            else if (!bodyFound && type.StartsWith("text/"))
            {
                bodyFound = true;
                mail.Body = PartText(h, b);
                // Only the exact type text/html gives nmHtml; any other text subtype is marked
                // plain.
                mail.BodyContentType = type == "text/html" ? BodyContentTypeValues.nmHtml : BodyContentTypeValues.nmPlain;
            }
        }
        return mail;
    }

    /// <summary>The index-th attachment (Mail.Attachments order) decoded, or null.</summary>
    internal static byte[] GetAttachmentData(byte[] raw, int index)
    {
        var (head, body) = SplitEntity(Bytes.GetString(raw));
        // Uses the same Leaves order and IsAttachment test as ParseMail, so index matches the
        // position in Mail.Attachments.
        var attachments = Leaves(head, body).FindAll(part => IsAttachment(part.head));
        return index >= 0 && index < attachments.Count ? TransferDecode(attachments[index].head, attachments[index].body) : null;
    }

    /// <summary>The IMAP-numbered top-level body part (1-based) decoded, or null.</summary>
    internal static byte[] GetPartData(byte[] raw, int partNo)
    {
        var (head, body) = SplitEntity(Bytes.GetString(raw));
        // Only the top level is split and nested multiparts are not descended, so part 2 is the
        // second top-level part even if part 1 is itself multipart.
        string boundary = Param(HeaderField(head, "Content-Type"), "boundary");
        // Without a boundary the message has just part 1, which is the whole body decoded.
        if (boundary == null)
            return partNo == 1 ? TransferDecode(head, body) : null;
        var parts = SplitMultipart(body, boundary);
        if (partNo < 1 || partNo > parts.Count)
            return null;
        var (h, b) = SplitEntity(parts[partNo - 1]);
        return TransferDecode(h, b);
    }

    /// <summary>RFC 2047 encoded-words and raw ISO-2022-JP escapes into plain text.</summary>
    internal static string DecodeHeaderText(string text)
    {
        if (text == null)
            return null;
        // ISO-2022-JP escape sequences written directly into a header are converted to Shift-JIS
        // through an Ansi round trip before any encoded-words are handled.
        if (text.Contains('\x1b'))
            text = Ansi.GetString(Decode(Ansi.GetBytes(text), &ConvertIso2022ToSjis));
        return EncodedWords.Replace(text, run =>
        {
            var data = new List<byte>();
            string charset = null;
            // The bytes of all words in a run are joined before charset decoding, so a multibyte
            // character split across two words is rebuilt; the first word's charset is used for
            // the whole run.
            foreach (Match word in EncodedWord.Matches(run.Value))
            {
                charset ??= word.Groups[1].Value;
                bool base64 = char.ToUpperInvariant(word.Groups[2].Value[0]) == 'B';
                // In Q encoding an underscore stands for a space, so it is replaced before
                // quoted-printable decoding; B text passes through unchanged.
                data.AddRange(Decode(Bytes.GetBytes(base64 ? word.Groups[3].Value : word.Groups[3].Value.Replace('_', ' ')), base64 ? &Base64Encode : &QuotedPrintableDecode));
            }
            return CharsetText(data.ToArray(), charset);
        });
    }

    /// <summary>Rebuilds a message/partial mail (RFC 2046 5.2.2) from the fragments in the list; null when not partial or incomplete.</summary>
    internal static byte[] MergePartial(IList<byte[]> messages)
    {
        // The list must hold at least one message; the type and id of the first message decide
        // which fragments are collected.
        string type = HeaderField(SplitEntity(Bytes.GetString(messages[0])).head, "Content-Type");
        string id = Param(type, "id");
        if (id == null || !(type ?? "").StartsWith("message/partial", StringComparison.OrdinalIgnoreCase))
            return null;
        var fragments = new SortedDictionary<int, (string head, string body)>();
        int total = 0;
        foreach (byte[] message in messages)
        {
            var fragment = SplitEntity(Bytes.GetString(message));
            string fragmentType = HeaderField(fragment.head, "Content-Type");
            // Ids must be equal as ordinal strings, so case matters; a fragment with a missing or
            // non-numeric number is skipped.
            if (Param(fragmentType, "id") != id || !int.TryParse(Param(fragmentType, "number"), out int number))
                continue;
            // A repeated number replaces the earlier fragment.
            fragments[number] = fragment;
            // Whichever fragment carries total may supply it; the last value seen wins.
            if (int.TryParse(Param(fragmentType, "total"), out int count))
                total = count;
        }
        // The sorted keys must be exactly 1..total: with total 3, {1,3} fails and so does
        // {1,2,3,4}.
        if (total == 0 || !fragments.Keys.SequenceEqual(Enumerable.Range(1, total)))
            return null;
        var enclosed = new StringBuilder();
        // SortedDictionary enumerates in ascending number order, so the bodies are concatenated in
        // sequence.
        foreach (var fragment in fragments.Values)
            enclosed.Append(fragment.body);
        var (enclosedHead, enclosedBody) = SplitEntity(enclosed.ToString());
        var merged = new StringBuilder();
        // Outer fields come from fragment 1 minus the enclosed kinds, followed by only those kinds
        // taken from the enclosed header.
        foreach (string field in Fields(fragments[1].head))
            if (!IsEnclosedField(field))
                merged.Append(field);
        foreach (string field in Fields(enclosedHead))
            if (IsEnclosedField(field))
                merged.Append(field);
        // Each field already ends with its own CRLF, so the single extra CRLF forms the blank line
        // that ends the header.
        return Bytes.GetBytes(merged.Append("\r\n").Append(enclosedBody).ToString());
    }

    /// <summary>The body as text for RetrieveMailBody: decoded or raw, with the header, with or without boundary lines.</summary>
    internal static string DecodeBody(byte[] raw, bool decoded, bool includeHeader, bool mimeMark)
    {
        var (head, body) = SplitEntity(Bytes.GetString(raw));
        return (includeHeader ? Text(head) + "\r\n" : "") + RenderBody(head, body, decoded, mimeMark);
    }

    private static string RenderBody(string head, string body, bool decoded, bool mimeMark)
    {
        string boundary = Param(HeaderField(head, "Content-Type"), "boundary");
        // A single-part text entity is charset-decoded when decoded is set; every other case
        // returns the raw body through Text.
        if (boundary == null)
            return decoded && ContentType(head).StartsWith("text/") ? PartText(head, body) : Text(body);
        // Raw output with boundary marks is simply the multipart body as it stands, so no rebuild
        // is needed.
        if (!decoded && mimeMark)
            return Text(body);
        var text = new StringBuilder();
        foreach (string part in SplitMultipart(body, boundary))
        {
            var (h, b) = SplitEntity(part);
            // Each part becomes its header, a blank line, its recursively rendered body and a
            // CRLF; the preamble and epilogue are dropped, and delimiters appear only when
            // mimeMark is set.
            text.Append(mimeMark ? "--" + boundary + "\r\n" : "").Append(Text(h)).Append("\r\n").Append(RenderBody(h, b, decoded, mimeMark)).Append("\r\n");
        }
        return text.Append(mimeMark ? "--" + boundary + "--\r\n" : "").ToString();
    }

    /// <summary>Header block (up to and with the last header line's CRLF) and body of an entity.</summary>
    private static (string head, string body) SplitEntity(string entity)
    {
        // An entity that starts with an empty line has no header, so the body begins after that
        // CRLF.
        if (entity.StartsWith("\r\n"))
            return ("", entity.Substring(2));
        int end = entity.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        // Without a blank line the whole entity is header; otherwise head keeps its last CRLF, so
        // "A: 1\r\n\r\nx" gives "A: 1\r\n" and "x".
        return end < 0 ? (entity, "") : (entity.Substring(0, end + 2), entity.Substring(end + 4));
    }

    /// <summary>The header's fields, each with its continuation lines and CRLF.</summary>
    private static List<string> Fields(string head)
    {
        var fields = new List<string>();
        // The lookbehind splits after each CRLF and keeps it on its line; a line starting with a
        // space or tab is appended to the previous field, and the empty final piece is skipped.
        foreach (string line in Regex.Split(head, @"(?<=\r\n)"))
            if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t') && fields.Count > 0)
                fields[^1] += line;
            else if (line.Length > 0)
                fields.Add(line);
        return fields;
    }

    /// <summary>
    /// The name is the text before the first colon, trimmed and lower-cased; any field starting
    /// with content-, in any case, also counts.
    /// </summary>
    private static bool IsEnclosedField(string field) =>
        field.StartsWith("content-", StringComparison.OrdinalIgnoreCase) || Array.IndexOf(EnclosedFields, field.Split(':')[0].Trim().ToLowerInvariant()) >= 0;

    /// <summary>The unfolded value of the named header field, or null.</summary>
    internal static string HeaderField(string head, string name)
    {
        if (head == null || name == null)
            return null;
        foreach (string field in Fields(head))
        {
            int colon = field.IndexOf(':');
            // The first matching field wins; a field with no colon, or a colon at position 0, is
            // ignored. The value is unfolded by removing CRLFs while keeping the following
            // whitespace.
            if (colon > 0 && field.Substring(0, colon).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return field.Substring(colon + 1).Replace("\r\n", "").Trim();
        }
        return null;
    }

    /// <summary>
    /// Null passes through; otherwise the raw bytes go through Text and then encoded-word decoding.
    /// </summary>
    private static string HeaderText(string head, string name) => DecodeHeaderText(Text(HeaderField(head, name)));

    /// <summary>A parameter of a structured field (quoted or not), or null.</summary>
    private static string Param(string value, string name)
    {
        if (value == null)
            return null;
        // The parameter must follow the start or a ';', so "name" does not match inside
        // "filename"; the value is either a quoted string with backslash escapes or a token ending
        // at ';' or whitespace.
        Match match = Regex.Match(value, @"(?:^|;)\s*" + name + @"\s*=\s*(""(?:[^""\\]|\\.)*""|[^;\s]*)", RegexOptions.IgnoreCase);
        if (!match.Success)
            return null;
        string result = match.Groups[1].Value;
        // Surrounding quotes are removed and each backslash pair is unescaped, so "a\"b" becomes
        // a"b.
        return result.StartsWith("\"") ? Regex.Replace(result.Substring(1, result.Length - 2), @"\\(.)", "$1") : result;
    }

    /// <summary>
    /// A missing Content-Type counts as text/plain; parameters are dropped and the result is lower
    /// case.
    /// </summary>
    private static string ContentType(string head) => (HeaderField(head, "Content-Type") ?? "text/plain").Split(';')[0].Trim().ToLowerInvariant();

    /// <summary>
    /// A part counts as an attachment when it has a name parameter, a filename parameter, or a
    /// disposition starting with attachment.
    /// </summary>
    private static bool IsAttachment(string head) =>
        Param(HeaderField(head, "Content-Type"), "name") != null || Param(HeaderField(head, "Content-Disposition"), "filename") != null ||
        (HeaderField(head, "Content-Disposition") ?? "").StartsWith("attachment", StringComparison.OrdinalIgnoreCase);

    /// <summary>The parts between the boundary lines of a multipart body.</summary>
    private static List<string> SplitMultipart(string body, string boundary)
    {
        var parts = new List<string>();
        // The CRLF in front of the boundary belongs to the delimiter, so the part text excludes
        // its own final CRLF.
        string delimiter = "\r\n--" + boundary;
        // The prepended CRLF lets a boundary on the very first line of the body match as well.
        body = "\r\n" + body;
        int position = body.IndexOf(delimiter, StringComparison.Ordinal);
        // The loop stops at the close delimiter "--boundary--" or when no delimiter remains; text
        // before the first delimiter is skipped.
        while (position >= 0 && string.CompareOrdinal(body, position + delimiter.Length, "--", 0, 2) != 0)
        {
            // The part starts after the rest of the delimiter line, skipping any padding after the
            // boundary.
            int start = body.IndexOf("\r\n", position + delimiter.Length, StringComparison.Ordinal);
            if (start < 0)
                break;
            position = body.IndexOf(delimiter, start, StringComparison.Ordinal);
            // If no close delimiter follows, the last part runs to the end of the body.
            parts.Add(body.Substring(start + 2, (position < 0 ? body.Length : position) - start - 2));
        }
        return parts;
    }

    /// <summary>The leaf parts in order, nested multiparts flattened.</summary>
    private static List<(string head, string body)> Leaves(string head, string body)
    {
        var leaves = new List<(string head, string body)>();
        string boundary = Param(HeaderField(head, "Content-Type"), "boundary");
        // A part is split only when it has both a boundary and a multipart type; everything else,
        // such as message/rfc822, is a leaf.
        if (boundary == null || !ContentType(head).StartsWith("multipart/"))
            leaves.Add((head, body));
        else
            foreach (string part in SplitMultipart(body, boundary))
            {
                var (h, b) = SplitEntity(part);
                leaves.AddRange(Leaves(h, b));
            }
        return leaves;
    }

    private static byte[] TransferDecode(string head, string body)
    {
        // Any encoding other than base64 or quoted-printable, including none, returns the body
        // bytes unchanged.
        string encoding = (HeaderField(head, "Content-Transfer-Encoding") ?? "").ToLowerInvariant();
        // CRLFs and every other character outside the base64 alphabet are stripped before
        // decoding.
        if (encoding == "base64")
            return Decode(Bytes.GetBytes(Regex.Replace(body, "[^A-Za-z0-9+/=]", "")), &Base64Encode);
        if (encoding == "quoted-printable")
            return Decode(Bytes.GetBytes(Regex.Replace(body, "=\r?\n", "")), &QuotedPrintableDecode);
        return Bytes.GetBytes(body);
    }

    private static string PartText(string head, string body) => CharsetText(TransferDecode(head, body), Param(HeaderField(head, "Content-Type"), "charset"));

    /// <summary>Bytes in a charset to text: ISO-2022-JP through Shift-JIS, otherwise the named encoding.</summary>
    private static string CharsetText(byte[] data, string charset)
    {
        // Lower-casing makes the charset comparisons below case-insensitive.
        charset = charset?.ToLowerInvariant();
        if (charset == "iso-2022-jp")
            return Ansi.GetString(Decode(data, &ConvertIso2022ToSjis));
        try
        {
            // A null charset, us-ascii, or a name that GetEncoding rejects with ArgumentException
            // all fall through to Text.
            if (charset != null && charset != "us-ascii")
                return Encoding.GetEncoding(charset).GetString(data);
        }
        catch (ArgumentException)
        {
        }
        return Text(Bytes.GetString(data));
    }

    /// <summary>A byte string as text: UTF-8 when valid, otherwise the ANSI code page.</summary>
    private static string Text(string bytes)
    {
        if (bytes == null)
            return null;
        byte[] data = Bytes.GetBytes(bytes);
        try
        {
            return StrictUtf8.GetString(data);
        }
        catch (ArgumentException)
        {
            return Ansi.GetString(data);
        }
    }

    /// <summary>Runs one of the NUL-terminated decoders over managed bytes.</summary>
    private static byte[] Decode(byte[] input, delegate*<sbyte*, sbyte*, int> decoder)
    {
        // source gets a trailing zero byte as the terminator, and output has four bytes to spare
        // beyond the input length.
        byte[] source = new byte[input.Length + 1];
        byte[] output = new byte[input.Length + 4];
        input.CopyTo(source, 0);
        int length;
        // fixed pins both arrays so the pointers stay valid for the whole decoder call, which
        // returns the number of bytes written.
        fixed (byte* from = source, to = output)
            length = decoder((sbyte*)from, (sbyte*)to);
        // Only the bytes the decoder wrote are copied out.
        return output.AsSpan(0, length).ToArray();
    }

    /// <summary>A header's addresses, split, decoded.</summary>
    private static List<string> Addresses(string value) =>
        value == null ? new List<string>() : SplitAddresses(value).ConvertAll(address => DecodeHeaderText(Text(address)));

    /// <summary>Splits an address list at the commas outside quotes, angle brackets and comments.</summary>
    internal static List<string> SplitAddresses(string value)
    {
        var addresses = new List<string>();
        int depth = 0, start = 0;
        bool quoted = false;
        // The loop runs one index past the end and reads a virtual comma there, so the last
        // address is flushed.
        for (int i = 0; i <= value.Length; i++)
        {
            char ch = i < value.Length ? value[i] : ',';
            // A quote preceded by a backslash does not toggle the quoted state.
            if (ch == '"' && (i == 0 || value[i - 1] != '\\'))
                quoted = !quoted;
            else if (!quoted && (ch == '<' || ch == '('))
                depth++;
            else if (!quoted && (ch == '>' || ch == ')'))
                depth--;
            else if (ch == ',' && !quoted && depth <= 0 || i == value.Length)
            {
                string address = value.Substring(start, i - start).Trim();
                if (address.Length > 0)
                    addresses.Add(address);
                // The next address starts after the comma; empty pieces such as those from ",,"
                // are dropped.
                start = i + 1;
            }
        }
        return addresses;
    }
}
