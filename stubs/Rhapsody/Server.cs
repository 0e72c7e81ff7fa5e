// Stand-in for Rhapsody's executable as a COM server: each instance registers itself in the Running
// Object Table as it starts, under RHAPSODY2.<version>:<process>[:x64], and revokes the entry when
// it closes; the class objects of Rhapsody2.Application (32- and 64-bit) start a new instance when
// COM activates the class.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using StandIns;

namespace RhapsodyStandIn
{
    public static class Server
    {
        public const string ProgId = "Rhapsody2.Application";
        public const string DefaultVersion = "9.0.2.0";
        private static readonly Guid Clsid = new Guid("7D2F6A41-35C8-4B0B-9E2A-0F4C6B1D8E11");
        private const int ROTFLAGS_REGISTRATIONKEEPSALIVE = 1;
        private const int CLSCTX_LOCAL_SERVER = 0x4;
        private const int CLSCTX_ACTIVATE_32_BIT_SERVER = 0x40000;
        private const int CLSCTX_ACTIVATE_64_BIT_SERVER = 0x80000;
        private const int REGCLS_MULTIPLEUSE = 1;
        private static readonly List<Application> running = new List<Application>();
        private static readonly List<ClassFactory> factories = new List<ClassFactory>();

        [DllImport("ole32.dll")]
        private static extern int GetRunningObjectTable(int reserved, out IRunningObjectTable table);

        [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
        private static extern int CreateItemMoniker(string delimiter, string item, out IMoniker moniker);

        [DllImport("ole32.dll")]
        private static extern int CoRegisterClassObject(ref Guid clsid, [MarshalAs(UnmanagedType.IUnknown)] object factory, int context, int flags, out int cookie);

        /// <summary>The instances running, the latest last.</summary>
        public static Application[] Running
        {
            get { lock (running) return running.ToArray(); }
        }

        /// <summary>Starts an instance, as its user starts Rhapsody.</summary>
        public static Application Start(string language = "C++", bool x64 = false, string version = DefaultVersion, bool allowConnection = true)
        {
            var app = new Application(language, x64, version) { AllowConnection = allowConnection };
            Marshal.ThrowExceptionForHR(GetRunningObjectTable(0, out IRunningObjectTable table));
            Marshal.ThrowExceptionForHR(CreateItemMoniker(string.Empty, app.Id, out IMoniker moniker));
            int cookie = table.Register(ROTFLAGS_REGISTRATIONKEEPSALIVE, Dispatcher.For(app), moniker);
            app.Closed += () =>
            {
                table.Revoke(cookie);
                lock (running)
                    running.Remove(app);
            };
            lock (running)
                running.Add(app);
            return app;
        }

        /// <summary>Registers Rhapsody2.Application and its class objects, as installing Rhapsody does.</summary>
        public static void Register()
        {
            ComRuntime.RegisterProgId(ProgId, Clsid);
            foreach (bool x64 in new[] { false, true })
            {
                var factory = new ClassFactory(x64);
                factories.Add(factory);
                Guid clsid = Clsid;
                Marshal.ThrowExceptionForHR(CoRegisterClassObject(ref clsid, factory,
                    CLSCTX_LOCAL_SERVER | (x64 ? CLSCTX_ACTIVATE_64_BIT_SERVER : CLSCTX_ACTIVATE_32_BIT_SERVER), REGCLS_MULTIPLEUSE, out int cookie));
            }
        }

        [ComVisible(true)]
        [Guid("00000001-0000-0000-C000-000000000046")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IClassFactory
        {
            void CreateInstance([MarshalAs(UnmanagedType.IUnknown)] object outer, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object instance);
            void LockServer(bool lockServer);
        }

        [ComVisible(true)]
        public class ClassFactory : IClassFactory
        {
            private readonly bool x64;

            public ClassFactory(bool x64)
            {
                this.x64 = x64;
            }

            /// <summary>
            /// The outer object and the interface id are ignored: each call starts a new instance
            /// and returns Dispatcher.For of it, unlike a COM class factory, which refuses
            /// aggregation with CLASS_E_NOAGGREGATION and an interface it lacks with E_NOINTERFACE.
            /// </summary>
            public void CreateInstance(object outer, ref Guid iid, out object instance) => instance = Dispatcher.For(Start(x64: x64));

            /// <summary>
            /// Empty in this stub, so locking has no effect, unlike COM, where LockServer(true)
            /// keeps the server loaded until it is unlocked.
            /// </summary>
            public void LockServer(bool lockServer)
            {
            }
        }
    }
}
