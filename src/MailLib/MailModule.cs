/*
 * Defines two enums for the mail library: one lists SMTP authentication choices and one lists
 * trace output modes.
 */
using System.Net.Mail;
using System.Security;
using System.Security.Cryptography;
using System.Net.Mime;
using System.Net.NetworkInformation;


namespace MailLib
{
    public enum SmtpAuthTypeValues
    {
        /// <summary>
        /// Zero is the enum default, so an unassigned value means no authentication.
        /// </summary>
        nmSmtpAuthNone = 0,
        nmSmtpAuthCRAMMD5 = 1,
        nmSmtpAuthLogin = 2,
        nmSmtpAuthPlain = 3
    };

    public enum TraceOptionValues
    {
        nmTraceOff = 0,
        nmTraceToFile = 1,
        nmTraceToFileWithTime = 2
    };
}
