// Imap4Core line I/O and parsing, then the std::vector<int> and std::vector<std::string> members.
using System;

internal partial class Module1
{

/// <summary>
/// Shuts the TLS session down while the socket is still open, then closes the socket and zeroes its
/// slot so later reads and writes see no handle; the TLS context is released and freed only after
/// the socket is gone.
/// </summary>
internal static unsafe void Disconnect(MailLib.Imap4Core* core)
{
  SslContextHandle* pSsl;
  uint sslContext;

  sslContext = (uint)(*(int*)((nint)core + 57144));

  if (sslContext != 0U)
  {
    SslShutdown((SslContextHandle*)sslContext, (_SSL_INFO*)(*(int*)((nint)core + 57148)));
  }
  closesocket((uint)(*(int*)((nint)core + 216)));
  *(int*)((nint)core + 216) = 0;

  sslContext = (uint)(*(int*)((nint)core + 57144));

  if (sslContext != 0U)
  {
    SslRelease((SslContextHandle*)sslContext, (_SSL_INFO*)(*(int*)((nint)core + 57148)));
    pSsl = (SslContextHandle*)(*(int*)((nint)core + 57144));
    if (pSsl != null)
    {
      UnloadLibrary(pSsl);
      delete((void*)pSsl);
    }
    *(int*)((nint)core + 57144) = 0;
  }
  // Winsock is cleaned up only when the flag byte at this offset is set.
  if (*(byte*)((nint)core + 160) != 0)
  {
    WSACleanup();
  }
}


/// <summary>
/// Reads one byte per call from TLS when a context is stored, otherwise from the raw socket, into
/// the shared receive buffer at core+33844. The line is complete when a LF follows a CR.
/// </summary>
internal static unsafe sbyte* ReadLine(MailLib.Imap4Core* core)
{
  int received;
  int lineCount;
  uint tik;
  uint sslContext;
  sbyte* pRecvBuf;
  sbyte prevByte;
  MailLib.Imap4Core* pSslSlot;

  // The returned pointer always refers to this per-core buffer, so the next call overwrites the
  // previous line.
  pRecvBuf = (sbyte*)((nint)core + 33844);
  prevByte = 0;
  lineCount = 0;
  tik = GetTickCount();
  pSslSlot = (MailLib.Imap4Core*)((nint)core + 57144);

  while (true)
  {
    sslContext = (uint)(*(int*)pSslSlot);

    if (sslContext != 0U)
    {
      received = SslRead((SslContextHandle*)sslContext, (_SSL_INFO*)(*(int*)((nint)core + 57148)), pRecvBuf, 1);
    }
    else
    {
      received = recv((uint)(*(int*)((nint)core + 216)), pRecvBuf, 1, 0);
    }
    if (received <= 0)
    {
      break;
    }
    if (received > 0)
    {
      // The CR is overwritten with the terminator, so the caller gets the line without CRLF; for
      // "A1 OK\r\n" the result is "A1 OK".
      if (prevByte == 13 && *pRecvBuf == 10)
      {
        *(sbyte*)((nint)pRecvBuf - 1) = 0;
        TraceData(core, (sbyte*)((nint)core + 33844));
        return (sbyte*)((nint)core + 33844);
      }
      prevByte = *pRecvBuf;
      pRecvBuf = (sbyte*)((nint)pRecvBuf + 1);
      lineCount = lineCount + 1;
      // At 16384 bytes without CRLF the buffer is cut at its last byte, the error slot at core+132
      // is set to -1, and null is returned.
      if (lineCount >= 16384)
      {
        *(sbyte*)((nint)core + 33844 + 16383) = 0;
        *(int*)((nint)core + 132) = -1;
        return null;
      }
    }
    else if (*(int*)((nint)core + 168) > 0 && (GetTickCount() - tik) > (uint)(*(int*)((nint)core + 168)))
    {
      *(int*)((nint)core + 132) = -1;
      return null;
    }
  }
  *(int*)((nint)core + 132) = WSAGetLastError();
  return null;
}


/// <summary>
/// Works like ReadLine but reads into the caller's buffer, keeps the CRLF, and returns a status
/// code instead of a pointer: 0 on success, 2014 when nLineSize bytes arrive without CRLF, and 2010
/// on a receive error.
/// </summary>
internal static unsafe short ReadLineInto(MailLib.Imap4Core* core, sbyte* lpBuf, int nLineSize)
{
  int received;
  int lineCount;
  sbyte* pRecvBuf;
  uint tik;
  uint sslContext;
  sbyte prevByte;
  MailLib.Imap4Core* pSslSlot;

  prevByte = 0;
  tik = GetTickCount();
  pRecvBuf = lpBuf;
  lineCount = 0;
  pSslSlot = (MailLib.Imap4Core*)((nint)core + 57144);

  while (true)
  {
    sslContext = (uint)(*(int*)pSslSlot);

    if (sslContext != 0U)
    {
      received = SslRead((SslContextHandle*)sslContext, (_SSL_INFO*)(*(int*)((nint)core + 57148)), pRecvBuf, 1);
    }
    else
    {
      received = recv((uint)(*(int*)((nint)core + 216)), pRecvBuf, 1, 0);
    }
    if (received <= 0)
    {
      break;
    }
    if (received > 0)
    {
      if (prevByte == 13 && *pRecvBuf == 10)
      {
        *(sbyte*)((nint)pRecvBuf + 1) = 0;
        // The transfer callback fires only when the flag byte at core+157 is set; the data is
        // traced either way.
        if (*(byte*)((nint)core + 157) != 0)
        {
          NotifyTransfer(core);
        }
        TraceData(core, lpBuf);
        return 0;
      }
      prevByte = *pRecvBuf;
      pRecvBuf = (sbyte*)((nint)pRecvBuf + 1);
      lineCount = lineCount + 1;
      // On overflow the buffer is left unterminated and the error slot is not touched.
      if (lineCount == nLineSize)
      {
        return 2014;
      }
    }
    else if (*(int*)((nint)core + 168) > 0 && (GetTickCount() - tik) > (uint)(*(int*)((nint)core + 168)))
    {
      *(int*)((nint)core + 132) = -1;
      return 2010;
    }
  }
  *(int*)((nint)core + 132) = WSAGetLastError();
  return 2010;
}


/// <summary>
/// Reads exactly nSize bytes. Each call asks for only the bytes still missing, so a block that
/// arrives as 600 and then 424 bytes of a 1024-byte request takes two reads.
/// </summary>
internal static unsafe short ReadBlock(MailLib.Imap4Core* core, sbyte* lpBuf, int nSize)
{
  int nReceived;
  int nLenTotal;
  int nRemaining;
  sbyte* pCur;
  uint timeTick;
  uint sslContext;
  MailLib.Imap4Core* pSslSlot;

  timeTick = GetTickCount();
  nLenTotal = 0;
  pCur = lpBuf;
  nRemaining = nSize;
  if (0 < nSize)
  {
    pSslSlot = (MailLib.Imap4Core*)((nint)core + 57144);
    do
    {
      sslContext = (uint)(*(int*)pSslSlot);
      if (sslContext != 0U)
      {
        nReceived = SslRead((SslContextHandle*)sslContext, (_SSL_INFO*)(*(int*)((nint)core + 57148)), pCur, nRemaining);
      }
      else
      {
        nReceived = recv((uint)(*(int*)((nint)core + 216)), pCur, nRemaining, 0);
      }
      // Any read that returns zero or less ends the block with status 2010 and the Winsock error
      // in the slot at core+132.
      if (nReceived <= 0)
      {
        *(int*)((nint)core + 132) = WSAGetLastError();
        return 2010;
      }
      if (nReceived > 0)
      {
        nRemaining = nRemaining - nReceived;
        pCur = (sbyte*)(nReceived + (nint)pCur);
        nLenTotal = nReceived + nLenTotal;
      }
      else if (*(int*)((nint)core + 168) > 0 && (GetTickCount() - timeTick) > (uint)(*(int*)((nint)core + 168)))
      {
        *(int*)((nint)core + 132) = -1;
        return 2010;
      }
    }
    while (nLenTotal < nSize);
  }
  // With nSize of zero or less nothing is read, but the callback and trace still run and 0 is
  // returned.
  if (*(byte*)((nint)core + 157) != 0)
  {
    NotifyTransfer(core);
  }
  TraceData(core, lpBuf);
  return 0;
}


/// <summary>
/// Returns a pointer to the first byte that is neither a digit nor whitespace, or to the
/// terminator; for "12 34 FLAGS" it returns "FLAGS".
/// </summary>
internal static unsafe sbyte* SkipDigits(MailLib.Imap4Core* core, sbyte* str)
{
  sbyte* res;

  res = str;
  if (*str != 0)
  {
    while ((isdigit(*res) != 0) || (isspace(*res) != 0))
    {
      res = (sbyte*)((nint)res + 1);
      if (*res == 0)
      {
        break;
      }
    }
  }
  return res;
}


/// <summary>
/// Advances until it has passed nPosition whitespace bytes and returns the byte right after the
/// last one; for "* 5 EXISTS" with nPosition 2 it returns "EXISTS". If the string ends first, the
/// terminator is returned.
/// </summary>
internal static unsafe sbyte* SkipWords(MailLib.Imap4Core* core, sbyte* lpStr, int nPosition)
{
  sbyte curByte;
  int spaceCnt;

  spaceCnt = 0;
  curByte = *lpStr;
  if (curByte == 0)
  {
    return lpStr;
  }
  while (true)
  {
    if (isspace(curByte) != 0)
    {
      spaceCnt = spaceCnt + 1;
    }
    lpStr = (sbyte*)((nint)lpStr + 1);
    // The count is checked only after the pointer moves, so the result always lies past the byte
    // that reached the count.
    if (spaceCnt == nPosition)
    {
      break;
    }
    curByte = *lpStr;
    if (curByte == 0)
    {
      break;
    }
  }
  return lpStr;
}


/// <summary>
/// Returns the nTh space-separated token of the line, counting from 1, in the 1024-byte buffer at
/// core+50228. The buffer is overwritten on each call and is empty if the line has fewer tokens.
/// </summary>
internal static unsafe sbyte* ParseAtomToken(MailLib.Imap4Core* core, sbyte* lpLine, int nTh)
{
  int tokenLen;
  sbyte* pCur;
  int spaceCnt;
  sbyte curByte;
  sbyte copied;
  sbyte* pSrc;
  sbyte* pDest;
  sbyte* parenthesisStart;
  sbyte* spaceLoc;
  sbyte* token;

  token = (sbyte*)((nint)core + 50228);
  *token = 0;
  pCur = lpLine;
  // Leading spaces are skipped, so they do not count as an empty first token.
  if (*lpLine == 32)
  {
    do
    {
      pCur = (sbyte*)((nint)pCur + 1);
    }
    while (*pCur == 32);
  }
  spaceCnt = 1;
  do
  {
    curByte = *pCur;
    if (curByte == 0)
    {
      return token;
    }
    if (spaceCnt == nTh)
    {
      // The token ends at the next space, or at the end of the line, and is cut to 1023 bytes.
      spaceLoc = FindChar(pCur, 32);
      if (spaceLoc != null)
      {
        tokenLen = (int)((nint)spaceLoc - (nint)pCur);
        if (tokenLen > 1023)
        {
          tokenLen = 1023;
        }
        strncpy(token, pCur, (uint)tokenLen);
        *(sbyte*)((nint)token + tokenLen) = 0;
      }
      else
      {
        pSrc = pCur;
        pDest = token;
        do
        {
          copied = *pSrc;
          *pDest = copied;
          pDest = (sbyte*)((nint)pDest + 1);
          pSrc = (sbyte*)((nint)pSrc + 1);
        }
        while (copied != 0 && (nint)pDest - (nint)token < 1023);
        *(sbyte*)((nint)token + 1023) = 0;
      }
      // Only atom characters survive, so "FLAGS" stays as it is while "\Seen" becomes "Seen".
      StripToAtomChars(core, token);
      return token;
    }
    // A parenthesised group counts as a single token even if it contains spaces; the scan resumes
    // two bytes past the ')', that is, past the space that follows it. With no ')' the '(' is
    // treated as an ordinary token start.
    if (curByte == 40)
    {
      parenthesisStart = pCur;
      pCur = FindChar(pCur, 41);
      if (pCur != null)
      {
        pCur = (sbyte*)((nint)pCur + 2);
        spaceCnt = spaceCnt + 1;
        continue;
      }
      pCur = parenthesisStart;
    }
    pCur = FindChar(pCur, 32);
    if (pCur != null)
    {
      pCur = (sbyte*)((nint)pCur + 1);
    }
    spaceCnt = spaceCnt + 1;
  }
  while (pCur != null);
  return token;
}


/// <summary>
/// Same token counting as ParseAtomToken, but the chosen token runs up to the next double quote and
/// lands in the 5120-byte buffer at core+51508.
/// </summary>
internal static unsafe sbyte* ParseQuotedToken(MailLib.Imap4Core* core, sbyte* lpLine, int nTh)
{
  int tokenLen;
  sbyte* pCur;
  int spaceCnt;
  sbyte curByte;
  sbyte copied;
  sbyte* pSrc;
  sbyte* pDest;
  sbyte* parenthesisStart;
  sbyte* quoteLoc;
  sbyte* token;

  token = (sbyte*)((nint)core + 51508);
  *token = 0;
  pCur = lpLine;
  if (*lpLine == 32)
  {
    do
    {
      pCur = (sbyte*)((nint)pCur + 1);
    }
    while (*pCur == 32);
  }
  spaceCnt = 1;
  do
  {
    curByte = *pCur;
    if (curByte == 0)
    {
      return token;
    }
    if (spaceCnt == nTh)
    {
      // The quote search starts one byte after the token start, so an opening quote there is
      // skipped. The copy therefore includes the opening quote but not the closing one, and the
      // later strip removes that quote: "\"INBOX Sent\"" yields "INBOX Sent".
      quoteLoc = FindChar((sbyte*)((nint)pCur + 1), 34);
      if (quoteLoc != null)
      {
        tokenLen = (int)((nint)quoteLoc - (nint)pCur);
        if (tokenLen > 5119)
        {
          tokenLen = 5119;
        }
        strncpy(token, pCur, (uint)tokenLen);
        *(sbyte*)((nint)token + tokenLen) = 0;
      }
      else
      {
        pSrc = pCur;
        pDest = token;
        do
        {
          copied = *pSrc;
          *pDest = copied;
          pDest = (sbyte*)((nint)pDest + 1);
          pSrc = (sbyte*)((nint)pSrc + 1);
        }
        while (copied != 0 && (nint)pDest - (nint)token < 5119);
        *(sbyte*)((nint)token + 5119) = 0;
      }
      // Unlike the atom strip, this one keeps spaces and parentheses.
      StripToQuotedChars(core, token);
      return token;
    }
    if (curByte == 40)
    {
      parenthesisStart = pCur;
      pCur = FindChar(pCur, 41);
      if (pCur != null)
      {
        pCur = (sbyte*)((nint)pCur + 2);
        spaceCnt = spaceCnt + 1;
        continue;
      }
      pCur = parenthesisStart;
    }
    pCur = FindChar(pCur, 32);
    if (pCur != null)
    {
      pCur = (sbyte*)((nint)pCur + 1);
    }
    spaceCnt = spaceCnt + 1;
  }
  while (pCur != null);
  return token;
}


/// <summary>
/// Compacts the string in place, keeping letters, digits and the bytes . &amp; - / + _ , and
/// dropping every other byte. Because the write pointer never passes the read pointer, no extra
/// buffer is needed.
/// </summary>
internal static unsafe void StripToAtomChars(MailLib.Imap4Core* core, sbyte* str)
{
  sbyte* pBefore;
  sbyte* pCur;

  pBefore = str;
  pCur = str;
  if (*str != 0)
  {
    do
    {
      // A DBCS lead byte is copied together with the byte after it, so double-byte characters pass
      // through whole even if their trail byte would be dropped on its own.
      if (IsDBCSLeadByte((byte)(*pBefore)) != 0)
      {
        *pCur = *pBefore;
        pCur = (sbyte*)((nint)pCur + 1);
        pBefore = (sbyte*)((nint)pBefore + 1);
        *pCur = *pBefore;
        pCur = (sbyte*)((nint)pCur + 1);
        pBefore = (sbyte*)((nint)pBefore + 1);
      }
      else
      {
        if (isalpha(*pBefore) == 0 && isdigit(*pBefore) == 0)
        {
          switch (*pBefore)
          {
            case 46:
            case 38:
            case 45:
            case 47:
            case 43:
            case 95:
            case 44:
              break;

            default:
              pBefore = (sbyte*)((nint)pBefore + 1);
              continue;
          }
        }
        *pCur = *pBefore;
        pCur = (sbyte*)((nint)pCur + 1);
        pBefore = (sbyte*)((nint)pBefore + 1);
      }
    }
    while (*pBefore != 0);
  }
  *pCur = 0;
}


/// <summary>
/// Same in-place filter as StripToAtomChars, except that space, '(' and ')' are also kept, so
/// quoted mailbox names keep their inner spaces.
/// </summary>
internal static unsafe void StripToQuotedChars(MailLib.Imap4Core* core, sbyte* str)
{
  sbyte* pBefore;
  sbyte* pIter;

  pBefore = str;
  pIter = str;
  if (*str != 0)
  {
    do
    {
      if (IsDBCSLeadByte((byte)(*pBefore)) != 0)
      {
        *pIter = *pBefore;
        pIter = (sbyte*)((nint)pIter + 1);
        pBefore = (sbyte*)((nint)pBefore + 1);
        *pIter = *pBefore;
        pIter = (sbyte*)((nint)pIter + 1);
        pBefore = (sbyte*)((nint)pBefore + 1);
      }
      else
      {
        if (isalpha(*pBefore) == 0 && isdigit(*pBefore) == 0)
        {
          switch (*pBefore)
          {
            case 46:
            case 38:
            case 45:
            case 47:
            case 43:
            case 95:
            case 44:
            case 32:
            case 40:
            case 41:
              break;

            default:
              pBefore = (sbyte*)((nint)pBefore + 1);
              continue;
          }
        }
        *pIter = *pBefore;
        pIter = (sbyte*)((nint)pIter + 1);
        pBefore = (sbyte*)((nint)pBefore + 1);
      }
    }
    while (*pBefore != 0);
  }
  *pIter = 0;
}


/// <summary>
/// Appends the line to the end of the text already in the buffer at core+16604, like strcat. That
/// text must already be terminated, the length is not limited here, and the result is always 0.
/// </summary>
internal static unsafe short AppendToBuffer(MailLib.Imap4Core* core, sbyte* lpLine)
{
    sbyte* pDest;
    sbyte currentChar;
    sbyte* pSource;

    pDest = (sbyte*)((nint)core + 16604);

    if (*pDest != 0)
    {
        do
        {
            pDest = (sbyte*)((nint)pDest + 1);
        } while (*pDest != 0);
    }

    pSource = lpLine;
    currentChar = *lpLine;

    *pDest = currentChar;

    if (currentChar != 0)
    {
        do
        {
            pDest = (sbyte*)((nint)pDest + 1);
            pSource = (sbyte*)((nint)pSource + 1);
            sbyte nextChar = *pSource;
            currentChar = nextChar;
            *pDest = nextChar;
        } while (currentChar != 0);
    }
    return 0;
}


/// <summary>
/// Returns 1 when the string's last byte is a backslash that is a character of its own. When the
/// string has at least three bytes and the byte before the backslash is a DBCS lead byte, the
/// backslash is the trail byte of a double-byte character and 0 is returned. An empty string
/// returns 0.
/// </summary>
internal static unsafe int EndsWithBackslash(MailLib.Imap4Core* core, sbyte* str)
{
  int length;
  sbyte* tempBufPos;
  sbyte* searchPos;
  sbyte firstByte;

  tempBufPos = str;
  firstByte = *str;
  if (firstByte != 0)
  {
    do
    {
      tempBufPos = (sbyte*)((nint)tempBufPos + 1);
    }
    while (*tempBufPos != 0);
  }

  length = (int)((nint)tempBufPos - (nint)str);

  if (length > 0 && *(sbyte*)((nint)str + length - 1) == 92)
  {
    searchPos = str;
    if (firstByte != 0)
    {
      do
      {
        searchPos = (sbyte*)((nint)searchPos + 1);
      }
      while (*searchPos != 0);
    }

    if (((nint)searchPos - (nint)str) >= 3
    && (IsDBCSLeadByte((byte)(*(sbyte*)((nint)str + length - 2))) != 0))
    {
      return 0;
    }
    return 1;
  }
  return 0;
}


/// <summary>
/// Copies a header line up to the first ':' or CR and lowercases it in place; "Content-Type:
/// text/plain" gives "content-type".
/// </summary>
internal static unsafe void LowerHeaderName(MailLib.Imap4Core* core, sbyte* source, sbyte* dest)
{
  sbyte* pDest;
  sbyte curChar;
  sbyte nextChar;
  int charDelta;

  pDest = dest;
  curChar = *source;
  if (curChar != 0)
  {
    nextChar = curChar;
    // The distance between source and dest is fixed, so the next source byte is read as pDest plus
    // that distance, which avoids a second moving pointer.
    charDelta = (int)((nint)source - (nint)dest);
    do
    {
      if (nextChar == 13 || nextChar == 58)
      {
        break;
      }
      *pDest = nextChar;
      pDest = (sbyte*)((nint)pDest + 1);
      curChar = *(sbyte*)(charDelta + (nint)pDest);
      nextChar = curChar;
    }
    while (curChar != 0);
  }
  *pDest = 0;
  if (*dest != 0)
  {
    _strlwr(dest);
  }
}


/// <summary>
/// Copies into the 256-byte buffer at core+56628 until ';', CR or the end, with at most 255 bytes;
/// "text/plain; charset=x" gives "text/plain".
/// </summary>
internal static unsafe sbyte* CopyUntilSemicolon(MailLib.Imap4Core* core, sbyte* lpSrc)
{
  sbyte curChar;
  sbyte* pDest;
  sbyte* pResult;

  pResult = (sbyte*)((nint)core + 56628);
  *pResult = 0;
  pDest = pResult;
  curChar = *lpSrc;
  while (curChar != 0 && curChar != 59 && curChar != 13 && (nint)pDest - (nint)pResult < 255)
  {
    *pDest = curChar;
    pDest = (sbyte*)((nint)pDest + 1);
    lpSrc = (sbyte*)((nint)lpSrc + 1);
    curChar = *lpSrc;
  }
  *pDest = 0;
  return pResult;
}


/// <summary>
/// Finds lpTagName anywhere in pSrc, ignoring case, and returns its value in the buffer at
/// core+56884. The result is empty when the source is empty, the name is absent, or no '=' follows
/// it.
/// </summary>
internal static unsafe sbyte* FindParamValue(MailLib.Imap4Core* core, sbyte* pSrc, sbyte* lpTagName)
{
  int len;
  int offset;
  sbyte quote;
  sbyte curChar;
  sbyte* pTagEnd;
  sbyte* pCur;
  sbyte* pValue;
  sbyte* pDest;
  sbyte* pResult;

  pTagEnd = lpTagName;
  if (*lpTagName != 0)
  {
    do
    {
      pTagEnd = (sbyte*)((nint)pTagEnd + 1);
    }
    while (*pTagEnd != 0);
  }
  len = (int)((nint)pTagEnd - (nint)lpTagName);
  pCur = pSrc;
  pResult = (sbyte*)((nint)core + 56884);
  *pResult = 0;
  if (*pSrc == 0)
  {
    return pResult;
  }
  // The cheap first-character comparison runs before _strnicmp, so the full comparison is done
  // only at likely matches.
  while (toupper(*pCur) != toupper(*lpTagName) || _strnicmp(pCur, lpTagName, (uint)len) != 0)
  {
    pCur = (sbyte*)((nint)pCur + 1);
    if (*pCur == 0)
    {
      return pResult;
    }
  }

  pCur = (sbyte*)(len + (nint)pCur);
  // The '=' may appear anywhere after the name, but the value is always taken from the byte after
  // the one that follows the name, so the '=' is expected right after it.
  if (FindChar(pCur, 61) == null)
  {
    return pResult;
  }

  pValue = (sbyte*)((nint)pCur + 1);
  if (*pValue == 32)
  {
    do
    {
      pValue = (sbyte*)((nint)pValue + 1);
    }
    while (*pValue == 32);
  }

  quote = *pValue;
  // Quoted values, in single or double quotes, are copied without the quotes up to the matching
  // quote, CR or end, with at most 259 bytes; charset="utf-8" gives utf-8, and a pair of empty
  // quotes gives an empty string.
  if (quote == 39 || quote == 34)
  {
    pDest = pResult;
    curChar = *(sbyte*)((nint)pValue + 1);
    if (curChar != quote)
    {
      offset = (int)((nint)pValue + 1 - (nint)pResult);
      while (curChar != 13 && curChar != 0 && (nint)pDest - (nint)pResult < 259)
      {
        *pDest = curChar;
        pDest = (sbyte*)((nint)pDest + 1);
        curChar = *(sbyte*)(offset + (nint)pDest);
        if (curChar == quote)
        {
          break;
        }
      }
    }
    *pDest = 0;
    return pResult;
  }

  // Unquoted values stop at ';' in a 260-byte field; for charset=utf-8; format=flowed the value is
  // utf-8.
  CopyUntilChar(core, pResult, pValue, 59, 260);
  return pResult;
}


/// <summary>
/// Copies src into dest until the delimiter, CR or end, writing at most destSize-1 bytes, and
/// always terminates dest. If src starts with the delimiter the result is empty.
/// </summary>
internal static unsafe void CopyUntilChar(MailLib.Imap4Core* core, sbyte* dest, sbyte* src, sbyte delimiter, int destSize)
{
  sbyte cur;
  sbyte* pOut;
  sbyte* pIn;
  pOut = dest;
  pIn = src;
  cur = *src;

  if (cur != delimiter)
  {
    while (cur != 13 && cur != 0 && (nint)pOut - (nint)dest < destSize - 1)
    {
      *pOut = cur;
      pOut = (sbyte*)((nint)pOut + 1);
      pIn = (sbyte*)((nint)pIn + 1);
      cur = *pIn;
      if (cur == delimiter)
      {
        break;
      }
    }
  }
  *pOut = 0;
}


/// <summary>
/// Returns the position right after the first cDelimiter. When a CR or the terminator comes first
/// it returns that position instead, so the pointer never leaves the current line.
/// </summary>
internal static unsafe sbyte* SkipToDelimiter(MailLib.Imap4Core* core, sbyte* lpFrom, sbyte cDelimiter)
{
  sbyte curChar;
  sbyte nextByte;

  nextByte = *lpFrom;
  if (nextByte != 0)
  {
    while (nextByte != 13)
    {
      curChar = nextByte;
      lpFrom = (sbyte*)((nint)lpFrom + 1);
      if (curChar == cDelimiter)
      {
        break;
      }

      nextByte = *lpFrom;
      if (nextByte == 0)
      {
        break;
      }
    }
  }
  return lpFrom;
}


internal static unsafe sbyte* SkipSpaces(MailLib.Imap4Core* core, sbyte* str)
{
  if (*str == 32)
  {
    do
    {
      str = (sbyte*)((nint)str + 1);
    }
    while (*str == 32);
  }
  return str;
}


/// <summary>
/// Sends the whole null-terminated line over TLS or the socket. Partial writes are handled by
/// advancing past the bytes accepted and sending the rest, until the terminator is reached.
/// </summary>
internal static unsafe short SendLine(MailLib.Imap4Core* core, sbyte* lpLine)
{
  int sent;
  int remaining;
  sbyte* pSend;
  sbyte* pEnd;
  uint sslContext;
  uint tik;
  sbyte firstChar;
  MailLib.Imap4Core* pSslSlot;

  tik = GetTickCount();
  pEnd = lpLine;
  firstChar = *lpLine;
  if (firstChar != 0)
  {
    do
    {
      pEnd = (sbyte*)((nint)pEnd + 1);
    } while (*pEnd != 0);
  }

  remaining = (int)((nint)pEnd - (nint)lpLine);
  pSend = lpLine;
  if (firstChar != 0)
  {
    pSslSlot = (MailLib.Imap4Core*)((nint)core + 57144);
    do
    {
      sslContext = (uint)(*(int*)pSslSlot);

      if (sslContext != 0U)
      {
        sent = SslWrite((SslContextHandle*)sslContext, (_SSL_INFO*)(*(int*)((nint)core + 57148)), pSend, remaining);
      }
      else
      {
        sent = send((uint)(*(int*)((nint)core + 216)), pSend, remaining, 0);
      }

      // A send failure stores the Winsock error and returns 2009.
      if (sent == -1)
      {
        *(int*)((nint)core + 132) = WSAGetLastError();
        return 2009;
      }

      // A zero-byte write fails with 2009 only after the send timeout at core+164, when that
      // timeout is positive; otherwise the loop tries again.
      if (sent == 0
       && (*(int*)((nint)core + 164) > 0)
       && (GetTickCount() - tik) > (uint)(*(int*)((nint)core + 164)))
      {
        *(int*)((nint)core + 132) = -1;
        return 2009;
      }

      pSend = (sbyte*)(sent + (nint)pSend);
      remaining = remaining - sent;
    } while (*pSend != 0);
  }

  // The callback and trace also run for an empty line, even though nothing is sent.
  if (*(byte*)((nint)core + 157) != 0)
  {
    NotifyTransfer(core);
  }
  TraceData(core, lpLine);
  return 0;
}


internal static unsafe int ParseNumber(MailLib.Imap4Core* core, sbyte* lpMsg)
{
  atoi(lpMsg);
  return 0;
}


/// <summary>
/// Returns a pointer to the first '(' or to the terminator.
/// </summary>
internal static unsafe sbyte* FindOpenParen(MailLib.Imap4Core* core, sbyte* lp)
{
  sbyte curChar;

  curChar = *lp;
  if (curChar != 0)
  {
    while (curChar != '(')
    {
      lp = (sbyte*)((nint)lp + 1);
      curChar = *lp;
      if (curChar == 0)
      {
        break;
      }
    }
  }
  return lp;
}


/// <summary>
/// Returns a pointer to the first ')' or to the terminator.
/// </summary>
internal static unsafe sbyte* FindCloseParen(MailLib.Imap4Core* core, sbyte* lp)
{
  sbyte curChar;

  curChar = *lp;
  if (curChar != 0)
  {
    while (curChar != ')')
    {
      lp = (sbyte*)((nint)lp + 1);
      curChar = *lp;
      if (curChar == 0)
      {
        break;
      }
    }
  }
  return lp;
}


/// <summary>
/// Walks a parenthesised group, counting depth, and stops at the ')' that brings the depth back to
/// zero, so nested groups are passed over. It then moves on to the next '('; for "(A (B)) (C)" it
/// returns "(C)".
/// </summary>
internal static unsafe sbyte* SkipParenGroup(MailLib.Imap4Core* core, sbyte* lpFrom)
{
  int depth;
  sbyte curChar;

  depth = 0;
  curChar = *lpFrom;
  if (curChar != 0)
  {
    do
    {
      if (curChar == '(')
      {
        depth = depth + 1;
      }
      else if (curChar == ')')
      {
        depth--;
        if (depth == 0)
        {
          break;
        }
      }
      lpFrom = (sbyte*)((nint)lpFrom + 1);
      curChar = *lpFrom;
    }
    while (curChar != 0);
    curChar = *lpFrom;
    if (curChar != 0)
    {
      while (curChar != '(')
      {
        lpFrom = (sbyte*)((nint)lpFrom + 1);
        curChar = *lpFrom;
        if (curChar == 0)
        {
          break;
        }
      }
    }
  }
  return lpFrom;
}


/// <summary>
/// Returns the content of a double-quoted string in the 256-byte buffer at core+51252, with at most
/// 255 bytes. A source that does not start with '"' gives an empty result, and backslash escapes
/// get no special handling.
/// </summary>
internal static unsafe sbyte* ReadQuotedString(MailLib.Imap4Core* core, sbyte* lpSource)
{
  sbyte curChar;
  sbyte* seek;
  sbyte* dest;
  sbyte* result;
  int byteDiff;

  result = (sbyte*)((nint)core + 51252);
  if ('\"' != *lpSource)
  {
    *result = 0;
    return result;
  }

  seek = (sbyte*)((nint)lpSource + 1);
  dest = result;
  curChar = *seek;
  if (curChar != 0)
  {
    // As in LowerHeaderName, the source byte is read through the fixed distance from the
    // destination pointer.
    byteDiff = (int)((nint)seek - (nint)result);
    do
    {
      if (curChar == '\"' || (nint)dest - (nint)result >= 255)
      {
        break;
      }
      *dest = curChar;
      dest = (sbyte*)((nint)dest + 1);
      curChar = *(sbyte*)(byteDiff + (nint)dest);
    }
    while (curChar != 0);
  }
  *dest = 0;
  return result;
}


/// <summary>
/// Swaps each pair of adjacent bytes in place, stepping two bytes at a time, so count is expected
/// to be even; "ABCD" with count 4 becomes "BADC".
/// </summary>
internal static unsafe void SwapBytePairs(MailLib.Imap4Core* core, sbyte* data, int count)
{
  sbyte tmp;

  if (count != 0)
  {
    do
    {
      tmp = *data;
      *data = *(sbyte*)((nint)data + 1);
      *(sbyte*)((nint)data + 1) = tmp;
      data = (sbyte*)((nint)data + 2);
      count = count - 2;
    }
    while (count != 0);
  }
}


/// <summary>
/// Writes exactly count bytes and then a terminator. Bytes are copied from src until its
/// terminator, and every remaining step writes '=' (0x3D) without advancing src, so "ab" with count
/// 4 gives "ab==".
/// </summary>
internal static unsafe void EncodeQuotedPrintable(MailLib.Imap4Core* core, sbyte* dest, sbyte* src, int count)
{
  sbyte curByte;
  uint remaining;

  if (0 < count)
  {
    remaining = (uint)count;
    do
    {
      curByte = *src;
      if (curByte != 0)
      {
        *dest = curByte;
        dest = (sbyte*)((nint)dest + 1);
        src = (sbyte*)((nint)src + 1);
      }
      else
      {
        *dest = 0x3D;
        dest = (sbyte*)((nint)dest + 1);
      }
      remaining = remaining - 1U;
    }
    while (remaining > 0U);
  }
  *dest = 0;
}


/// <summary>
/// Returns the start of the next line. When that line begins with a tab, as a folded header
/// continuation does, one more line is skipped. Only one continuation line is handled per call, and
/// without a LF the end of the text is returned.
/// </summary>
internal static unsafe sbyte* SkipLine(MailLib.Imap4Core* core, sbyte* str)
{
  sbyte* lineEnd;
  sbyte* next;

  lineEnd = FindChar(str, 10);
  if (lineEnd == null)
  {
    return FindChar(str, 0); // no line feed: the text ends the line
  }
  next = (sbyte*)((nint)lineEnd + 1);
  if (*next == '\t')
  {
    lineEnd = FindChar(next, 10);
    if (lineEnd == null)
    {
      return FindChar(next, 0);
    }
  }
  return (sbyte*)((nint)lineEnd + 1);
}


/// <summary>
/// The connection counts as open whenever the int at core+208 is nonzero.
/// </summary>
internal static unsafe bool IsConnected(MailLib.Imap4Core* core)
{
  bool res;

  if (*(int*)((nint)core + 208) == 0)
  {
    res = false;
  }
  else
  {
    res = true;
  }

  return res;
}


/// <summary>
/// Returns 1 as soon as any byte is a DBCS lead byte, which tells callers the string holds
/// double-byte text; otherwise it returns 0.
/// </summary>
internal static unsafe int ContainsDbcsLead(MailLib.Imap4Core* core, sbyte* str)
{
  sbyte* peelLoop;

  peelLoop = str;
  if (*str != 0)
  {
    do
    {
      if (IsDBCSLeadByte((byte)(*peelLoop)) != 0)
      {
        return 1;
      }
      peelLoop = (sbyte*)((nint)peelLoop + 1);
    }
    while (*peelLoop != 0);
  }
  return 0;
}


/// <summary>
/// The vector keeps three pointers: the buffer start at +4, the end of the used elements at +8, and
/// the end of the capacity at +12. All three are zeroed here without freeing the buffer.
/// </summary>
internal static unsafe IntVector* ResetIntVector(IntVector* vector)
{
  *(int*)((nint)vector + 4) = 0;
  *(int*)((nint)vector + 8) = 0;
  *(int*)((nint)vector + 12) = 0;
  return vector;
}


/// <summary>
/// Frees the buffer and zeroes the three pointers, so calling it a second time does nothing.
/// </summary>
internal static unsafe void FreeIntVector(IntVector* vector)
{
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin != 0U)
  {
    delete((void*)uiBegin);
  }
  *(int*)((nint)vector + 4) = 0;
  *(int*)((nint)vector + 8) = 0;
  *(int*)((nint)vector + 12) = 0;
}


