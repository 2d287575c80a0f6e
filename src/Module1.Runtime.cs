// C++/CLI runtime plumbing: GC handle slots, the at-exit lists and method-token resolution.
internal partial class Module1 {

    /// <summary>
    /// Allocates a GCHandle with no target and stores its value in the slot as a 32-bit int. The
    /// handle stays allocated until FreeHandle is called on the same slot; SetHandleTarget and
    /// GetHandleTarget read it back from there.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe HandleSlot* AllocHandle(HandleSlot* slot) {
        System.IntPtr handle = (System.IntPtr)System.Runtime.InteropServices.GCHandle.Alloc(null);
        *(int*)slot = (int)handle;
        return slot;
    }
    
    /// <summary>
    /// Rebuilds the GCHandle from the int stored by AllocHandle and frees it. It then zeroes the
    /// slot so the slot no longer names a handle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe void FreeHandle(HandleSlot* slot) {
        System.IntPtr handle = new System.IntPtr(*(int*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        gcHandle.Free();
        *(int*)slot = 0;
    }
    
    /// <summary>
    /// Points the slot's existing handle at the string and returns the same slot. The slot must
    /// already hold a handle from AllocHandle.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe HandleSlot* SetHandleTarget(HandleSlot* slot, string target) {
        System.IntPtr handle = new System.IntPtr(*(int*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        gcHandle.Target = target;
        return slot;
    }
    
    /// <summary>
    /// Returns the handle's target cast to string. A target of any other type makes the cast throw.
    /// </summary>
    internal static unsafe string GetHandleTarget(HandleSlot* slot) {
        System.IntPtr handle = new System.IntPtr(*(int*)slot);
        System.Runtime.InteropServices.GCHandle gcHandle = (System.Runtime.InteropServices.GCHandle)handle;
        return (string)gcHandle.Target;
    }
    
    /// <summary>
    /// Registers ExitHandler on the app-domain at-exit list.
    /// </summary>
    internal static unsafe void RegisterAtExit() {
        _atexit_m_appdomain(&ExitHandler);
    }

    /// <summary>
    /// Initializes the at-exit state only when it is not already initialized. It returns the state
    /// as checked afterwards, so a failed initialization gives false.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool EnsureAtExitReady() {
        if (!IsAtExitInitialized()) {
            InitializeAtExit();
        }
        return IsAtExitInitialized();
    }

    /// <summary>
    /// Allocates 128 unmanaged bytes, which hold 32 four-byte entries. Begin and end both start at
    /// the list's head, which means an empty list, and begin is stored encoded. The method returns
    /// 1 only when the at-exit state is ready.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe int _initatexit_m() {
        int result = 0;
        if (EnsureAtExitReady()) {
            System.IntPtr list = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)_encode_pointer(list.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32;
            result = 1;
        }
        return result;
    }
    /// <summary>
    /// Builds the same 32-entry list for the app domain. Unlike _initatexit_m, it returns 1 even
    /// when the at-exit state is not ready.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe int _initatexit_app_domain() {
        if (EnsureAtExitReady()) {
            System.IntPtr list = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer(list.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    /// <summary>
    /// Zeroes the cell before AllocHandleValue runs, so the cell holds no earlier handle value at
    /// that point.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe void SetHandleValue(HandleCell* cell, object value) {
        *(int*)cell = 0;
        AllocHandleValue(cell, value);
    }
    /// <summary>
    /// A zero cell gives default(ValueType), which is null. Otherwise the stored int is turned back
    /// into a GCHandle and its target is returned.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe System.ValueType GetHandleValue(HandleCell* cell) {
        uint handle = (uint)*(int*)cell;
        if (handle != 0u) {
            return (System.ValueType)System.Runtime.InteropServices.GCHandle.FromIntPtr(new System.IntPtr(handle)).Target;
        }
        return default(System.ValueType);
    }
    
    /// <summary>
    /// Takes the handle of the module that contains ThisModule; ResolveFunctionPointer resolves
    /// method tokens against this module.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static System.ModuleHandle GetThisModuleHandle() {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }
    
    /// <summary>
    /// Treats the incoming pointer value as a metadata method token for this module. It resolves
    /// the token to a method handle and returns that method's native entry point.
    /// </summary>
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken) {
        System.IntPtr pointer;
        System.RuntimeMethodHandle method;
        System.ModuleHandle module = GetThisModuleHandle();
        method = module.ResolveMethodHandle((int)methodToken);
        pointer = method.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
