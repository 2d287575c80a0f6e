// Imap4Core: the IMAP4 protocol logic behind the Imap4 component.
using System;
using MailLib;

internal unsafe partial class Module1
{
    internal static short yi(Imap4Core* core) => throw new NotImplementedException();
    internal static short yj(Imap4Core* core) => throw new NotImplementedException();
    internal static short yk(Imap4Core* core) => throw new NotImplementedException();
    internal static short ym(Imap4Core* core, string mechanism) => throw new NotImplementedException();
    internal static short yn(Imap4Core* core) => throw new NotImplementedException();
    internal static short zz(Imap4Core* core) => throw new NotImplementedException();
    internal static short aaa(Imap4Core* core) => throw new NotImplementedException();
    internal static short aab(Imap4Core* core, string mailBox) => throw new NotImplementedException();
    internal static short aac(Imap4Core* core, string mailBox) => throw new NotImplementedException();
    internal static short aad(Imap4Core* core, string fromName, string toName) => throw new NotImplementedException();
    internal static short aae(Imap4Core* core, string mailBox) => throw new NotImplementedException();
    internal static short aaf(Imap4Core* core, string mailBox) => throw new NotImplementedException();
    internal static short aag(Imap4Core* core, string mailBox, string searchArg, ref string[] result, ref int count) => throw new NotImplementedException();
    internal static short aah(Imap4Core* core, string mailBox, string searchArg, ref string[] result, ref int count) => throw new NotImplementedException();
    internal static short aar(Imap4Core* core) => throw new NotImplementedException();
    internal static short aas(Imap4Core* core) => throw new NotImplementedException();
    internal static short aau(Imap4Core* core) => throw new NotImplementedException();
    internal static short aap(Imap4Core* core) => throw new NotImplementedException();
    internal static short aav(Imap4Core* core, string mailBox, string flags, string dateTime, string mailText) => throw new NotImplementedException();
    internal static short aaw(Imap4Core* core, string criteria, ref int[] results, ref int count) => throw new NotImplementedException();
    internal static short abp(Imap4Core* core) => throw new NotImplementedException();
    internal static short abr(Imap4Core* core, string mailBox, ref int messages, ref int recent, ref int unseen) => throw new NotImplementedException();
    internal static short abv(Imap4Core* core, string command) => throw new NotImplementedException();
    // Fetch, list, change and merge (issue: Imap4 messages).
    internal static short zi(Imap4Core* core, string msgSet, string attr, bool uid) => throw new NotImplementedException();
    internal static short zi(Imap4Core* core, int msgNum, ref Mail mail, bool uid) => throw new NotImplementedException();
    internal static short zg(Imap4Core* core, int msgNum, ref string header, bool uid) => throw new NotImplementedException();
    internal static short zh(Imap4Core* core, int msgNum, ref string body, bool uid) => throw new NotImplementedException();
    internal static short aai(Imap4Core* core, int msgNum, ref int count, ref string[] contType, ref string[] names, ref string[] encodings, ref string[] sizes, bool uid) => throw new NotImplementedException();
    internal static short abe(Imap4Core* core, int msgNum, int partNo) => throw new NotImplementedException();
    internal static short yv(Imap4Core* core, ref int count, ref string[] mailList, ref int[] flagList) => throw new NotImplementedException();
    internal static short aao(Imap4Core* core, string msgSet) => throw new NotImplementedException();
    internal static short aaq(Imap4Core* core, string msgSet, string command) => throw new NotImplementedException();
    internal static short aat(Imap4Core* core, string msgSet, string target) => throw new NotImplementedException();
    internal static short abf(Imap4Core* core, int msgNum) => throw new NotImplementedException();
    internal static short abu(Imap4Core* core, ref string text) => throw new NotImplementedException();
}