internal static unsafe int* IntVectorAt(IntVector* vector, uint _Pos)
{
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  // The index is checked against the used count, (end - start) / 4. An empty vector or an
  // out-of-range index goes to the invalid-parameter handler before the address is computed.
  if (uiBegin == 0U || _Pos >= (uint)((*(int*)((nint)vector + 8) - (int)uiBegin) >> 2))
  {
    _invalid_parameter_noinfo();
  }
  return (int*)((int)(_Pos * 4U) + *(int*)((nint)vector + 4));
}


internal static unsafe ElementVector* ResetElementVector(ElementVector* vector)
{
  *(int*)((nint)vector + 4) = 0;
  *(int*)((nint)vector + 8) = 0;
  *(int*)((nint)vector + 12) = 0;
  return vector;
}


internal static unsafe void ClearElementVector(ElementVector* vector)
{
  DestroyElementVector(vector);
}


/// <summary>
/// Elements are 28-byte records, so index 2 lies 56 bytes past the start; the bounds check matches
/// IntVectorAt.
/// </summary>
internal static unsafe ElementRecord* ElementVectorAt(ElementVector* vector, uint _Pos)
{
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin == 0U || _Pos >= (uint)((*(int*)((nint)vector + 8) - (int)uiBegin) / 28))
  {
    _invalid_parameter_noinfo();
  }
  return (ElementRecord*)((int)(_Pos * 28U) + *(int*)((nint)vector + 4));
}


