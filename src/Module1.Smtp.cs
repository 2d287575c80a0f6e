// SmtpCore: the SMTP protocol logic behind the Smtp component.
using System;
using MailLib;

internal unsafe partial class Module1
{
    internal static short ajy(SmtpCore* core) => throw new NotImplementedException();
    internal static short ajz(SmtpCore* core) => throw new NotImplementedException();
    internal static short aka(SmtpCore* core) => throw new NotImplementedException();
    internal static short akc(SmtpCore* core) => throw new NotImplementedException();
    internal static short akd(SmtpCore* core, short partNumber) => throw new NotImplementedException();
    internal static short ake(SmtpCore* core) => throw new NotImplementedException();
    internal static bool alu(SmtpCore* core) => throw new NotImplementedException();
    internal static short aly(SmtpCore* core) => throw new NotImplementedException();
}
