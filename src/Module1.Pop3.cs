// Pop3Core: the POP3 protocol logic behind the Pop3 component.
// Beyond the fixed offsets the core keeps at 40 the address of a 256-byte block (@new) that holds
// the greeting's APOP timestamp <...>.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using MailLib;

internal unsafe partial class Module1
{
    /// <summary>Connect: socket (ConnectTimeOut), TLS at once unless SSLType is nmNoSSL, the greeting and its APOP timestamp.</summary>
    internal static short Connect(Pop3Core* core)
    {
        byte* p = (byte*)core;
        if (*(int*)p != 0)
            return 0;
        uint sock = OpenSocket(((CString*)(p + 52))->pchData, *(ushort*)(p + 46), *(int*)(p + 100), (int*)(p + 8));
        if (sock == uint.MaxValue)
            return Pop3Result(core, 2001);
        *(int*)(p + 104) = (int)sock;
        short result = *(SSLTypeValues*)(p + 33248) == SSLTypeValues.nmNoSSL ? (short)0
            : StartSsl(sock, *(SSLTypeValues*)(p + 33248), *(SSLVerifyValues*)(p + 33252), (int*)(p + 33216), (int*)(p + 33220), (sbyte*)(p + 33256));
        if (result == 0)
            result = ReadReply(core, 2003);
        if (result != 0)
        {
            CloseConnection(core);
            return Pop3Result(core, result);
        }
        if (*(int*)(p + 40) == 0)
            *(int*)(p + 40) = (int)@new(256);
        sbyte* timestamp = (sbyte*)*(int*)(p + 40);
        sbyte* open = FindCharPointer((sbyte*)(p + 112), 60);
        sbyte* close = open == null ? null : FindCharPointer(open, 62);
        int length = close == null ? 0 : (int)(close - open) + 1;
        if (length > 255)
            length = 0;
        memmove(timestamp, open, (uint)length);
        timestamp[length] = 0;
        *(int*)p = 1;
        return 0;
    }

    /// <summary>Authenticate: USER/PASS, or with AuthType nmAuthApop the MD5 of timestamp and password.</summary>
    internal static short Authenticate(Pop3Core* core)
    {
        byte* p = (byte*)core;
        string user = CoreText(core, 56);
        sbyte* password = ((CString*)(p + 60))->pchData;
        if (*(PopAuthTypeValues*)(p + 32) != PopAuthTypeValues.nmAuthApop)
        {
            short result = Command(core, "USER " + user, 2004);
            return Pop3Result(core, result != 0 ? result : Command(core, "PASS " + AnsiString(password), 2004));
        }
        if (*(int*)p == 0)
            return Pop3Result(core, 2005);
        sbyte* timestamp = (sbyte*)*(int*)(p + 40);
        if (*timestamp == 0)
        {
            AssignText("the server offers no APOP timestamp", (CString*)(p + 76));
            return Pop3Result(core, 2004);
        }
        MD5_CTX context;
        byte* digest = stackalloc byte[16];
        MD5Init(&context);
        MD5Update(&context, (byte*)timestamp, (uint)lstrlenA(timestamp));
        MD5Update(&context, (byte*)password, (uint)lstrlenA(password));
        MD5Final(digest, &context);
        return Pop3Result(core, Command(core, "APOP " + user + " " + Convert.ToHexStringLower(new ReadOnlySpan<byte>(digest, 16)), 2004));
    }

    /// <summary>Quit: QUIT, then the connection closes whatever the answer.</summary>
    internal static short Quit(Pop3Core* core)
    {
        short result = Command(core, "QUIT", 2003);
        if (*(int*)core != 0)
        {
            CloseConnection(core);
            *(int*)core = 0;
        }
        return Pop3Result(core, result);
    }

    internal static short Delete(Pop3Core* core, short id) => Pop3Result(core, Command(core, "DELE " + id, 2003));
    internal static short Noop(Pop3Core* core) => Pop3Result(core, Command(core, "NOOP", 2003));
    internal static short Reset(Pop3Core* core) => Pop3Result(core, Command(core, "RSET", 2003));

    /// <summary>
    /// ListMail: a row per message of LIST (number, size) in the table CreateListDataSet made, the other columns filled
    /// from the message's header (TOP n 0); MessageCount (offset 44) gets the number of rows.
    /// </summary>
    internal static short ListMail(Pop3Core* core, ref DataSet ds)
    {
        if (ds == null)
        {
            string[] defaults = null;
            ds = CreateListDataSet(core, null, ref defaults);
        }
        DataTable table = ds.Tables[0];
        short result = ListMessages(core, out string[] lines);
        for (int i = 0; result == 0 && i < lines.Length; i++)
        {
            string[] fields = lines[i].Split(' ');
            DataRow row = table.NewRow();
            row[0] = int.Parse(fields[0]);
            row[1] = int.Parse(fields[1]);
            if (table.Columns.Count > 2)
            {
                result = FetchLines(core, "TOP " + fields[0] + " 0", out byte[] header);
                string head = result == 0 ? SplitEntity(Bytes.GetString(header)).head : null;
                for (int column = 2; head != null && column < table.Columns.Count; column++)
                    row[column] = (object)DecodeHeaderText(Text(HeaderField(head, table.Columns[column].ColumnName))) ?? DBNull.Value;
            }
            table.Rows.Add(row);
        }
        return Pop3Result(core, result);
    }