internal static unsafe uint IntVectorCount(IntVector* vector)
{
  int numES;
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin == 0U)
  {
    numES = 0;
  }
  else
  {
    // This uses the capacity end at +12, so the result is the reserved capacity and not the used
    // count; 40 reserved bytes give 10.
    numES = (*(int*)((nint)vector + 12) - (int)uiBegin) >> 2;
  }
  return (uint)numES;
}


/// <summary>
/// The iterator stores the owning vector at +0 and the element pointer at +4. The start must not
/// lie past the used end.
/// </summary>
internal static unsafe IntIterator* IntVectorBegin(IntVector* vector, IntIterator* iterator)
{
  int* pFirst;

  pFirst = (int*)(*(int*)((nint)vector + 4));
  *(int*)iterator = 0;
  if ((uint)pFirst > (uint)(*(int*)((nint)vector + 8)))
  {
    _invalid_parameter_noinfo();
  }
  *(int*)iterator = (int)vector;
  *(int*)((nint)iterator + 4) = (int)pFirst;
  return iterator;
}


/// <summary>
/// The end iterator points at the used end at +8.
/// </summary>
internal static unsafe IntIterator* IntVectorEnd(IntVector* vector, IntIterator* iterator)
{
  int* pLast;

  pLast = (int*)(*(int*)((nint)vector + 8));
  *(int*)iterator = 0;
  if ((uint)(*(int*)((nint)vector + 4)) > (uint)pLast)
  {
    _invalid_parameter_noinfo();
  }
  *(int*)iterator = (int)vector;
  *(int*)((nint)iterator + 4) = (int)pLast;
  return iterator;
}


