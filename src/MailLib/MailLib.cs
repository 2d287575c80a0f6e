/*
 * Wraps two native mail-protocol engines, one for IMAP4 and one for POP3, as designer components.
 * Each component allocates one raw core block in internalInit and keeps its address in m_pCore.
 * Every method hands that pointer to a Module1 routine and returns the routine's short status
 * code. Property setters store the value in a managed shadow field and also write it into the core
 * at a fixed byte offset, while status and error properties read the core directly. internalInit
 * must run before any member touches m_pCore, and after Dispose or ReleaseUnmanaged the pointer is
 * null, so the component must not be used again.
 */
namespace MailLib
{
  /// <summary>
  /// IMAP4 component over a 57696-byte native core. Settings are mirrored between managed fields
  /// and core offsets. Results of commands are read back from the core's text slot at offset 40
  /// into m_Result, the backing field of the Result property.
  /// </summary>
  [System.Drawing.ToolboxBitmap(typeof(MailLib.Imap4), "Imap4.bmp")]
  public class Imap4 : System.ComponentModel.Component
  {
    // Methods
    public Imap4(System.ComponentModel.IContainer container)
    {
      // Adding the component to the container before allocating the core means that disposing the
      // container later reaches Dispose, which is the point where the core is freed.
      this.m_components = null;
      container.Add(this);
      this.InitializeComponent();
      // Must come after InitializeComponent and before any property is set, because every setter
      // dereferences m_pCore.
      this.internalInit();
    }
    
    public Imap4()
    {
      // The parameterless path does the same work without registering in a container, so the
      // caller owns disposal.
      this.InitializeComponent();
      this.internalInit();
    }
    
    /// <summary>
    /// Only the managed shadow fields get defaults here, such as port 143, numbering on, no SSL and
    /// socket init on. Nothing in this method writes them into the core, so the core keeps whatever
    /// its own construction set until a matching property setter runs.
    /// </summary>
    private unsafe void internalInit()
    {
      this.m_sRemotePort = 143;
      this.m_ShowErrorMessage = MailLib.ShowErrorMessageValues.nmErrorMessageOn;
      this.m_DocOutType = MailLib.DocOutTypeValues.nmDocOutFileName;
      this.m_TraceOption = MailLib.TraceOptionValues.nmTraceOff;
      this.m_bNumbering = true;
      this.m_sslType = MailLib.SSLTypeValues.nmNoSSL;
      this.m_bInitSocket = true;
      
      // Reserves the exact core size. A null result skips construction and leaves pCore null.
      Imap4Core* pMemory = (Imap4Core*)Module1.@new(57696u);
      Imap4Core* pCore;
      try
      {
        // If construction throws, the raw block is released and the exception is rethrown, so a
        // half-built core is neither leaked nor stored.
        pCore = (pMemory != null) ? Module1.ConstructImap4Core(pMemory) : null;
      }
      catch
      {
        Module1.delete(pMemory);
        throw;
      }
      
      // Stored only after successful construction. Every later member casts this field back to
      // Imap4Core*.
      this.m_pCore = pCore;
    }
    
    private void InitializeComponent()
    {
      this.m_components = new System.ComponentModel.Container();
    }
    
    /// <summary>
    /// Runs the same native decode as DecodeText but drops the status code, so callers cannot tell
    /// success from failure here.
    /// </summary>
    public unsafe void DecodeResult(out string DecodedText)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      // An out argument must be definitely assigned before it can be passed by ref, hence the null
      // first.
      DecodedText = null;
      Module1.DecodeText(pCore, ref DecodedText);
    }
    
