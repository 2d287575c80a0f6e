// C++/CLI runtime plumbing: GC handle slots, the at-exit lists and method-token resolution.
internal partial class Module1 {

    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe HandleSlot* AllocHandle(HandleSlot* b) {
        System.IntPtr m = ((System.IntPtr)(System.Runtime.InteropServices.GCHandle.Alloc(null)));
        *((int*)(b)) = ((int)(m.ToPointer()));
        return b;
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe void FreeHandle(HandleSlot* b) {
        System.IntPtr m = new System.IntPtr(*((int*)(b)));
        System.Runtime.InteropServices.GCHandle n = ((System.Runtime.InteropServices.GCHandle)(m));
        n.Free();
        *((int*)(b)) = 0;
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe HandleSlot* SetHandleTarget(HandleSlot* b, string t) {
        System.IntPtr m = new System.IntPtr(*((int*)(b)));
        System.Runtime.InteropServices.GCHandle n = ((System.Runtime.InteropServices.GCHandle)(m));
        n.Target = t;
        return b;
    }
    
    internal static unsafe string GetHandleTarget(HandleSlot* b) {
        System.IntPtr m = new System.IntPtr(*((int*)(b)));
        System.Runtime.InteropServices.GCHandle n = ((System.Runtime.InteropServices.GCHandle)(m));
        return ((string)(n.Target));
    }
    
    internal static unsafe void RegisterAtExit() {
        _atexit_m_appdomain(&ExitHandler);
    }

    [System.Diagnostics.DebuggerStepThrough()]
    [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)]
    internal static bool EnsureAtExitReady() {
        if (!IsAtExitInitialized()) {
            InitializeAtExit();
        }
        return IsAtExitInitialized();
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe int _initatexit_m() {
        bool n = true;
        int m = 0;
        if ((EnsureAtExitReady() == n)) {
            System.IntPtr b = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)_encode_pointer(b.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32;
            m = 1;
        }
        return m;
    }
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe int _initatexit_app_domain() {
        bool m = true;
        if ((EnsureAtExitReady() == m)) {
            System.IntPtr b = System.Runtime.InteropServices.Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = ((delegate*<void>*)(_encode_pointer(b.ToPointer())));
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32;
        }
        return 1;
    }

    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe void SetHandleValue(HandleCell* b, object value) {
        *((int*)(b)) = 0;
        AllocHandleValue(b, value);
    }
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe System.ValueType GetHandleValue(HandleCell* b) {
        uint m = ((uint)(*((int*)(b))));
        if ((m != 0u)) {
            System.IntPtr n = new System.IntPtr(m);
            return ((System.ValueType)(System.Runtime.InteropServices.GCHandle.FromIntPtr(n).Target));
        }
        return default(System.ValueType);
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    internal static System.ModuleHandle GetThisModuleHandle() {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }
    
    [System.Diagnostics.DebuggerStepThrough()]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken) {
        System.IntPtr b;
        System.RuntimeMethodHandle m;
        System.ModuleHandle n = GetThisModuleHandle();
        m = n.ResolveMethodHandle(((int)(methodToken)));
        b = m.GetFunctionPointer();
        return ((delegate*<void*>)(b.ToPointer()));
    }
}