internal static unsafe uint IntVectorSize(IntVector* vector)
{
  int numES;
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin == 0U)
  {
    numES = 0;
  }
  else
  {
    // This uses the used end at +8, so it gives the element count; 12 used bytes give 3.
    numES = (*(int*)((nint)vector + 8) - (int)uiBegin) >> 2;
  }
  return (uint)numES;
}


/// <summary>
/// Resets the vector and allocates room for _Capacity ints with no elements used. A capacity of
/// zero allocates nothing and returns false, and anything above 0x3FFFFFFF throws, because four
/// times that value no longer fits in 32 bits. A capacity of 10 puts the capacity end 40 bytes past
/// the start.
/// </summary>
internal static unsafe bool ReserveIntVector(IntVector* vector, uint _Capacity)
{
  int* pBuffer;

  *(int*)((nint)vector + 4) = 0;
  *(int*)((nint)vector + 8) = 0;
  *(int*)((nint)vector + 12) = 0;

  if (_Capacity == 0)
  {
    return false;
  }
  if (1073741823 < _Capacity)
  {
    ThrowIntVectorTooLong();
  }

  pBuffer = AllocateInts((EmptyBlockA*)vector, _Capacity);

  *(int*)((nint)vector + 4) = (int)pBuffer;
  *(int*)((nint)vector + 8) = (int)pBuffer;
  *(int*)((nint)vector + 12) = (int)((int)_Capacity * 4 + (nint)pBuffer);
  return true;
}


