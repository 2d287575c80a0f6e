// Sends one mail with MailLib's Smtp to alice@localhost through the test SMTP server (tests/servers/start),
// logged in as bob (AUTH PLAIN), then reads it back with Pop3 and Imap4 from Dovecot.
// Usage: dotnet run [host] [port]
using System;
using System.IO;
using System.Linq;
using MailLib;

var smtp = new Smtp
{
    RemoteHost = args.Length > 0 ? args[0] : "127.0.0.1",
    RemotePort = args.Length > 1 ? short.Parse(args[1]) : (short)10025,
    DomainAddress = "localhost",
    SmtpAuthType = SmtpAuthTypeValues.nmSmtpAuthPlain,
    UserID = "bob",
    Password = "bobpw",
    From = "bob@localhost",
    FromName = "Bob",
    Subject = "Hello from MailLib",
    DocInput = "Hello Alice,\r\nthis mail was sent with MailLib's Smtp component.\r\n",
    IncludeDate = true,
    IncludeMessageId = true,
    ShowErrorMessage = ShowErrorMessageValues.nmErrorMessageOff,
};
smtp.To.Add("alice@localhost");
short code = smtp.Init();
if (code == 0)
    code = smtp.Connect();
if (code == 0)
    code = smtp.SendMessage();
if (code == 0)
    code = smtp.Quit();
else
    smtp.Disconnect();
Console.WriteLine(code == 0 ? "Sent " + smtp.MessageID : "Failed with code " + code + " (LastSockError " + smtp.LastSockError + ")");
if (code != 0)
    return code;

// Pop3: list alice's mailbox and read back the mail sent above (Dovecot from tests/servers/start).
var pop = new MailLib.Pop3 { RemoteHost = "127.0.0.1", RemotePort = 10110, UserID = "alice", Password = "alicepw",
    AuthType = MailLib.PopAuthTypeValues.nmAuthApop, ShowErrorMessage = MailLib.ShowErrorMessageValues.nmErrorMessageOff };
pop.Init();
Console.WriteLine($"Pop3 Connect: {pop.Connect()}, Authenticate: {pop.Authenticate()}");
pop.ListMail(out System.Data.DataSet list, new[] { "Subject", "From", "Date" });
Console.WriteLine($"{pop.MessageCount} messages");
foreach (System.Data.DataRow row in list.Tables[0].Rows)
    Console.WriteLine($"  {row["No"]}: {row["Size"]} bytes, {row["Subject"]} from {row["From"]}");
short last = pop.MessageCount;
pop.DocOutType = MailLib.DocOutTypeValues.nmDocOutProperty;
pop.RetrieveMailBody(last);
Console.WriteLine("Body of the last one:\n" + pop.DocOutput);
if (pop.RetrieveMail(last, out MailLib.Mail mail) == 0)
{
    Console.WriteLine($"Subject: {mail.Subject}, attachments: {string.Join(", ", mail.Attachments.Select(a => a.FileName))}");
    if (mail.Attachments.Count > 0)
        Console.WriteLine($"SaveAttachment: {pop.SaveAttachment(last, Path.Combine(Path.GetTempPath(), mail.Attachments[0].FileName))}");
}
pop.Quit();
pop.Terminate();

// Imap4: log in to alice's mailbox, select INBOX, search it and fetch the newest mail as Mail (Dovecot from tests/servers/start).
var imap = new MailLib.Imap4 { RemoteHost = "127.0.0.1", RemotePort = 10143, UserID = "alice", Password = "alicepw",
    MailBoxName = "INBOX", ShowErrorMessage = MailLib.ShowErrorMessageValues.nmErrorMessageOff };
imap.Init();
Console.WriteLine($"Imap4 Connect: {imap.Connect()}, LogIn: {imap.LogIn()}, SelectMailBox: {imap.SelectMailBox()}");
Console.WriteLine($"INBOX: {imap.NumOfMails} messages, {imap.NumOfRecents} recent, {imap.NumOfUnseen} unseen");
imap.Search("FROM bob", out int[] found);
Console.WriteLine("From bob: " + string.Join(" ", found));
if (imap.NumOfMails > 0 && imap.FetchMail(imap.NumOfMails, out MailLib.Mail newest) == 0)
    Console.WriteLine($"Newest: {newest.Subject} from {newest.From}\n{newest.Body}");
else
    Console.WriteLine("Nothing fetched: " + imap.LastErrorText);
imap.LogOut();
imap.Terminate();
return 0;
