using rhapsody2;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// The COM runtime calls that find running Rhapsody instances in the Running Object Table and
    /// start new ones.
    /// </summary>
    static class NativeMethods
    {
        private const int S_OK = 0;
        private const int CLSCTX_LOCAL_SERVER = 0x4;
        private const int CLSCTX_ACTIVATE_32_BIT_SERVER = 0x40000;
        private const int CLSCTX_ACTIVATE_64_BIT_SERVER = 0x80000;
        private static readonly Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable prot);

        [DllImport("ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CLSIDFromProgID(string lpszProgID, out Guid pclsid);

        [DllImport("ole32.dll")]
        private static extern int CoCreateInstance(ref Guid rclsid, IntPtr pUnkOuter, int dwClsContext, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

        /// <summary>
        /// Lists the registered objects whose display name passes nameFilter and which are
        /// applications accepted by validator, each with its display name. An entry revoked while
        /// the table is read is skipped.
        /// </summary>
        internal static IEnumerable<KeyValuePair<IRPApplication, string>> GetRunningObjectsByDisplayName(Func<string, bool> nameFilter, Func<IRPApplication, bool> validator)
        {
            var result = new List<KeyValuePair<IRPApplication, string>>();
            Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out IRunningObjectTable table));
            Marshal.ThrowExceptionForHR(CreateBindCtx(0, out IBindCtx context));
            table.EnumRunning(out IEnumMoniker monikers);
            var moniker = new IMoniker[1];
            while (monikers.Next(1, moniker, IntPtr.Zero) == S_OK)
            {
                try
                {
                    moniker[0].GetDisplayName(context, null, out string name);
                    if (nameFilter(name) && table.GetObject(moniker[0], out object runningObject) == S_OK
                        && runningObject is IRPApplication app && validator(app))
                    {
                        result.Add(new KeyValuePair<IRPApplication, string>(app, name));
                    }
                }
                catch (COMException)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Starts a new application through COM activation of its ProgID, as a 64-bit or a
        /// 32-bit server.
        /// </summary>
        internal static IRPApplication CreateApplication(string progId, bool x64)
        {
            Marshal.ThrowExceptionForHR(CLSIDFromProgID(progId, out Guid clsid));
            Guid iid = IID_IUnknown;
            int context = CLSCTX_LOCAL_SERVER | (x64 ? CLSCTX_ACTIVATE_64_BIT_SERVER : CLSCTX_ACTIVATE_32_BIT_SERVER);
            Marshal.ThrowExceptionForHR(CoCreateInstance(ref clsid, IntPtr.Zero, context, ref iid, out object application));
            return (IRPApplication)application;
        }
    }
}