/// <summary>
/// Does the same as FreeIntVector: it frees the buffer when there is one and zeroes all three
/// pointers.
/// </summary>
internal static unsafe void ReleaseIntVector(IntVector* vector)
{
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin != 0U)
  {
    delete((void*)uiBegin);
  }
  *(int*)((nint)vector + 4) = 0;
  *(int*)((nint)vector + 8) = 0;
  *(int*)((nint)vector + 12) = 0;
}


/// <summary>
/// Writes *_Val into _Count consecutive ints starting at _Ptr and returns the address just past
/// them; with a count of 3 that is 12 bytes past _Ptr.
/// </summary>
internal static unsafe int* FillInts(IntVector* vector, int* _Ptr, uint _Count, int* _Val)
{
  int* pCur;
  uint newCount;

  newCount = _Count;
  pCur = _Ptr;
  if (0 < _Count)
  {
    do
    {
      *pCur = *_Val;
      newCount = newCount - 1;
      pCur = (int*)((nint)pCur + 4);
    }
    while (0 < newCount);
  }
  return (int*)((int)(_Count * 4U) + (nint)_Ptr);
}


/// <summary>
/// The allocator has no state, so wrapping it only returns the holder.
/// </summary>
internal static unsafe IntAllocatorHolder* WrapIntAllocator(IntAllocatorHolder* holder, EmptyBlockA* _Al)
{
  return holder;
}