    /// <summary>The DataSet for ListMail: table "Mail" with columns No, Size and the header items asked for (none asked: those ListMailFormat names, comma-separated).</summary>
    internal static DataSet CreateListDataSet(Pop3Core* core, DataSet ds, ref string[] headerItemList)
    {
        string[] items = headerItemList != null && headerItemList.Length > 0 ? headerItemList
            : CoreText(core, 64).Split(',');
        ds ??= new DataSet("Pop3");
        DataTable table = ds.Tables.Add("Mail");
        table.Columns.Add("No", typeof(int));
        table.Columns.Add("Size", typeof(int));
        foreach (string item in items)
            if (!string.IsNullOrWhiteSpace(item) && !table.Columns.Contains(item.Trim()))
                table.Columns.Add(item.Trim(), typeof(string));
        return ds;
    }

    /// <summary>RetrieveAsText: the whole message, as the server holds it, out per DocOutType.</summary>
    internal static short RetrieveAsText(Pop3Core* core, short id)
    {
        short result = RetrieveMessage(core, id, out byte[] raw);
        return Pop3Result(core, result != 0 ? result : OutputDocument(core, id, raw));
    }

    /// <summary>RetrieveMailBody: the body per Format (decoded or raw), IncludeHeader and MimeMark, out per DocOutType.</summary>
    internal static short RetrieveMailBody(Pop3Core* core, short id)
    {
        byte* p = (byte*)core;
        short result = RetrieveMessage(core, id, out byte[] raw);
        if (result == 0)
            result = OutputDocument(core, id, Ansi.GetBytes(DecodeBody(raw, *(ContentFormatValues*)(p + 36) == ContentFormatValues.nmDecoded, *(p + 87) != 0, *(p + 84) != 0)));
        return Pop3Result(core, result);
    }