    public unsafe short DecodeText(out string Text)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      Text = null;
      short returnValue = Module1.DecodeText(pCore, ref Text);
      return returnValue;
    }
    
    /// <summary>
    /// Forwards the three counters by reference. Each starts at 0 to satisfy the out rule before
    /// the native call writes into it.
    /// </summary>
    public unsafe short Status(string MailBoxName, out int NumOfMsg, out int NumOfRecent, out int NumOfUnseen)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      NumOfMsg = 0;
      NumOfRecent = 0;
      NumOfUnseen = 0;
      short returnValue = Module1.Status(pCore, MailBoxName, ref NumOfMsg, ref NumOfRecent, ref NumOfUnseen);
      return returnValue;
    }
    
    public unsafe short Namespace()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Namespace(pCore);
      // Copies the core's text slot at offset 40 into m_Result whatever the status code is, so
      // after a failed call Result may hold text left by an earlier command.
      this.m_Result = Module1.AnsiString(Module1.GetBuffer((CString*)((byte*)pCore + 40), 0));
      return returnValue;
    }
    
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    public unsafe bool IsConnected()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      bool returnValue = Module1.IsConnected(pCore);
      return returnValue;
    }
    
    public unsafe short MergePartialMails(int lMailNo)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.MergePartialMails(pCore, lMailNo);
      // Reads the slot's raw character pointer directly instead of going through GetBuffer, as
      // FetchMailAttachment does too. The copy is taken on failure as well as success.
      this.m_Result = Module1.AnsiString(((CString*)((byte*)pCore + 40))->pchData);
      return returnValue;
    }
    
    public unsafe short FetchMailAttachment(int MailNo, int PartNo)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.FetchMailAttachment(pCore, MailNo, PartNo);
      this.m_Result = Module1.AnsiString(((CString*)((byte*)pCore + 40))->pchData);
      return returnValue;
    }
    
    /// <summary>
    /// Overload without the count. The native count is filled but thrown away, and callers use the
    /// array lengths instead. The trailing false is passed in both overloads.
    /// </summary>
    public unsafe short FetchMailStructure(int nMailNo, out string[] ContType, out string[] Names, out string[] Encoding, out string[] Size)
    {
      int nCount = 0;
      ContType = null;
      Names = null;
      Encoding = null;
      Size = null;
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.FetchMailStructure(pCore, nMailNo, ref nCount, ref ContType, ref Names, ref Encoding, ref Size, false);
      // Caches the arrays so the ContType, Names, Encodings and Sizes properties return the latest
      // structure.
      this.KeepStructure(ContType, Names, Encoding, Size);
      return returnValue;
    }
    
    public unsafe short FetchMailStructure(int nMailNo, out int nCount, out string[] ContType, out string[] Names, out string[] Encoding, out string[] Size)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      nCount = 0;
      ContType = null;
      Names = null;
      Encoding = null;
      Size = null;
      short returnValue = Module1.FetchMailStructure(pCore, nMailNo, ref nCount, ref ContType, ref Names, ref Encoding, ref Size, false);
      this.KeepStructure(ContType, Names, Encoding, Size);
      return returnValue;
    }
    
    /// <summary>
    /// Keeps the part lists from the last structure fetch. The first three arrays are stored as
    /// given, and sizes are turned into ints.
    /// </summary>
    private void KeepStructure(string[] contType, string[] names, string[] encodings, string[] sizes)
    {
      this.m_varContType = contType;
      this.m_varNames = names;
      this.m_varEncodings = encodings;
      // Each size string that does not parse as an int becomes 0. For example {"1024", "x", null}
      // becomes {1024, 0, 0}, because int.TryParse returns false for null. A null array stays
      // null.
      this.m_varSizes = sizes == null ? null : System.Array.ConvertAll(sizes, size => int.TryParse(size, out int n) ? n : 0);
    }
    
    public unsafe short Authenticate(string MechanismName)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Authenticate(pCore, MechanismName);
      return returnValue;
    }
    
    /// <summary>
    /// NumOfResults is local here, so this overload only gives back the array. The other overload
    /// returns the count as well.
    /// </summary>
    public unsafe short Search(string Criteria, out int[] Results)
    {
      int NumOfResults = 0;
      Results = null;
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Search(pCore, Criteria, ref Results, ref NumOfResults);
      return returnValue;
    }
    
    public unsafe short Search(string Criteria, out int[] Results, out int NumOfResults)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      Results = null;
      NumOfResults = 0;
      short returnValue = Module1.Search(pCore, Criteria, ref Results, ref NumOfResults);
      return returnValue;
    }
    
    public unsafe short AppendToMailBox(string MailBoxName, string Flags, string DateTime, string MailText)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.AppendToMailBox(pCore, MailBoxName, Flags, DateTime, MailText);
      return returnValue;
    }
    
    public unsafe short CloseMailBox()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.CloseMailBox(pCore);
      return returnValue;
    }
    
    public unsafe short Copy(string MsgSetNo, string TargetMailBox)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Copy(pCore, MsgSetNo, TargetMailBox);
      return returnValue;
    }
    
    public unsafe short CheckMailBox()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.CheckMailBox(pCore);
      return returnValue;
    }
    
    /// <summary>
    /// Unlike Namespace, m_Result is refreshed only on status 0. On failure Result keeps its
    /// previous text.
    /// </summary>
    public unsafe short Capablity()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Capability(pCore);
      if (returnValue == 0)
      {
        this.m_Result = Module1.AnsiString(Module1.GetBuffer((CString*)((byte*)pCore + 40), 0));
      }
      return returnValue;
    }
    
    public unsafe short Store(string MailNumSet, string Command)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Store(pCore, MailNumSet, Command);
      return returnValue;
    }
    
    public unsafe short Expunge()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Expunge(pCore);
      return returnValue;
    }
    
    public unsafe short DeleteMail(string MailNumSet)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.DeleteMail(pCore, MailNumSet);
      return returnValue;
    }
    
    /// <summary>
    /// The body is also cached for the MailBody property. The trailing false is the same flag the
    /// header fetch passes.
    /// </summary>
    public unsafe short FetchMailBody(int nMailNo, out string Body)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      Body = null;
      short returnValue = Module1.FetchMailBody(pCore, nMailNo, ref Body, false);
      this.m_bstrMailBody = Body;
      return returnValue;
    }
    
    /// <summary>
    /// Caches the header for the MailHeader property so it can be read again without another fetch.
    /// </summary>
    public unsafe short FetchMailHeader(int nMailNo, out string Header)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      Header = null;
      short returnValue = Module1.FetchMailHeader(pCore, nMailNo, ref Header, false);
      this.m_bstrMailHeader = Header;
      return returnValue;
    }
    
    /// <summary>
    /// Count-less overload. NumOfMails is a local that the native call fills and then drops.
    /// </summary>
    public unsafe short ListMail(out string[] MailList, out int[] FlagList)
    {
      int NumOfMails = 0;
      MailList = null;
      FlagList = null;
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.ListMail(pCore, ref NumOfMails, ref MailList, ref FlagList);
      return returnValue;
    }
    
    public unsafe short ListMail(out int NumOfMails, out string[] MailList, out int[] FlagList)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      NumOfMails = 0;
      MailList = null;
      FlagList = null;
      short returnValue = Module1.ListMail(pCore, ref NumOfMails, ref MailList, ref FlagList);
      return returnValue;
    }
    
    /// <summary>
    /// String-result fetch. The response text reaches Result only when the status is 0.
    /// </summary>
    public unsafe short FetchMail(string MsgNumSet, string Attr, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bUIDL)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.FetchMail(pCore, MsgNumSet, Attr, bUIDL);
      if (returnValue == 0)
      {
        this.m_Result = Module1.AnsiString(Module1.GetBuffer((CString*)((byte*)pCore + 40), 0));
      }
      return returnValue;
    }
    
    /// <summary>
    /// Same as the three-argument overload with bUIDL fixed to false.
    /// </summary>
    public unsafe short FetchMail(string MsgNumSet, string Attr)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.FetchMail(pCore, MsgNumSet, Attr, false);
      if (returnValue == 0)
      {
        this.m_Result = Module1.AnsiString(Module1.GetBuffer((CString*)((byte*)pCore + 40), 0));
      }
      return returnValue;
    }
    
    /// <summary>
    /// Object-result fetch. It fills a Mail instance and leaves m_Result untouched.
    /// </summary>
    public unsafe short FetchMail(int msgNum, out Mail m, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool bUIDL)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      m = null;
      short returnValue = Module1.FetchMail(pCore, msgNum, ref m, bUIDL);
      return returnValue;
    }
    
    /// <summary>
    /// Same as the overload above with bUIDL fixed to false.
    /// </summary>
    public unsafe short FetchMail(int msgNum, out Mail m)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      m = null;
      short returnValue = Module1.FetchMail(pCore, msgNum, ref m, false);
      return returnValue;
    }
    
    /// <summary>
    /// Caches the returned list for the MailBoxes property and keeps the count in
    /// m_lNumOfMailBoxes.
    /// </summary>
    public unsafe short ListSubscribed(string MailBox, string SearhArg, out string[] Result)
    {
      int Count = 0;
      Result = null;
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.ListSubscribed(pCore, MailBox, SearhArg, ref Result, ref Count);
      this.m_varMailBoxes = Result;
      this.m_lNumOfMailBoxes = Count;
      return returnValue;
    }
    
    public unsafe short ListSubscribed(string MailBox, string SearhArg, out string[] Result, out int Count)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      Result = null;
      Count = 0;
      short returnValue = Module1.ListSubscribed(pCore, MailBox, SearhArg, ref Result, ref Count);
      this.m_varMailBoxes = Result;
      this.m_lNumOfMailBoxes = Count;
      return returnValue;
    }
    
    /// <summary>
    /// Shares its caching with ListSubscribed: whichever of the two ran last decides what MailBoxes
    /// returns.
    /// </summary>
    public unsafe short ListMailBox(string MailBox, string SearchArg, out string[] Result)
    {
      int Count = 0;
      Result = null;
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.ListMailBox(pCore, MailBox, SearchArg, ref Result, ref Count);
      this.m_varMailBoxes = Result;
      this.m_lNumOfMailBoxes = Count;
      return returnValue;
    }
    
    public unsafe short ListMailBox(string MailBox, string SearchArg, out string[] Result, out int Count)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      Result = null;
      Count = 0;
      short returnValue = Module1.ListMailBox(pCore, MailBox, SearchArg, ref Result, ref Count);
      this.m_varMailBoxes = Result;
      this.m_lNumOfMailBoxes = Count;
      return returnValue;
    }
    
    public unsafe short UnsubscribeMailBox(string MailBox)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.UnsubscribeMailBox(pCore, MailBox);
      return returnValue;
    }
    
    public unsafe short SubscribeMailBox(string MailBox)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.SubscribeMailBox(pCore, MailBox);
      return returnValue;
    }
    
    public unsafe short RenameMailBox(string FromName, string ToName)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.RenameMailBox(pCore, FromName, ToName);
      return returnValue;
    }
    
    public unsafe short DeleteMailBox(string MailBox)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.DeleteMailBox(pCore, MailBox);
      return returnValue;
    }
    
    public unsafe short CreateMailBox(string NewMailBox)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.CreateMailBox(pCore, NewMailBox);
      return returnValue;
    }
    
    /// <summary>
    /// After the native call, copies the core's counters into the shadow fields: mails at 140,
    /// recents at 144, unseen at 148. The matching properties read the same offsets live.
    /// </summary>
    public unsafe short ExamineMailBox()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.ExamineMailBox(pCore);
      this.m_lNumOfUnseen = *(int*)((byte*)pCore + 148);
      this.m_lNumOfRecents = *(int*)((byte*)pCore + 144);
      this.m_lNumOfMails = *(int*)((byte*)pCore + 140);
      // The response text is copied whether or not the command succeeded.
      this.m_Result = Module1.AnsiString(Module1.GetBuffer((CString*)((byte*)pCore + 40), 0));
      return returnValue;
    }
    
    /// <summary>
    /// Same read-back as ExamineMailBox: the three counters and the offset-40 text slot.
    /// </summary>
    public unsafe short SelectMailBox()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.SelectMailBox(pCore);
      this.m_lNumOfUnseen = *(int*)((byte*)pCore + 148);
      this.m_lNumOfRecents = *(int*)((byte*)pCore + 144);
      this.m_lNumOfMails = *(int*)((byte*)pCore + 140);
      this.m_Result = Module1.AnsiString(Module1.GetBuffer((CString*)((byte*)pCore + 40), 0));
      return returnValue;
    }
    
    public unsafe short Noop()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Noop(pCore);
      return returnValue;
    }
    
    public unsafe short Init()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Init(pCore);
      return returnValue;
    }
    
    public unsafe short Connect()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Connect(pCore);
      return returnValue;
    }
    
    public unsafe short LogOut()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.LogOut(pCore);
      return returnValue;
    }
    
    public unsafe short LogIn()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.LogIn(pCore);
      return returnValue;
    }
    
    /// <summary>
    /// Sends the caller's raw command text. The response text reaches Result only on status 0.
    /// </summary>
    public unsafe short Imap4Command(string Options)
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.Imap4Command(pCore, Options);
      if (returnValue == 0)
      {
        this.m_Result = Module1.AnsiString(Module1.GetBuffer((CString*)((byte*)pCore + 40), 0));
      }
      return returnValue;
    }
    
    /// <summary>
    /// Calls the native socket cleanup for this core. The core itself stays allocated until
    /// Dispose.
    /// </summary>
    public unsafe short Terminate()
    {
      Imap4Core* pCore = (Imap4Core*)this.m_pCore;
      short returnValue = Module1.CleanupSocketsFor(pCore);
      return returnValue;
    }
    
    // Properties
    public unsafe short RemotePort
    {
      // Returns the shadow value, which after construction is 143 even though that value is never
      // written to the core in internalInit.
      get
      {
        return this.m_sRemotePort;
      }
      set
      {
        // The port is a short at the very start of the core, offset 0.
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_sRemotePort = value;
        *(short*)pCore = value;
      }
    }
    
    public unsafe string RemoteHost
    {
      get
      {
        return this.m_RemoteHost;
      }
      // Text settings are copied into string slots at offsets 4, 8, 12, 16, 20, 28, 44 and 48. The
      // result slot is at 40 and the error text is read from 24.
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_RemoteHost = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 4));
      }
    }
    
    public unsafe string UserID
    {
      get
      {
        return this.m_UserID;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_UserID = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 8));
      }
    }
    
    public unsafe string Password
    {
      get
      {
        return this.m_Password;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_Password = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 12));
      }
    }
    
    /// <summary>
    /// No shadow field backs this value. It is read live from offset 132 on each access, as
    /// LastOSError is from 136.
    /// </summary>
    public unsafe int LastSockError
    {
      get
      {
        return *(int*)((byte*)this.m_pCore + 132);
      }
    }
    
    public unsafe MailLib.ShowErrorMessageValues ShowErrorMessage
    {
      get
      {
        return this.m_ShowErrorMessage;
      }
      // Enum settings are written into the core as 32-bit ints: error display at 176, trace at
      // 180, document output at 184.
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_ShowErrorMessage = value;
        *(int*)((byte*)pCore + 176) = (int)value;
      }
    }
    
    public unsafe MailLib.TraceOptionValues TraceOption
    {
      get
      {
        return this.m_TraceOption;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_TraceOption = value;
        *(int*)((byte*)pCore + 180) = (int)value;
      }
    }
    
    public unsafe string TraceFileName
    {
      get
      {
        return this.m_TraceFileName;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_TraceFileName = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 16));
      }
    }
    
    public unsafe string MailBoxName
    {
      get
      {
        return this.m_MailBoxName;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_MailBoxName = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 20));
      }
    }
    
    public unsafe string LastErrorText
    {
      get
      {
        // Read live from the core's error slot at offset 24, so it always reflects the core's
        // latest state.
        return Module1.AnsiString(((CString*)((byte*)this.m_pCore + 24))->pchData);
      }
    }
    
    public unsafe int NumOfMails
    {
      get
      {
        // Live read of the counter the select and examine calls leave at offset 140. It can change
        // without a managed setter running.
        return *(int*)((byte*)this.m_pCore + 140);
      }
    }
    
    public unsafe int NumOfRecents
    {
      get
      {
        return *(int*)((byte*)this.m_pCore + 144);
      }
    }
    
    public unsafe int NumOfUnseen
    {
      get
      {
        return *(int*)((byte*)this.m_pCore + 148);
      }
    }
    
    public unsafe string ListMailFormat
    {
      get
      {
        return this.m_ListMailFormat;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_ListMailFormat = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 28));
      }
    }
    
    public unsafe MailLib.DocOutTypeValues DocOutType
    {
      get
      {
        return this.m_DocOutType;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_DocOutType = value;
        *(int*)((byte*)pCore + 184) = (int)value;
      }
    }
    
    public unsafe string DocOutFilePath
    {
      get
      {
        return this.m_DocOutFilePath;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_DocOutFilePath = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 48));
      }
    }
    
    public unsafe string DocOutFileName
    {
      get
      {
        return this.m_DocOutFileName;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_DocOutFileName = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 44));
      }
    }
    
    public unsafe int LastOSError
    {
      get
      {
        return *(int*)((byte*)this.m_pCore + 136);
      }
    }
    
    public unsafe bool PumpMessage
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bPumpMessage;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        // Boolean switches sit as single bytes at 156 to 160: quick list 156, pump 157, numbering
        // 158, status sync 159, socket init 160.
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_bPumpMessage = value;
        *(bool*)((byte*)pCore + 157) = value;
      }
    }
    
    public unsafe bool Numbering
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bNumbering;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_bNumbering = value;
        *(bool*)((byte*)pCore + 158) = value;
      }
    }
    
    /// <summary>
    /// Timeouts are ints at 164, 168 and 172. The shadow fields start at the default 0 because
    /// internalInit does not assign them for this class.
    /// </summary>
    public unsafe int SendTimeOut
    {
      get
      {
        return this.m_lSendTimeOut;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_lSendTimeOut = value;
        *(int*)((byte*)pCore + 164) = value;
      }
    }
    
    public unsafe int ReceiveTimeOut
    {
      get
      {
        return this.m_lReceiveTimeOut;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_lReceiveTimeOut = value;
        *(int*)((byte*)pCore + 168) = value;
      }
    }
    
    public unsafe int ConnectTimeOut
    {
      get
      {
        return this.m_lConnectTimeOut;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_lConnectTimeOut = value;
        *(int*)((byte*)pCore + 172) = value;
      }
    }
    
    public unsafe string Result
    {
      get
      {
        return this.m_Result;
      }
      // Writes into the same offset-40 slot that commands fill. The next Namespace, select,
      // examine or successful fetch overwrites whatever was set here.
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_Result = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 40));
      }
    }
    
    public unsafe bool QuickList
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bQuickList;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_bQuickList = value;
        *(bool*)((byte*)pCore + 156) = value;
      }
    }
    
    public unsafe bool SyncStatusResults
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bSyncStatusResults;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_bSyncStatusResults = value;
        *(bool*)((byte*)pCore + 159) = value;
      }
    }
    
    /// <summary>
    /// Holds the text from the last FetchMailHeader call. It stays null until one runs.
    /// </summary>
    public string MailHeader
    {
      get
      {
        return this.m_bstrMailHeader;
      }
    }
    
    public string MailBody
    {
      get
      {
        return this.m_bstrMailBody;
      }
    }
    
    public string[] ContType
    {
      get
      {
        return this.m_varContType;
      }
    }
    
    public string[] Names
    {
      get
      {
        return this.m_varNames;
      }
    }
    
    public string[] Encodings
    {
      get
      {
        return this.m_varEncodings;
      }
    }
    
    /// <summary>
    /// The integer sizes built by KeepStructure, one per part of the last structure fetch.
    /// </summary>
    public int[] Sizes
    {
      get
      {
        return this.m_varSizes;
      }
    }
    
    /// <summary>
    /// The list from the most recent ListMailBox or ListSubscribed call.
    /// </summary>
    public string[] MailBoxes
    {
      get
      {
        return this.m_varMailBoxes;
      }
    }
    
    public unsafe bool InitSocket
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bInitSocket;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_bInitSocket = value;
        *(bool*)((byte*)pCore + 160) = value;
      }
    }
    
    public unsafe MailLib.SSLTypeValues SSLType
    {
      get
      {
        return this.m_sslType;
      }
      // The SSL settings sit near the end of the 57696-byte block: type at 57176, verify at 57180.
      // nmNoSSL is written as -1.
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_sslType = value;
        *(int*)((byte*)pCore + 57176) = (int)value;
      }
    }
    
    public unsafe MailLib.SSLVerifyValues SSLVerify
    {
      get
      {
        return this.m_sslVerify;
      }
      set
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        this.m_sslVerify = value;
        *(int*)((byte*)pCore + 57180) = (int)value;
      }
    }
    
    public unsafe string LastSSLError
    {
      get
      {
        Imap4Core* pCore = (Imap4Core*)this.m_pCore;
        // Reads a zero-terminated byte string starting at offset 57184 and builds a managed string
        // from the bytes up to the first zero.
        return new string((sbyte*)((byte*)pCore + 57184));
      }
    }
    
    /// <summary>
    /// Suppresses finalization, then frees the core through Dispose(false), so the base component's
    /// managed cleanup runs with disposing false.
    /// </summary>
    public void ReleaseUnmanaged()
    {
      System.GC.SuppressFinalize(this);
      this.Dispose(false);
    }
    
    protected override unsafe void Dispose(bool disposing)
    {
      // The null check makes a second Dispose, for example ReleaseUnmanaged followed by container
      // disposal, skip the native destroy instead of freeing the block twice.
      if (this.m_pCore != null)
      {
        // Destroys the core. The second argument 1 is passed as the native routine's flag.
        Module1.DestroyImap4Core(this.m_pCore, 1U);
        this.m_pCore = null;
      }
      base.Dispose(disposing);
    }
    
    // Fields
    private System.ComponentModel.Container m_components;
    /// <summary>
    /// Owned pointer to the native core. It is set once in internalInit and cleared in Dispose.
    /// </summary>
    private unsafe Imap4Core* m_pCore;
    /// <summary>
    /// Shadow fields from here on hold the last values assigned through the properties. The core
    /// holds its own copies at the offsets named in each setter.
    /// </summary>
    private short m_sRemotePort;
    private string m_RemoteHost;
    private string m_UserID;
    private string m_Password;
    private string m_TraceFileName;
    private string m_MailBoxName;
    private string m_LastErrorText;
    private string m_ListMailFormat;
    private string m_bstrMailBody;
    private string m_bstrMailHeader;
    private string m_Result;
    private string m_DocOutFileName;
    private string m_DocOutFilePath;
    private string[] m_varContType;
    private string[] m_varNames;
    private string[] m_varEncodings;
    private int[] m_varSizes;
    private string[] m_varMailBoxes;
    private uint m_dwLastSockError;
    private uint m_dwLastOSError;
    private int m_lNumOfMails;
    private int m_lNumOfRecents;
    private int m_lNumOfUnseen;
    private int m_lNumOfMailBoxes;
    private bool m_bQuickList;
    private bool m_bPumpMessage;
    private bool m_bNumbering;
    private bool m_bSyncStatusResults;
    private bool m_bInitSocket;
    private int m_lSendTimeOut;
    private int m_lReceiveTimeOut;
    private int m_lConnectTimeOut;
    private MailLib.ShowErrorMessageValues m_ShowErrorMessage;
    private MailLib.TraceOptionValues m_TraceOption;
    private MailLib.DocOutTypeValues m_DocOutType;
    private MailLib.SSLTypeValues m_sslType;
    private MailLib.SSLVerifyValues m_sslVerify;
  }

  /// <summary>
  /// POP3 component over a 33768-byte native core. It follows the same shadow-field and offset
  /// pattern as the IMAP4 class, but several status properties read the core directly.
  /// </summary>
  [System.Drawing.ToolboxBitmap(typeof(MailLib.Pop3), "Pop3.bmp")]
  public class Pop3 : System.ComponentModel.Component
  {
    // Methods
    public Pop3(System.ComponentModel.IContainer container)
    {
      this.m_components = null;
      container.Add(this);
      // InitializeComponent must run before internalInit so that m_components exists for Dispose
      // to release.
      this.InitializeComponent();
      this.internalInit();
    }
    
    public Pop3()
    {
      this.InitializeComponent();
      this.internalInit();
    }
    
    public unsafe short Init()
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.Init(pCore);
      return returnValue;
    }
    
    public unsafe short Terminate()
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      // Releases socket state through the native cleanup routine. The core stays allocated until
      // Dispose.
      short returnValue = Module1.CleanupWinsock(pCore);
      return returnValue;
    }
    
    public unsafe short Connect()
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.Connect(pCore);
      return returnValue;
    }
    
    public unsafe short Quit()
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.Quit(pCore);
      return returnValue;
    }
    
    public unsafe short Authenticate()
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.Authenticate(pCore);
      return returnValue;
    }
    
    public unsafe short Noop()
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.Noop(pCore);
      return returnValue;
    }
    
    public unsafe short Reset()
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.Reset(pCore);
      return returnValue;
    }
    
    public unsafe short Delete(short id)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.Delete(pCore, id);
      return returnValue;
    }
    
    /// <summary>
    /// First builds a DataSet shaped by the caller's header names, then passes it by reference to
    /// the native listing, which fills it.
    /// </summary>
    public unsafe short ListMail(out System.Data.DataSet ds, string[] headerItemList)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      ds = null;
      ds = Module1.CreateListDataSet(pCore, ds, ref headerItemList);
      short returnValue = Module1.ListMail(pCore, ref ds);
      return returnValue;
    }
    
    /// <summary>
    /// Starts from a null DataSet and leaves construction of the table entirely to the native
    /// listing.
    /// </summary>
    public unsafe short ListMail(out System.Data.DataSet ds)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      ds = null;
      short returnValue = Module1.ListMail(pCore, ref ds);
      return returnValue;
    }
    
    public unsafe short RetrieveMailBody(short MsgID)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.RetrieveMailBody(pCore, MsgID);
      return returnValue;
    }
    
    public unsafe short RetrieveAsText(short MsgID)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.RetrieveAsText(pCore, MsgID);
      return returnValue;
    }
    
    public unsafe short RetrieveMail(short msgID, out Mail mail)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      mail = null;
      short returnValue = Module1.RetrieveMail(pCore, msgID, ref mail);
      return returnValue;
    }
    
    public unsafe short GetUIDL(short sMsgId, out string uidl)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      uidl = null;
      short returnValue = Module1.GetUIDL(pCore, sMsgId, ref uidl);
      return returnValue;
    }
    
    public unsafe short SaveAttachment(short sMsgId, string FileName)
    {
      Pop3Core* pCore = (Pop3Core*)this.m_pCore;
      short returnValue = Module1.SaveAttachment(pCore, sMsgId, FileName);
      return returnValue;
    }
    
    /// <summary>
    /// Managed children are disposed only on the disposing path, while the native core is freed on
    /// both paths. The null check prevents a double free after ReleaseUnmanaged.
    /// </summary>
    protected override unsafe void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        System.ComponentModel.Container container = this.m_components;
        if (container != null)
        {
          container.Dispose();
        }
      }
      if (this.m_pCore != null)
      {
        // Frees the POP3 core. Its second argument 1 mirrors the IMAP4 destroy call.
        Module1.DeletePop3Core(this.m_pCore, 1U);
        this.m_pCore = null;
      }
      base.Dispose(disposing);
    }
    
    /// <summary>
    /// Defaults cover port 110, single-part messages, MIME marks on, headers excluded, plain
    /// authentication, decoded content and no SSL. As with IMAP4, they are set only in the shadow
    /// fields.
    /// </summary>
    private unsafe void internalInit()
    {
      this.m_sMessageCount = 0;
      this.m_sRemotePort = 110;
      this.m_MessagePartial = MailLib.MessagePartialValues.nmMsgSingle;
      this.m_ShowErrorMessage = MailLib.ShowErrorMessageValues.nmErrorMessageOn;
      this.m_DocOutType = MailLib.DocOutTypeValues.nmDocOutFileName;
      this.m_TraceOption = MailLib.TraceOptionValues.nmTraceOff;
      this.m_bPumpMessage = false;
      this.m_bNumbering = true;
      this.m_bMimeMark = true;
      this.m_bIncludeHeader = false;
      this.m_AuthType = MailLib.PopAuthTypeValues.nmAuthPlain;
      this.m_lSendTimeOut = 0;
      this.m_lReceiveTimeOut = 0;
      this.m_lConnectTimeOut = 0;
      this.m_format = MailLib.ContentFormatValues.nmDecoded;
      this.m_sslType = MailLib.SSLTypeValues.nmNoSSL;
      this.m_bInitSocket = true;
      
      // Same allocation pattern as IMAP4. If the constructor throws, the raw memory is deleted and
      // the exception is rethrown.
      Pop3Core* pMemory = (Pop3Core*)Module1.@new(33768u);
      Pop3Core* pCore;
      try
      {
        pCore = (pMemory != null) ? Module1.ConstructPop3Core(pMemory) : null;
      }
      catch
      {
        Module1.delete(pMemory);
        throw;
      }
      
      this.m_pCore = pCore;
    }
    
    private void InitializeComponent()
    {
      this.m_components = new System.ComponentModel.Container();
    }
    
    public void ReleaseUnmanaged()
    {
      System.GC.SuppressFinalize(this);
      this.Dispose(false);
    }
    
    // Properties
    public unsafe short MessageCount
    {
      // The getter reads offset 44 of the core rather than m_sMessageCount, so counts the native
      // side updates are seen. The setter writes both copies.
      get
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        return *(short*)((byte*)pCore + 44);
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_sMessageCount = value;
        *(short*)((byte*)pCore + 44) = value;
      }
    }
    
    public unsafe string RemoteHost
    {
      get
      {
        return this.m_RemoteHost;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_RemoteHost = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 52));
      }
    }
    
    /// <summary>
    /// Has no shadow field: both accessors go straight to the string slot at offset 48.
    /// </summary>
    public unsafe string DocOutput
    {
      get
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        return Module1.AnsiString(((CString*)((byte*)pCore + 48))->pchData);
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        Module1.AssignText(value, (CString*)((byte*)pCore + 48));
      }
    }
    
    public unsafe short RemotePort
    {
      get
      {
        return this.m_sRemotePort;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        // Here the port is a short at offset 46, not at the start of the core as in the IMAP4
        // layout.
        this.m_sRemotePort = value;
        *(short*)((byte*)pCore + 46) = value;
      }
    }
    
    public unsafe string UserID
    {
      get
      {
        return this.m_UserID;
      }
      // POP3 text slots sit at 48, 52, 56, 60, 64, 68, 72, 76 and 80. Each setter copies its value
      // into one of them with AssignText.
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_UserID = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 56));
      }
    }
    
    public unsafe string Password
    {
      get
      {
        return this.m_Password;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_Password = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 60));
      }
    }
    
    public unsafe string ListMailFormat
    {
      get
      {
        return this.m_ListMailFormat;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_ListMailFormat = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 64));
      }
    }
    
    public unsafe MailLib.DocOutTypeValues DocOutType
    {
      get
      {
        return this.m_DocOutType;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        // Enum settings live near the front of the core: partial mode 16, error display 20, output
        // type 24, trace 28, authentication 32, format 36.
        this.m_DocOutType = value;
        *(int*)((byte*)pCore + 24) = (int)value;
      }
    }
    
    public unsafe string DocOutFilePath
    {
      get
      {
        return this.m_DocOutFilePath;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_DocOutFilePath = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 68));
      }
    }
    
    public unsafe string DocOutFileName
    {
      get
      {
        return this.m_DocOutFileName;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_DocOutFileName = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 72));
      }
    }
    
    public unsafe MailLib.ShowErrorMessageValues ShowErrorMessage
    {
      get
      {
        return this.m_ShowErrorMessage;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_ShowErrorMessage = value;
        *(int*)((byte*)pCore + 20) = (int)value;
      }
    }
    
    public unsafe MailLib.MessagePartialValues MessagePartial
    {
      get
      {
        return this.m_MessagePartial;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_MessagePartial = value;
        *(int*)((byte*)pCore + 16) = (int)value;
      }
    }
    
    public unsafe int SendTimeOut
    {
      get
      {
        return this.m_lSendTimeOut;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        // Timeouts are written at 92, 96 and 100. As with IMAP4, zero is the starting shadow
        // value.
        this.m_lSendTimeOut = value;
        *(int*)((byte*)pCore + 92) = value;
      }
    }
    
    public unsafe int ReceiveTimeOut
    {
      get
      {
        return this.m_lReceiveTimeOut;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_lReceiveTimeOut = value;
        *(int*)((byte*)pCore + 96) = value;
      }
    }
    
    public unsafe int ConnectTimeOut
    {
      get
      {
        return this.m_lConnectTimeOut;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_lConnectTimeOut = value;
        *(int*)((byte*)pCore + 100) = value;
      }
    }
    
    public unsafe int LastSockError
    {
      get
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        // Live reads of the socket error at 8 and the OS error at 12.
        return *(int*)((byte*)pCore + 8);
      }
    }
    
    public unsafe int LastOSError
    {
      get
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        return *(int*)((byte*)pCore + 12);
      }
    }
    
    public unsafe bool IsConnected
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        // Treats the first int of the core as the connection state: any nonzero value counts as
        // connected.
        return *(int*)pCore != 0;
      }
    }
    
    public unsafe string LastErrorText
    {
      get
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        return Module1.AnsiString(((CString*)((byte*)pCore + 76))->pchData);
      }
    }
    
    public unsafe bool PumpMessage
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bPumpMessage;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        // Boolean switches are bytes at 84 to 88: MIME mark 84, pump 85, numbering 86, include
        // header 87, socket init 88.
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_bPumpMessage = value;
        *(bool*)((byte*)pCore + 85) = value;
      }
    }
    
    public unsafe bool Numbering
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bNumbering;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_bNumbering = value;
        *(bool*)((byte*)pCore + 86) = value;
      }
    }
    
    public unsafe MailLib.TraceOptionValues TraceOption
    {
      get
      {
        return this.m_TraceOption;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_TraceOption = value;
        *(int*)((byte*)pCore + 28) = (int)value;
      }
    }
    
    public unsafe string TraceFileName
    {
      get
      {
        return this.m_TraceFileName;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_TraceFileName = value;
        Module1.AssignText(value, (CString*)((byte*)pCore + 80));
      }
    }
    
    public unsafe bool MimeMark
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bMimeMark;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_bMimeMark = value;
        *(bool*)((byte*)pCore + 84) = value;
      }
    }
    
    public unsafe bool IncludeHeader
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bIncludeHeader;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_bIncludeHeader = value;
        *(bool*)((byte*)pCore + 87) = value;
      }
    }
    
    public unsafe MailLib.PopAuthTypeValues AuthType
    {
      get
      {
        return this.m_AuthType;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_AuthType = value;
        *(int*)((byte*)pCore + 32) = (int)value;
      }
    }
    
    public unsafe MailLib.ContentFormatValues Format
    {
      get
      {
        return this.m_format;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_format = value;
        *(int*)((byte*)pCore + 36) = (int)value;
      }
    }
    
    public unsafe bool InitSocket
    {
      [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      get
      {
        return this.m_bInitSocket;
      }
      [param: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_bInitSocket = value;
        *(bool*)((byte*)pCore + 88) = value;
      }
    }
    
    public unsafe MailLib.SSLTypeValues SSLType
    {
      get
      {
        return this.m_sslType;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        // SSL settings near the end of the 33768-byte block: type at 33248, verify at 33252.
        this.m_sslType = value;
        *(int*)((byte*)pCore + 33248) = (int)value;
      }
    }
    
    public unsafe MailLib.SSLVerifyValues SSLVerify
    {
      get
      {
        return this.m_sslVerify;
      }
      set
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        this.m_sslVerify = value;
        *(int*)((byte*)pCore + 33252) = (int)value;
      }
    }
    
    public unsafe string LastSSLError
    {
      get
      {
        Pop3Core* pCore = (Pop3Core*)this.m_pCore;
        // Builds the managed string from the bytes at 33256 up to the first zero byte.
        return new string((sbyte*)((byte*)pCore + 33256));
      }
    }
    
    // Fields
    private System.ComponentModel.Container m_components;
    
    /// <summary>
    /// Owned pointer to the POP3 core. Dispose clears it, and the null check there guards against a
    /// second free.
    /// </summary>
    private unsafe Pop3Core* m_pCore;
    
    private MailLib.MessagePartialValues m_MessagePartial;
    private MailLib.ShowErrorMessageValues m_ShowErrorMessage;
    private MailLib.DocOutTypeValues m_DocOutType;
    private MailLib.TraceOptionValues m_TraceOption;
    private MailLib.PopAuthTypeValues m_AuthType;
    private MailLib.ContentFormatValues m_format;
    private MailLib.SSLTypeValues m_sslType;
    private MailLib.SSLVerifyValues m_sslVerify;
    private short m_sMessageCount;
    private short m_sRemotePort;
    private string m_RemoteHost;
    private string m_UserID;
    private string m_Password;
    private string m_ListMailFormat;
    private string m_DocOutFilePath;
    private string m_DocOutFileName;
    private string m_LastErrorText;
    private string m_TraceFileName;
    private bool m_bInitSocket;
    private bool m_bMimeMark;
    private bool m_bPumpMessage;
    private bool m_bNumbering;
    private bool m_bIncludeHeader;
    private int m_lSendTimeOut;
    private int m_lReceiveTimeOut;
    private int m_lConnectTimeOut;
  }

  /// <summary>
  /// The enums below are written into the cores as 32-bit ints by the property setters.
  /// </summary>
  public enum BodyContentTypeValues
  {
    nmPlain = 0,
    nmHtml = 1,
  }

  public enum ContentFormatValues
  {
    nmDecoded = 0,
    nmRaw = 1,
  }

  public enum ContentTransferEncodingValues
  {
    nmCTEBase64 = 0,
    nmCTEQP = 1,
  }

  /// <summary>
  /// nmNotifyBoth is 3, which equals nmNotifySuccess | nmNotifyFail (1 | 2).
  /// </summary>
  public enum DeliveryStatusNotifyValues
  {
    nmNoNotify = 0,
    nmNotifySuccess = 1,
    nmNotifyFail = 2,
    nmNotifyBoth = 3,
  }

  public enum DocInTypeValues
  {
    nmDocInProperty = 0,
    nmDocInFileName = 1,
  }

  public enum DocOutTypeValues
  {
    nmDocOutProperty = 0,
    nmDocOutFileName = 1,
  }

  public enum FnEncodingValues
  {
    nmTradEncode = 0,
    nmBase64Encode = 1,
  }

  public enum HankakuKanaConversionValues
  {
    nmKanaConv = 0,
    nmKanaNoConv = 1,
  }

  /// <summary>
  /// Values are distinct powers of two, so they combine with |. For example nmSeen | nmFlagged is
  /// 18. Without [Flags], ToString on such a combination prints the number.
  /// </summary>
  public enum ImapFlagsValues
  {
    nmNone = 0,
    nmAnswered = 1,
    nmFlagged = 2,
    nmDraft = 4,
    nmDeleted = 8,
    nmSeen = 16,
  }

  public enum MessagePartialValues
  {
    nmMsgSingle = 0,
    nmMsgPartial = 1,
  }

  public enum NotifyTypeValues
  {
    nmNotifyHeader = 0,
    nmNotifyFull = 1,
  }

  public enum PopAuthTypeValues
  {
    nmAuthPlain = 0,
    nmAuthApop = 1,
  }

  /// <summary>
  /// nmNoSSL is -1 so that 0 and up can name protocol choices. It is the default that internalInit
  /// sets.
  /// </summary>
  public enum SSLTypeValues
  {
    nmNoSSL = -1,
    nmSSLv23 = 0,
    nmTLSv1 = 1,
    nmSSLv3 = 2,
    nmSSLv2 = 3,
  }

  public enum SSLVerifyValues
  {
    nmNoVeryfy = 0,
    nmVerify = 1,
  }

  public enum ShowErrorMessageValues
  {
    nmErrorMessageOff = 0,
    nmErrorMessageOn = 1,
  }
}