internal static unsafe EmptyBlockA* GetIntAllocator(EmptyBlockA* allocator)
{
  return allocator;
}


internal static unsafe EmptyBlockA* GetIntAllocator(EmptyBlockA* allocator, EmptyBlockA* other)
{
  return allocator;
}


/// <summary>
/// Like IntVectorCount, this reads the capacity end at +0xc, so it returns the capacity in 28-byte
/// records.
/// </summary>
internal static unsafe uint ElementVectorCount(ElementVector* vector)
{
  int numES;
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin == 0U)
  {
    numES = 0;
  }
  else
  {
    numES = (*(int*)((nint)vector + 0xc) - (int)uiBegin) / 28;
  }
  return (uint)numES;
}


internal static unsafe ElementIterator* ElementVectorBegin(ElementVector* vector, ElementIterator* iterator)
{
  ElementRecord* pFirst;

  pFirst = (ElementRecord*)(*(int*)((nint)vector + 4));
  *(int*)iterator = 0;
  if ((uint)pFirst > (uint)(*(int*)((nint)vector + 8)))
  {
    _invalid_parameter_noinfo();
  }

  *(int*)iterator = (int)vector;
  *(int*)((nint)iterator + 4) = (int)pFirst;
  return iterator;
}


internal static unsafe ElementIterator* ElementVectorEnd(ElementVector* vector, ElementIterator* iterator)
{
  ElementRecord* pLast;

  pLast = (ElementRecord*)(*(int*)((nint)vector + 8));
  *(int*)iterator = 0;
  if ((uint)(*(int*)((nint)vector + 4)) > (uint)pLast)
  {
    _invalid_parameter_noinfo();
  }

  *(int*)iterator = (int)vector;
  *(int*)((nint)iterator + 0x4) = (int)pLast;
  return iterator;
}


