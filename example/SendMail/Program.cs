// Sends one mail with MailLib's Smtp to alice@localhost through the test SMTP server (tests/servers/start),
// logged in as bob (AUTH PLAIN). Usage: dotnet run [host] [port]
using System;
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
return code;