namespace std
{
  /// <summary>
  /// Value types marked as native classes. Their special-name assignment methods define what
  /// copying one block into another does.
  /// </summary>
  [System.Runtime.CompilerServices.NativeCppClass]
  [Microsoft.VisualC.DebugInfoInPDB]
  [Microsoft.VisualC.MiscellaneousBits(64)]
  internal struct AssignableBlock
  {
    // Methods
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void AssignFrom(AssignableBlock* target, AssignableBlock* source)
    {
      // Delegates the copy of one block onto another to Module1.AssignBlock.
      Module1.AssignBlock(target, source);
    }
  }

  /// <summary>
  /// Its assignment is empty, so assigning one of these blocks changes nothing in the target.
  /// </summary>
  [System.Runtime.CompilerServices.NativeCppClass]
  [Microsoft.VisualC.DebugInfoInPDB]
  [Microsoft.VisualC.MiscellaneousBits(64)]
  internal struct EmptyBlockA
  {
    // Methods
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void AssignNoOp(EmptyBlockA* target, EmptyBlockA* source)
    {
    }
  }

  /// <summary>
  /// Same empty assignment as EmptyBlockA, for a separate block type.
  /// </summary>
  [System.Runtime.CompilerServices.NativeCppClass]
  [Microsoft.VisualC.DebugInfoInPDB]
  [Microsoft.VisualC.MiscellaneousBits(64)]
  internal struct EmptyBlockB
  {
    // Methods
    [System.Runtime.CompilerServices.SpecialName]
    public static unsafe void AssignNoOp(EmptyBlockB* target, EmptyBlockB* source)
    {
    }
  }
}