/// <summary>
/// Reads the used end at +8, so it gives the number of records in use.
/// </summary>
internal static unsafe uint ElementVectorSize(ElementVector* vector)
{
  int num;
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin == 0U)
  {
    num = 0;
  }
  else
  {
    num = (*(int*)((nint)vector + 0x8) - (int)uiBegin) / 28;
  }
  return (uint)num;
}


/// <summary>
/// Same scheme as ReserveIntVector but with 28-byte records. The limit of 153391689 is the largest
/// count whose byte size, count times 28, still fits in an unsigned 32-bit value.
/// </summary>
internal static unsafe bool ReserveElementVector(ElementVector* vector, uint _Capacity)
{
  ElementRecord* pBuffer;

  *(int*)((nint)vector + 4) = 0;
  *(int*)((nint)vector + 8) = 0;
  *(int*)((nint)vector + 12) = 0;

  if (_Capacity == 0)
  {
    return false;
  }
  if (153391689 < _Capacity)
  {
    ThrowElementVectorTooLong();
  }

  pBuffer = AllocateElements((EmptyBlockB*)vector, _Capacity);

  *(int*)((nint)vector + 4) = (int)pBuffer;
  *(int*)((nint)vector + 0x8) = (int)pBuffer;
  *(int*)((nint)vector + 0xc) = (int)((int)_Capacity * 28 + (nint)pBuffer);
  return true;
}