    /// <summary>SaveAttachment: the attachment FileName names (else the first one), decoded, written to FileName.</summary>
    internal static short SaveAttachment(Pop3Core* core, short id, string fileName)
    {
        byte[] raw = null;
        short result = string.IsNullOrEmpty(fileName) ? (short)2007 : RetrieveMessage(core, id, out raw);
        if (result == 0)
        {
            string name = fileName.Substring(fileName.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            int index = Math.Max(0, ParseMail(raw).Attachments.FindIndex(a => string.Equals(a.FileName, name, StringComparison.OrdinalIgnoreCase)));
            byte[] data = GetAttachmentData(raw, index);
            result = data == null ? (short)2007 : WriteDocumentFile(fileName, data, (int*)((byte*)core + 12));
        }
        return Pop3Result(core, result);
    }

    /// <summary>GetUIDL: the unique id of UIDL n.</summary>
    internal static short GetUIDL(Pop3Core* core, short id, ref string uidl)
    {
        short result = Command(core, "UIDL " + id, 2003);
        if (result == 0)
            uidl = ReplyToken(core, 2);
        return Pop3Result(core, result);
    }

    /// <summary>RetrieveMail: the message parsed into a Mail.</summary>
    internal static short RetrieveMail(Pop3Core* core, short id, ref Mail mail)
    {
        short result = RetrieveMessage(core, id, out byte[] raw);
        if (result == 0)
            mail = ParseMail(raw);
        return Pop3Result(core, result);
    }

    /// <summary>A method's return code; a failure also goes to ShowError (LastErrorText or LastSSLError where they tell it), and 2010 closes the connection.</summary>
    internal static short Pop3Result(Pop3Core* core, short code)
    {
        if (code == 2010 && *(int*)core != 0)
        {
            CloseConnection(core);
            *(int*)core = 0;
        }
        if (code != 0)
            ShowError(*(ShowErrorMessageValues*)((byte*)core + 20), code == 2003 || code == 2004 ? CoreText(core, 76)
                : code == 2002 ? AnsiString((sbyte*)core + 33256) : "Pop3 error " + code);
        return code;
    }

    /// <summary>Waits until the socket can be read within ReceiveTimeOut; false, LastSockError 10060, when the time runs out.</summary>
    internal static bool WaitForSocket(Pop3Core* core) =>
        WaitSocket((uint)*(int*)((byte*)core + 104), (int*)((byte*)core + 33216), *(int*)((byte*)core + 96), true, (int*)((byte*)core + 8));

    /// <summary>Sends a command line (CRLF added) on the socket or the SSL session and traces it; 2009 when sending fails.</summary>
    internal static short SendCommand(Pop3Core* core, string command)
    {
        byte* p = (byte*)core;
        byte[] line = Ansi.GetBytes(command + "\r\n\0");
        fixed (byte* data = line)
        {
            short result = SendBytes((uint)*(int*)(p + 104), (int*)(p + 33216), data, line.Length - 1, *(int*)(p + 92), (int*)(p + 8), *(p + 85) != 0);
            if (result != 0)
                return result;
            data[line.Length - 3] = 0;
            TraceData(core, (sbyte*)data);
        }
        return 0;
    }

    /// <summary>Reads a status line within ReceiveTimeOut: +OK gives 0; otherwise the line goes to LastErrorText and errorCode comes back.</summary>
    internal static short ReadReply(Pop3Core* core, short errorCode)
    {
        sbyte* line = WaitForSocket(core) ? ReadLine(core) : null;
        if (line == null)
            return 2010;
        if (*line == 43)
            return 0;
        AssignFrom((CString*)((byte*)core + 76), line);
        return errorCode;
    }

    /// <summary>A command and its status line; 2005 when not connected.</summary>
    internal static short Command(Pop3Core* core, string command, short errorCode)
    {
        if (*(int*)core == 0)
            return 2005;
        short result = SendCommand(core, command);
        return result != 0 ? result : ReadReply(core, errorCode);
    }

    /// <summary>A command with a multiline answer: its lines up to the lone dot, dot-unstuffed, each ending in CRLF.</summary>
    internal static short FetchLines(Pop3Core* core, string command, out byte[] data)
    {
        data = null;
        short result = Command(core, command, 2003);
        if (result != 0)
            return result;
        var text = new MemoryStream();
        while (true)
        {
            sbyte* line = WaitForSocket(core) ? ReadLine(core) : null;
            if (line == null)
                return 2010;
            if (*line == 46 && *++line == 0)
                break;
            text.Write(new ReadOnlySpan<byte>(line, lstrlenA(line)));
            text.Write("\r\n"u8);
            if (*((byte*)core + 85) != 0)
                PumpMessages();
        }
        data = text.ToArray();
        return 0;
    }

    /// <summary>A space-separated token of the last status line ("+OK" is token 0).</summary>
    internal static string ReplyToken(Pop3Core* core, int index)
    {
        string[] tokens = AnsiString((sbyte*)core + 112).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return index < tokens.Length ? tokens[index] : null;
    }

    /// <summary>STAT and LIST: "n size" for each message not marked deleted; MessageCount (offset 44) gets their number.</summary>
    internal static short ListMessages(Pop3Core* core, out string[] lines)
    {
        lines = null;
        short listed = 0, result = Command(core, "STAT", 2003);
        int.TryParse(ReplyToken(core, 1), out int count);
        if (result == 0)
            result = Command(core, "LIST", 2003);
        if (result == 0 && ReadMessageIds(core, count, &listed, ref lines) != 0)
            result = 2010;
        if (result == 0)
            Array.Resize(ref lines, listed);
        return result;
    }

    /// <summary>
    /// RETR id. With MessagePartial nmMsgPartial a message/partial fragment comes back merged with the
    /// mailbox's other fragments (LIST, their headers read with TOP n 0); 2007 when fragments are missing.
    /// </summary>
    internal static short RetrieveMessage(Pop3Core* core, short id, out byte[] raw)
    {
        short result = FetchLines(core, "RETR " + id, out raw);
        if (result != 0 || *(MessagePartialValues*)((byte*)core + 16) != MessagePartialValues.nmMsgPartial || !IsPartialMessage(raw))
            return result;
        var fragments = new List<byte[]> { raw };
        result = ListMessages(core, out string[] lines);
        for (int i = 0; result == 0 && i < lines.Length; i++)
        {
            string number = lines[i].Split(' ')[0];
            byte[] header = null;
            if (number != id.ToString())
                result = FetchLines(core, "TOP " + number + " 0", out header);
            if (result == 0 && header != null && IsPartialMessage(header))
            {
                result = FetchLines(core, "RETR " + number, out byte[] fragment);
                fragments.Add(fragment);
            }
        }
        raw = result == 0 ? MergePartial(fragments) : null;
        return result == 0 && raw == null ? (short)2007 : result;
    }

    private static bool IsPartialMessage(byte[] message) => ContentType(SplitEntity(Bytes.GetString(message)).head) == "message/partial";

    /// <summary>Text out per DocOutType: into DocOutput, or into the file DocOutFilePath\DocOutFileName (name sanitized), Numbering as for Imap4.</summary>
    internal static short OutputDocument(Pop3Core* core, short id, byte[] text) => WriteOutput((byte*)core, 24, 48, 72, 68, 86, 12, id, text, true, out _);
}
