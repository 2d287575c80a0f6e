// Pop3Core: the POP3 protocol logic behind the Pop3 component.
using System;
using MailLib;

internal unsafe partial class Module1
{
    internal static short aie(Pop3Core* core) => throw new NotImplementedException();
    internal static short aif(Pop3Core* core) => throw new NotImplementedException();
    internal static short aig(Pop3Core* core) => throw new NotImplementedException();
    internal static short aii(Pop3Core* core, short id) => throw new NotImplementedException();
    internal static short aij(Pop3Core* core) => throw new NotImplementedException();
    internal static short aik(Pop3Core* core) => throw new NotImplementedException();
    internal static short ain(Pop3Core* core, ref System.Data.DataSet ds) => throw new NotImplementedException();
    internal static System.Data.DataSet aio(Pop3Core* core, System.Data.DataSet ds, ref string[] headerItemList) => throw new NotImplementedException();
    internal static short aiu(Pop3Core* core, short id) => throw new NotImplementedException();
    internal static short aiv(Pop3Core* core, short id) => throw new NotImplementedException();
    internal static short aix(Pop3Core* core, short id, string fileName) => throw new NotImplementedException();
    internal static short ajc(Pop3Core* core, short id, ref string uidl) => throw new NotImplementedException();
    internal static short ajg(Pop3Core* core, short id, ref Mail mail) => throw new NotImplementedException();
}