/// <summary>
/// Runs DestroyRecord on each used record, from the start up to the used end in steps of 28 bytes,
/// before freeing the buffer. The capacity past the used end holds no constructed records, so it is
/// not visited.
/// </summary>
internal static unsafe void DestroyElementVector(ElementVector* vector)
{
  ElementRecord* pEnd;
  ElementRecord* ptr;
  uint uiBegin;

  uiBegin = (uint)(*(int*)((nint)vector + 4));
  if (uiBegin != 0U)
  {
    pEnd = (ElementRecord*)(*(int*)((nint)vector + 8));
    ptr = (ElementRecord*)uiBegin;
    if (ptr != pEnd)
    {
      do
      {
        DestroyRecord(ptr);
        ptr = (ElementRecord*)((nint)ptr + 0x1c);
      }
      while (ptr != pEnd);
    }
    delete((void*)(*(int*)((nint)vector + 4)));
  }
  *(int*)((nint)vector + 4) = 0;
  *(int*)((nint)vector + 8) = 0;
  *(int*)((nint)vector + 0xc) = 0;
}


internal static unsafe ElementAllocatorHolder* WrapElementAllocator(ElementAllocatorHolder* holder, EmptyBlockB* _Al)
{
  return holder;
}


internal static unsafe EmptyBlockB* GetElementAllocator(EmptyBlockB* allocator)
{
  return allocator;
}


internal static unsafe EmptyBlockB* GetElementAllocator(EmptyBlockB* allocator, EmptyBlockB* other)
{
  return allocator;
}


/// <summary>
/// Matches the reserve limit for ints.
/// </summary>
internal static unsafe uint IntVectorMaxSize(IntVector* vector)
{
  return (uint)0x3fffffff;
}


/// <summary>
/// Ints need no destruction, so clearing a range does nothing.
/// </summary>
internal static unsafe void ClearIntRange(IntVector* vector, int* _First, int* _Last)
{
  return;
}


/// <summary>
/// The count is not needed, because the whole block is freed with a single delete.
/// </summary>
internal static unsafe void DeallocateInts(EmptyBlockA* allocator, int* _Ptr, uint count)
{
  delete((void*)_Ptr);
  return;
}


/// <summary>
/// Matches the limit checked in ReserveElementVector.
/// </summary>
internal static unsafe uint ElementVectorMaxSize(ElementVector* vector)
{
  return 153391689U;
}
}
