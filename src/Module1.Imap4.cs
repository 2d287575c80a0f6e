// Imap4Core: the IMAP4 protocol logic behind the Imap4 component. Core slots it adds to the fixed ones:
// CString 24 LastErrorText, 136 LastOSError, 188 the command tag counter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MailLib;

internal unsafe partial class Module1
{
    /// <summary>One command's answer: its untagged lines, and every byte (literals included) for Result and FETCH parsing.</summary>
    private sealed class ImapReply
    {
        /// <summary>
        /// Lines holds the untagged lines without CRLF and without literal bytes; Raw holds
        /// everything received in order, the tagged line and literals included, which FetchAnswers
        /// needs.
        /// </summary>
        internal readonly List<string> Lines = new List<string>();
        internal readonly MemoryStream Raw = new MemoryStream();
    }

    private static CString* ImapSlot(Imap4Core* core, int offset) => (CString*)((byte*)core + offset);
    /// <summary>
    /// 'A' plus the counter in four digits, e.g. A0007. ImapCommand raises the counter before
    /// sending, so the tag is built again from the same value when the reply is read; Connect
    /// resets it to 0.
    /// </summary>
    private static string ImapTag(Imap4Core* core) => "A" + (*(int*)((byte*)core + 188)).ToString("D4");
    /// <summary>
    /// Backslashes are doubled before quotes are escaped, so the escape added for a quote is not
    /// doubled; null becomes "".
    /// </summary>
    private static string Quote(string text) => "\"" + (text ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>Records a failure: its text into LastErrorText (core+24), and the message box when ShowErrorMessage is on; 2010 closes the connection.</summary>
    private static short ImapFailure(Imap4Core* core, short code, string text)
    {
        // Only 2010, a failed or timed-out receive, closes the connection; clearing the flag at
        // 208 makes later commands fail with 2005 instead of reading a broken stream.
        if (code == 2010 && *(int*)((byte*)core + 208) != 0)
        {
            Disconnect(core);
            *(int*)((byte*)core + 208) = 0;
        }
        AssignText(text, ImapSlot(core, 24));
        ShowError(*(ShowErrorMessageValues*)((byte*)core + 176), text);
        return code;
    }

    private static short SendImapText(Imap4Core* core, string text)
    {
        // The text is terminated for SendLine; any send error becomes 2009 with LastErrorText
        // "send failed".
        byte[] bytes = Ansi.GetBytes(text + "\0");
        fixed (byte* line = bytes)
            return SendLine(core, (sbyte*)line) == 0 ? (short)0 : ImapFailure(core, 2009, "send failed");
    }

    /// <summary>Waits until the socket can be read within ReceiveTimeOut; false, LastSockError 10060, when the time runs out.</summary>
    private static bool ImapWait(Imap4Core* core) =>
        WaitSocket((uint)*(int*)((byte*)core + 216), (int*)((byte*)core + 57144), *(int*)((byte*)core + 168), true, (int*)((byte*)core + 132));

    private static void SetResult(Imap4Core* core, ImapReply reply)
    {
        // Result at core+40 receives the raw bytes unconverted, tagged line and literals included.
        byte[] raw = reply.Raw.ToArray();
        fixed (byte* text = raw)
            AssignCopy(ImapSlot(core, 40), raw.Length, (sbyte*)text);
    }

    /// <summary>
    /// Reads the server's lines up to the one tagged with tag (with a null tag: the greeting). Untagged lines
    /// and their {n} literals go into reply; "* n EXISTS/RECENT/EXPUNGE" update NumOfMails and NumOfRecents
    /// when counting or SyncStatusResults is on. Returns 0 on OK, 1 on a "+" continuation, 2003 on NO/BAD/BYE.
    /// An untagged BYE ends the connection (the server closes it): 0 when closing (LOGOUT), else 2003.
    /// </summary>
    private static short ReadImapReply(Imap4Core* core, string tag, ImapReply reply, bool counting, bool closing = false)
    {
        // Lines are read into the core's receive buffer at 33844, at most 16382 bytes; a longer
        // line gives 2014. A timed-out wait gives 2010, which also closes the connection.
        sbyte* line = (sbyte*)core + 33844;
        while (true)
        {
            short result = ImapWait(core) ? ReadLineInto(core, line, 16382) : (short)2010;
            if (result != 0)
                return ImapFailure(core, result, result == 2014 ? "line too long" : "receive failed");
            reply?.Raw.Write(new ReadOnlySpan<byte>(line, lstrlenA(line)));
            string text = AnsiString(line).TrimEnd('\r', '\n');
            // A continuation is reported before any tag test so the caller can send its next part;
            // the line stays in the buffer, where Authenticate reads the challenge from 33845,
            // just after the '+'.
            if (text.StartsWith('+'))
                return 1;
            if (tag == null || text.StartsWith(tag + " "))
            {
                // For the greeting the status starts after "* ", so "* OK" and "* PREAUTH" succeed
                // and "* BYE" fails with 2003; with a tag it starts after the tag and a space.
                string status = text.Substring(tag == null ? Math.Min(2, text.Length) : tag.Length + 1);
                if (status.StartsWith("OK", StringComparison.OrdinalIgnoreCase) || status.StartsWith("PREAUTH", StringComparison.OrdinalIgnoreCase))
                    return 0;
                return ImapFailure(core, 2003, status);
            }
            // The server closes the connection after an untagged BYE, so the socket is closed here
            // rather than waiting for a tagged line.
            if (tag != null && text.StartsWith("* BYE", StringComparison.OrdinalIgnoreCase))
            {
                Disconnect(core);
                *(int*)((byte*)core + 208) = 0;
                return closing ? (short)0 : ImapFailure(core, 2003, text.Substring(2));
            }
            reply?.Lines.Add(text);
            // Counting runs on the raw line for SELECT/EXAMINE, or on every reply while
            // SyncStatusResults (byte 159) is on.
            if (counting || *((byte*)core + 159) != 0)
                CountMessages(core, line);
            // A line ending in {n} announces n raw bytes; they are read as one block into Raw but
            // not Lines, then the loop reads the rest of the line after the literal. Example: "* 1
            // FETCH (BODY[] {342}" is followed by 342 bytes and then a line holding ")".
            int open = text.LastIndexOf('{');
            if (open < 0 || !text.EndsWith('}') || !int.TryParse(text.AsSpan(open + 1, text.Length - open - 2), out int size))
                continue;
            sbyte* block = (sbyte*)calloc((uint)size + 1, 1);
            result = ImapWait(core) ? ReadBlock(core, block, size) : (short)2010;
            reply?.Raw.Write(new ReadOnlySpan<byte>(block, size));
            free(block);
            if (result != 0)
                return ImapFailure(core, result, "receive failed");
        }
    }

    private static void CountMessages(Imap4Core* core, sbyte* line)
    {
        // Tokens 2 and 3 of "* 5 EXISTS" are the number and the keyword. EXPUNGE lowers the count
        // by one whatever its number, and never below 0.
        int number = atoi(ParseAtomToken(core, line, 2));
        string keyword = AnsiString(ParseAtomToken(core, line, 3)).ToUpperInvariant();
        int* counts = (int*)((byte*)core + 140);
        if (keyword == "EXISTS")
            counts[0] = number;
        else if (keyword == "RECENT")
            counts[1] = number;
        else if (keyword == "EXPUNGE" && counts[0] > 0)
            counts[0]--;
    }

    /// <summary>Sends "tag command" (the tag counter at core+188) and reads its reply as ReadImapReply does.</summary>
    private static short ImapCommand(Imap4Core* core, string command, ImapReply reply, bool counting = false)
    {
        // Without a connection nothing is sent and the counter stays. LOGOUT is read with closing
        // set, so the server's BYE counts as success.
        if (*(int*)((byte*)core + 208) == 0)
            return ImapFailure(core, 2005, "not connected");
        ++*(int*)((byte*)core + 188);
        short result = SendImapText(core, ImapTag(core) + " " + command + "\r\n");
        return result != 0 ? result : ReadImapReply(core, ImapTag(core), reply, counting, command == "LOGOUT");
    }

    /// <summary>A command whose whole response, the tagged line included, becomes Result.</summary>
    private static short ImapResultCommand(Imap4Core* core, string command)
    {
        // Result is set even when the command fails, holding whatever arrived.
        ImapReply reply = new ImapReply();
        short result = ImapCommand(core, command, reply);
        SetResult(core, reply);
        return result;
    }

    internal static short Connect(Imap4Core* core)
    {
        // An open connection is kept and 0 returned. The tag counter and SSL error text are reset,
        // and with SSL the handshake comes before the greeting. The connected flag at 208 is set
        // only after a good greeting; any failure closes the socket through Disconnect.
        byte* p = (byte*)core;
        if (*(int*)(p + 208) != 0)
            return 0;
        *(int*)(p + 132) = 0;
        uint sock = OpenSocket(ImapSlot(core, 4)->pchData, *(ushort*)p, *(int*)(p + 172), (int*)(p + 132));
        if (sock == uint.MaxValue)
            return ImapFailure(core, 2001, "connect failed (" + *(int*)(p + 132) + ")");
        *(int*)(p + 216) = (int)sock;
        *(int*)(p + 188) = 0;
        *(p + 57184) = 0;
        short result = *(SSLTypeValues*)(p + 57176) == SSLTypeValues.nmNoSSL ? (short)0 : StartSsl(sock, *(SSLTypeValues*)(p + 57176), *(SSLVerifyValues*)(p + 57180), (int*)(p + 57144), (int*)(p + 57148), (sbyte*)(p + 57184));
        if (result != 0)
            ImapFailure(core, result, AnsiString((sbyte*)(p + 57184)));
        else
            result = ReadImapReply(core, null, null, false);
        if (result != 0)
            Disconnect(core);
        else
            *(int*)(p + 208) = 1;
        return result;
    }

    internal static short LogIn(Imap4Core* core)
    {
        // User and password go as quoted strings; a NO or BAD (2003) becomes 2004, so a refused
        // login can be told apart from other failures.
        short result = ImapCommand(core, "LOGIN " + Quote(CoreText(core, 8)) + " " + Quote(CoreText(core, 12)), null);
        return result == 2003 ? (short)2004 : result;
    }

    internal static short LogOut(Imap4Core* core)
    {
        // The socket is closed whether LOGOUT succeeded or not, unless the server's BYE already
        // closed it.
        short result = ImapCommand(core, "LOGOUT", null);
        if (*(int*)((byte*)core + 208) != 0)
        {
            Disconnect(core);
            *(int*)((byte*)core + 208) = 0;
        }
        return result;
    }

    /// <summary>AUTHENTICATE with PLAIN, LOGIN or CRAM-MD5, answering each "+" challenge from UserID and Password.</summary>
    internal static short Authenticate(Imap4Core* core, string mechanism)
    {
        // An unsupported mechanism gives 2007 before anything is sent.
        string name = (mechanism ?? "").ToUpperInvariant(), user = CoreText(core, 8), password = CoreText(core, 12);
        if (name != "PLAIN" && name != "LOGIN" && name != "CRAM-MD5")
            return ImapFailure(core, 2007, "unsupported mechanism " + mechanism);
        short result = ImapCommand(core, "AUTHENTICATE " + name, null);
        for (int step = 0; result == 1; step++)
        {
            byte[] challenge = Convert.FromBase64String(AnsiString((sbyte*)core + 33845).Trim());
            // PLAIN answers NUL, user, NUL, password; LOGIN answers the user, then the password;
            // CRAM-MD5 answers the user and the lower-case hex HMAC-MD5 of the decoded challenge
            // keyed with the password. Answers are base64 of their code page 932 bytes.
            string answer = name == "PLAIN" ? "\0" + user + "\0" + password : name == "LOGIN" ? (step == 0 ? user : password) : user + " " + Convert.ToHexStringLower(HmacMd5(Ansi.GetBytes(password), challenge));
            // Only the first two continuations are answered; from the third on a lone "*" is sent,
            // which cancels the exchange.
            result = SendImapText(core, step < 2 ? Convert.ToBase64String(Ansi.GetBytes(answer)) + "\r\n" : "*\r\n");
            if (result == 0)
                result = ReadImapReply(core, ImapTag(core), null, false);
        }
        return result == 2003 ? (short)2004 : result;
    }

    internal static short Noop(Imap4Core* core) => ImapCommand(core, "NOOP", null);
    internal static short Capability(Imap4Core* core) => ImapResultCommand(core, "CAPABILITY");
    internal static short Namespace(Imap4Core* core) => ImapResultCommand(core, "NAMESPACE");
    internal static short Imap4Command(Imap4Core* core, string command) => ImapResultCommand(core, command);
    internal static short SelectMailBox(Imap4Core* core) => OpenMailBox(core, "SELECT ");
    internal static short ExamineMailBox(Imap4Core* core) => OpenMailBox(core, "EXAMINE ");
    internal static short CreateMailBox(Imap4Core* core, string mailBox) => ImapCommand(core, "CREATE " + Quote(mailBox), null);
    internal static short DeleteMailBox(Imap4Core* core, string mailBox) => ImapCommand(core, "DELETE " + Quote(mailBox), null);
    internal static short RenameMailBox(Imap4Core* core, string fromName, string toName) => ImapCommand(core, "RENAME " + Quote(fromName) + " " + Quote(toName), null);
    internal static short SubscribeMailBox(Imap4Core* core, string mailBox) => ImapCommand(core, "SUBSCRIBE " + Quote(mailBox), null);
    internal static short UnsubscribeMailBox(Imap4Core* core, string mailBox) => ImapCommand(core, "UNSUBSCRIBE " + Quote(mailBox), null);
    internal static short ListMailBox(Imap4Core* core, string mailBox, string searchArg, ref string[] result, ref int count) => ListNames(core, "LIST", mailBox, searchArg, ref result, ref count);
    internal static short ListSubscribed(Imap4Core* core, string mailBox, string searchArg, ref string[] result, ref int count) => ListNames(core, "LSUB", mailBox, searchArg, ref result, ref count);
    internal static short CheckMailBox(Imap4Core* core) => ImapCommand(core, "CHECK", null);
    internal static short CloseMailBox(Imap4Core* core) => ImapCommand(core, "CLOSE", null);
    internal static short Expunge(Imap4Core* core) => ImapCommand(core, "EXPUNGE", null);

    /// <summary>SELECT or EXAMINE MailBoxName: EXISTS and RECENT into core+140/144, the unseen count (SEARCH UNSEEN) into 148.</summary>
    private static short OpenMailBox(Imap4Core* core, string command)
    {
        // Counts are zeroed first, so a failed SELECT leaves them at 0. EXISTS and RECENT arrive
        // as untagged lines, counted because counting is on; the unseen count is the number of
        // hits SEARCH UNSEEN returns. Result keeps the SELECT response, not the SEARCH one.
        int* counts = (int*)((byte*)core + 140);
        counts[0] = counts[1] = counts[2] = 0;
        ImapReply reply = new ImapReply(), unseen = new ImapReply();
        short result = ImapCommand(core, command + Quote(CoreText(core, 20)), reply, true);
        SetResult(core, reply);
        if (result == 0 && (result = ImapCommand(core, "SEARCH UNSEEN", unseen)) == 0)
            counts[2] = SearchNumbers(unseen).Length;
        return result;
    }

    /// <summary>LIST or LSUB: reference mailBox, pattern searchArg ("*" when empty); the names the server lists.</summary>
    private static short ListNames(Imap4Core* core, string command, string mailBox, string searchArg, ref string[] result, ref int count)
    {
        ImapReply reply = new ImapReply();
        // The pattern is sent as "*" when empty. The regex takes "* LIST (flags) delimiter name"
        // with a NIL or quoted delimiter, and a quoted name is unquoted: '* LIST (\HasNoChildren)
        // "/" "Sent"' gives Sent. result and count are filled even when the command fails.
        short code = ImapCommand(core, command + " " + Quote(mailBox) + " " + Quote(string.IsNullOrEmpty(searchArg) ? "*" : searchArg), reply);
        List<string> names = new List<string>();
        foreach (Match entry in reply.Lines.Select(line => Regex.Match(line, "^\\* " + command + " \\([^)]*\\) (?:NIL|\"(?:\\\\.|[^\"])*\") (.*)$", RegexOptions.IgnoreCase)).Where(match => match.Success))
        {
            string name = entry.Groups[1].Value;
            names.Add(name.StartsWith('"') ? Regex.Unescape(name.Substring(1, name.Length - 2)) : name);
        }
        result = names.ToArray();
        count = result.Length;
        return code;
    }

    /// <summary>
    /// Numbers from every "* SEARCH" line are joined, so a result spread over several lines is
    /// complete; a bare "* SEARCH" gives none.
    /// </summary>
    private static int[] SearchNumbers(ImapReply reply) =>
        reply.Lines.Where(line => line.StartsWith("* SEARCH", StringComparison.OrdinalIgnoreCase))
            .SelectMany(line => line.Substring(8).Split(' ', StringSplitOptions.RemoveEmptyEntries)).Select(int.Parse).ToArray();

    /// <summary>APPEND: the flags in parentheses, the date quoted, the text sent as a literal after the server's "+".</summary>
    internal static short AppendToMailBox(Imap4Core* core, string mailBox, string flags, string dateTime, string mailText)
    {
        // Flags without parentheses are wrapped in them, e.g. \Seen becomes (\Seen).
        string command = "APPEND " + Quote(mailBox);
        if (!string.IsNullOrEmpty(flags))
            command += flags.StartsWith('(') ? " " + flags : " (" + flags + ")";
        if (!string.IsNullOrEmpty(dateTime))
            command += " " + Quote(dateTime);
        // The literal size counts code page 932 bytes, the encoding SendImapText sends in. A
        // tagged OK with no "+" first is treated as failure 2003.
        short result = ImapCommand(core, command + " {" + Ansi.GetByteCount(mailText ?? "") + "}", null);
        if (result != 1)
            return result == 0 ? ImapFailure(core, 2003, "no continuation for APPEND") : result;
        // The CRLF after the literal ends the APPEND command line, and the tagged answer then
        // carries the same tag.
        result = SendImapText(core, mailText + "\r\n");
        return result != 0 ? result : ReadImapReply(core, ImapTag(core), null, false);
    }

    internal static short Search(Imap4Core* core, string criteria, ref int[] results, ref int count)
    {
        ImapReply reply = new ImapReply();
        // The criteria are sent unquoted, as given; results and count are filled even when the
        // command fails.
        short result = ImapCommand(core, "SEARCH " + criteria, reply);
        results = SearchNumbers(reply);
        count = results.Length;
        return result;
    }

    internal static short Status(Imap4Core* core, string mailBox, ref int messages, ref int recent, ref int unseen)
    {
        ImapReply reply = new ImapReply();
        // Item reads the number after each name in the "* STATUS" line, and a missing line or item
        // gives 0: "(MESSAGES 3 RECENT 0 UNSEEN 1)" yields 3, 0 and 1.
        short result = ImapCommand(core, "STATUS " + Quote(mailBox) + " (MESSAGES RECENT UNSEEN)", reply);
        string status = reply.Lines.FirstOrDefault(line => line.StartsWith("* STATUS", StringComparison.OrdinalIgnoreCase)) ?? "";
        int Item(string name) => int.TryParse(Regex.Match(status, name + " (\\d+)", RegexOptions.IgnoreCase).Groups[1].Value, out int n) ? n : 0;
        messages = Item("MESSAGES");
        recent = Item("RECENT");
        unseen = Item("UNSEEN");
        return result;
    }
    // Fetch, list, change and merge.
    private static readonly Regex FetchHead = new Regex(@"\G\* (\d+) FETCH ", RegexOptions.IgnoreCase);
    /// <summary>
    /// Listed in ENVELOPE order, so an index here is the position in the server's envelope list.
    /// </summary>
    private static readonly string[] EnvelopeFields = { "date", "subject", "from", "sender", "reply-to", "to", "cc", "bcc", "in-reply-to", "message-id" };
    /// <summary>
    /// A flag's index is its bit in ListMail's flag mask: \Answered 1, \Flagged 2, \Draft 4,
    /// \Deleted 8, \Seen 16.
    /// </summary>
    private static readonly string[] FlagNames = { "\\Answered", "\\Flagged", "\\Draft", "\\Deleted", "\\Seen" };

    /// <summary>IMAP data at pos: a list, a quoted string, a {n} literal (byte string), NIL as null, or an atom (with any [section]).</summary>
    private static object ParseImapValue(string data, ref int pos)
    {
        // Recursive; pos is left just after the value. A literal's bytes start after the "}" and
        // CRLF, hence close + 3: "{5}" plus CRLF plus "hello" returns hello. An atom stops at a
        // space, a parenthesis or a line end, but a bracketed section is taken whole, so
        // BODY[HEADER.FIELDS (DATE)] stays one atom.
        while (data[pos] == ' ')
            pos++;
        if (data[pos] == '(')
        {
            var list = new List<object>();
            for (pos++; SkipImapSpaces(data, ref pos) != ')';)
                list.Add(ParseImapValue(data, ref pos));
            pos++;
            return list;
        }
        if (data[pos] == '"')
        {
            var text = new System.Text.StringBuilder();
            for (pos++; data[pos] != '"'; pos++)
                text.Append(data[pos] == '\\' ? data[++pos] : data[pos]);
            pos++;
            return text.ToString();
        }
        if (data[pos] == '{')
        {
            int close = data.IndexOf('}', pos), size = int.Parse(data.AsSpan(pos + 1, close - pos - 1));
            pos = close + 3 + size;
            return data.Substring(close + 3, size);
        }
        int start = pos;
        for (; pos < data.Length && " ()\r\n".IndexOf(data[pos]) < 0; pos++)
            if (data[pos] == '[')
                pos = data.IndexOf(']', pos);
        string atom = data.Substring(start, pos - start);
        return atom.Equals("NIL", StringComparison.OrdinalIgnoreCase) ? null : atom;
    }

    private static char SkipImapSpaces(string data, ref int pos)
    {
        while (data[pos] == ' ')
            pos++;
        return data[pos];
    }

    /// <summary>The "* n FETCH (...)" answers of a reply: message number and item name (upper case) to value.</summary>
    private static List<(int number, Dictionary<string, object> items)> FetchAnswers(ImapReply reply)
    {
        // Only line starts are tried: FetchHead must match right there (\G). A FETCH list is
        // parsed across any literals, and scanning then moves to the next CRLF. Item names are
        // upper-cased and stripped of .PEEK, so a BODY.PEEK[TEXT] item is keyed BODY[TEXT].
        // Example: "* 2 FETCH (UID 40 FLAGS (\Seen))" gives number 2 with UID "40" and a FLAGS
        // list.
        string data = Bytes.GetString(reply.Raw.ToArray());
        var answers = new List<(int, Dictionary<string, object>)>();
        for (int pos = 0; pos < data.Length;)
        {
            Match head = FetchHead.Match(data, pos);
            if (head.Success)
            {
                pos += head.Length;
                var list = (List<object>)ParseImapValue(data, ref pos);
                var items = new Dictionary<string, object>();
                for (int i = 0; i + 1 < list.Count; i += 2)
                    items[((string)list[i]).ToUpperInvariant().Replace(".PEEK", "")] = list[i + 1];
                answers.Add((int.Parse(head.Groups[1].Value), items));
            }
            int end = data.IndexOf("\r\n", pos, StringComparison.Ordinal);
            pos = end < 0 ? data.Length : end + 2;
        }
        return answers;
    }

    /// <summary>[UID] FETCH of one message: its items, or a failure (2007 when the server gives nothing for it).</summary>
    private static short FetchMessage(Imap4Core* core, int msgNum, string items, bool uid, out Dictionary<string, object> found)
    {
        ImapReply reply = new ImapReply();
        short result = ImapCommand(core, (uid ? "UID FETCH " : "FETCH ") + msgNum + " " + items, reply);
        // With uid the answer is matched by its UID item, because the number in "* n FETCH" is the
        // sequence number; without uid, by that number. An OK with no matching answer gives 2007.
        found = FetchAnswers(reply).Where(answer => uid ? answer.items.TryGetValue("UID", out object id) && id as string == msgNum.ToString() : answer.number == msgNum)
            .Select(answer => answer.items).FirstOrDefault();
        return result != 0 ? result : found == null ? ImapFailure(core, 2007, "no message " + msgNum) : (short)0;
    }

    /// <summary>A BODY.PEEK[section] of one message as its bytes (PEEK: fetching leaves \Seen as it is).</summary>
    private static short FetchSection(Imap4Core* core, int msgNum, string section, bool uid, out byte[] data)
    {
        short result = FetchMessage(core, msgNum, "(BODY.PEEK[" + section + "])", uid, out var items);
        // A section the answer lacks, or one given as NIL, gives an empty array rather than a
        // failure.
        data = result == 0 ? Bytes.GetBytes(items.TryGetValue("BODY[" + section + "]", out object value) ? value as string ?? "" : "") : null;
        return result;
    }

    /// <summary>
    /// The response goes into Result unparsed.
    /// </summary>
    internal static short FetchMail(Imap4Core* core, string msgSet, string attr, bool uid) => ImapResultCommand(core, (uid ? "UID FETCH " : "FETCH ") + msgSet + " " + attr);

    internal static short FetchMail(Imap4Core* core, int msgNum, ref Mail mail, bool uid)
    {
        // The whole message (an empty section) is fetched and parsed into a Mail; on failure mail
        // is null.
        short result = FetchSection(core, msgNum, "", uid, out byte[] raw);
        mail = result == 0 ? ParseMail(raw) : null;
        return result;
    }

    internal static short FetchMailHeader(Imap4Core* core, int msgNum, ref string header, bool uid)
    {
        short result = FetchSection(core, msgNum, "HEADER", uid, out byte[] data);
        // Header and body text are decoded through code page 932 and set to null on failure.
        header = result == 0 ? Ansi.GetString(data) : null;
        return result;
    }

    internal static short FetchMailBody(Imap4Core* core, int msgNum, ref string body, bool uid)
    {
        short result = FetchSection(core, msgNum, "TEXT", uid, out byte[] data);
        body = result == 0 ? Ansi.GetString(data) : null;
        return result;
    }

    /// <summary>BODYSTRUCTURE: per top-level part its type, name (disposition filename or type name), transfer encoding and encoded size.</summary>
    internal static short FetchMailStructure(Imap4Core* core, int msgNum, ref int count, ref string[] contType, ref string[] names, ref string[] encodings, ref string[] sizes, bool uid)
    {
        short result = FetchMessage(core, msgNum, "(BODYSTRUCTURE)", uid, out var items);
        if (result != 0)
            return result;
        // A multipart structure begins with its nested part lists, followed by the subtype and
        // extension data, so the leading lists are the top-level parts; a single-part message
        // counts as one part. In a part, items 0-1 are type and subtype, 2 the parameters, 5 the
        // encoding and 6 the size.
        var body = (List<object>)items["BODYSTRUCTURE"];
        List<List<object>> parts = body[0] is List<object> ? body.TakeWhile(part => part is List<object>).Cast<List<object>>().ToList() : new List<List<object>> { body };
        string Field(List<object> part, int index) => index < part.Count ? part[index] as string ?? "" : "";
        string Parameter(object list, string name)
        {
            var pairs = list as List<object> ?? new List<object>();
            for (int i = 0; i + 1 < pairs.Count; i += 2)
                if (name.Equals(pairs[i] as string, StringComparison.OrdinalIgnoreCase))
                    return pairs[i + 1] as string;
            return null;
        }
        string Name(List<object> part)
        {
            if (part[0] is List<object>)
                return "";
            string type = (Field(part, 0) + "/" + Field(part, 1)).ToLowerInvariant();
            // The disposition follows the type-specific fields and MD5: index 8 for most types, 9
            // for text (line count first) and 11 for message/rfc822 (envelope, body and line
            // count). A disposition filename wins over the type's name parameter.
            int disposition = 8 + (type.StartsWith("text/") ? 1 : type == "message/rfc822" ? 3 : 0);
            object dispositionList = disposition < part.Count ? part[disposition] : null;
            return DecodeHeaderText(Parameter((dispositionList as List<object>)?.ElementAtOrDefault(1), "filename") ?? Parameter(part[2], "name") ?? "");
        }
        count = parts.Count;
        // A nested multipart part is reported as multipart plus its subtype, with no name, no
        // encoding and size "0".
        contType = parts.Select(part => part[0] is List<object> ? "multipart/" + part.First(x => x is string).ToString().ToLowerInvariant() : (Field(part, 0) + "/" + Field(part, 1)).ToLowerInvariant()).ToArray();
        names = parts.Select(Name).ToArray();
        encodings = parts.Select(part => part[0] is List<object> ? "" : Field(part, 5)).ToArray();
        sizes = parts.Select(part => part[0] is List<object> ? "0" : Field(part, 6)).ToArray();
        return 0;
    }

    /// <summary>Output per DocOutType: into Result, or into DocOutFilePath\DocOutFileName (with Numbering the message number before its extension).</summary>
    private static short OutputImapDocument(Imap4Core* core, int msgNum, byte[] data)
    {
        // Imap4 offsets: DocOutType 184, Result 40, DocOutFileName 44, DocOutFilePath 48,
        // Numbering 158, LastOSError 136; names are not sanitized.
        short result = WriteOutput((byte*)core, 184, 40, 44, 48, 158, 136, msgNum, data, false, out string name);
        return result == 0 ? result : ImapFailure(core, result, result == 2007 ? "DocOutFileName is empty" : "cannot write " + name);
    }

    /// <summary>FetchMailAttachment: top-level part partNo of the message, decoded, out per DocOutType.</summary>
    internal static short FetchMailAttachment(Imap4Core* core, int msgNum, int partNo)
    {
        // Always fetches the whole message by sequence number, then extracts top-level part
        // partNo; when GetPartData finds no such part the result is 2007.
        short result = FetchSection(core, msgNum, "", false, out byte[] raw);
        byte[] data = result == 0 ? GetPartData(raw, partNo) : null;
        return result != 0 ? result : data == null ? ImapFailure(core, 2007, "no part " + partNo) : OutputImapDocument(core, msgNum, data);
    }

    /// <summary>
    /// ListMail over the selected mailbox: per message the decoded values of the header fields ListMailFormat names
    /// (comma-separated, default Date,From,Subject), tab-separated; with QuickList taken from the ENVELOPE alone.
    /// </summary>
    internal static short ListMail(Imap4Core* core, ref int count, ref string[] mailList, ref int[] flagList)
    {
        // Field names are trimmed, and an empty ListMailFormat falls back to Date,From,Subject.
        // With NumOfMails 0 nothing is sent, and 0 comes back with empty lists.
        string[] fields = (CoreText(core, 28).Length == 0 ? "Date,From,Subject" : CoreText(core, 28)).Split(',').Select(field => field.Trim()).ToArray();
        bool quick = *((byte*)core + 156) != 0;
        // This is the key answers are looked up under; the request uses BODY.PEEK so \Seen stays
        // unchanged, and FetchAnswers drops .PEEK from reply names.
        string section = "BODY[HEADER.FIELDS (" + string.Join(" ", fields).ToUpperInvariant() + ")]";
        ImapReply reply = new ImapReply();
        short result = *(int*)((byte*)core + 140) == 0 ? (short)0
            : ImapCommand(core, "FETCH 1:* (FLAGS " + (quick ? "ENVELOPE" : section.Replace("BODY[", "BODY.PEEK[")) + ")", reply);
        // Only answers carrying the requested item are kept, in message-number order, so FETCH
        // lines holding nothing but flags are skipped.
        var answers = FetchAnswers(reply).Where(answer => answer.items.ContainsKey(quick ? "ENVELOPE" : section)).OrderBy(answer => answer.number).ToList();
        // In quick mode each field is found by its position in EnvelopeFields, and a field the
        // envelope lacks gives an empty column: ListMailFormat "Subject, Size" gives the subject,
        // a tab and nothing.
        mailList = answers.Select(answer => string.Join("\t", fields.Select(field => quick
            ? EnvelopeText(answer.items["ENVELOPE"] as List<object>, Array.IndexOf(EnvelopeFields, field.ToLowerInvariant()))
            : DecodeHeaderText(HeaderField(answer.items.GetValueOrDefault(section) as string, field)) ?? ""))).ToArray();
        // Flags are OR-ed by their FlagNames bit, and unknown flags are ignored: \Seen plus
        // \Answered give 17.
        flagList = answers.Select(answer => ((List<object>)answer.items["FLAGS"]).Select(flag => Array.FindIndex(FlagNames, name => name.Equals(flag as string, StringComparison.OrdinalIgnoreCase)))
            .Where(bit => bit >= 0).Sum(bit => 1 << bit)).ToArray();
        count = mailList.Length;
        return result;
    }

    /// <summary>An ENVELOPE field as text: addresses as "name <mailbox@host>", comma-separated; other fields decoded.</summary>
    private static string EnvelopeText(List<object> envelope, int index)
    {
        // Addresses are lists of name, route, mailbox and host: ("Bob" NIL "bob" "localhost")
        // becomes Bob <bob@localhost>, and without a name just bob@localhost.
        if (envelope == null || index < 0 || envelope[index] == null)
            return "";
        if (envelope[index] is string text)
            return DecodeHeaderText(text);
        return string.Join(", ", ((List<object>)envelope[index]).Cast<List<object>>().Select(address =>
        {
            string mailbox = address[2] + "@" + address[3], name = DecodeHeaderText(address[0] as string);
            return string.IsNullOrEmpty(name) ? mailbox : name + " <" + mailbox + ">";
        }));
    }

    /// <summary>
    /// Only sets \Deleted; the messages are removed by Expunge or CloseMailBox.
    /// </summary>
    internal static short DeleteMail(Imap4Core* core, string msgSet) => ImapCommand(core, "STORE " + msgSet + " +FLAGS (\\Deleted)", null);
    internal static short Store(Imap4Core* core, string msgSet, string command) => ImapCommand(core, "STORE " + msgSet + " " + command, null);
    internal static short Copy(Imap4Core* core, string msgSet, string target) => ImapCommand(core, "COPY " + msgSet + " " + Quote(target), null);

    /// <summary>MergePartialMails: the message/partial fragments sharing message n's id (found by SEARCH) merged, out per DocOutType.</summary>
    internal static short MergePartialMails(Imap4Core* core, int msgNum)
    {
        // The id parameter of message n's Content-Type names the set. SEARCH HEADER finds every
        // message whose Content-Type contains it, message n included, and each is fetched in the
        // order SEARCH returns; a failed fetch stops the merge. A null from MergePartial gives
        // 2007, and the output is numbered with n.
        short result = FetchSection(core, msgNum, "", false, out byte[] raw);
        string id = result == 0 ? Param(HeaderField(SplitEntity(Bytes.GetString(raw)).head, "Content-Type"), "id") : null;
        if (result != 0 || id == null)
            return result != 0 ? result : ImapFailure(core, 2007, "not a message/partial");
        ImapReply reply = new ImapReply();
        if ((result = ImapCommand(core, "SEARCH HEADER Content-Type " + Quote(id), reply)) != 0)
            return result;
        var fragments = new List<byte[]>();
        foreach (int number in SearchNumbers(reply))
        {
            if ((result = FetchSection(core, number, "", false, out byte[] fragment)) != 0)
                return result;
            fragments.Add(fragment);
        }
        byte[] merged = MergePartial(fragments);
        return merged == null ? ImapFailure(core, 2007, "fragments missing") : OutputImapDocument(core, msgNum, merged);
    }

    /// <summary>DecodeText and DecodeResult: Result with its encoded-words and ISO-2022-JP turned into text.</summary>
    internal static short DecodeText(Imap4Core* core, ref string text)
    {
        // Always returns 0; the text is Result at core+40 passed through DecodeHeaderText.
        text = DecodeHeaderText(CoreText(core, 40));
        return 0;
    }
}
