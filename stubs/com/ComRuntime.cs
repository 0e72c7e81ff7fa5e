// Stand-in for Windows' COM runtime, its managed side: the Running Object Table. Under Mono a native
// enumerator of the table cannot hand its monikers back to managed code, so the table is this
// managed object; the native library (comstub.c, mapped in for ole32.dll and user32.dll) gives it
// out, and makes the item monikers that name its entries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace StandIns
{
    /// <summary>
    /// grfFlags is ignored and each call adds an entry with a new cookie. The Windows table reads
    /// the flags, for one to learn whether the registration keeps the object alive.
    /// </summary>
    public static class ComRuntime
    {
        private const string Library = "comstub";
        private delegate void OutputFunction([MarshalAs(UnmanagedType.LPStr)] string text);
        private static OutputFunction output;

        [DllImport(Library)]
        private static extern void StubSetOutput(OutputFunction output);

        [DllImport(Library)]
        private static extern void StubSetRunningObjectTable([MarshalAs(UnmanagedType.Interface)] IRunningObjectTable table);

        [DllImport(Library, CharSet = CharSet.Unicode)]
        private static extern void StubRegisterProgID(string progId, ref Guid clsid);

        /// <summary>Starts the runtime with an empty table; what it does is told to output.</summary>
        public static void Start(TextWriter writer)
        {
            output = writer.WriteLine;
            StubSetOutput(output);
            StubSetRunningObjectTable(new RunningObjectTable());
        }

        /// <summary>Registers the ProgID of a class, as installing its server writes it to the registry.</summary>
        public static void RegisterProgId(string progId, Guid clsid) => StubRegisterProgID(progId, ref clsid);
    }

    public class RunningObjectTable : IRunningObjectTable
    {
        private const int S_OK = 0;
        private const int S_FALSE = 1;
        private const int MK_E_UNAVAILABLE = unchecked((int)0x800401E3);

        private class Entry
        {
            public int Cookie;
            public IMoniker Moniker;
            public string Name;
            public object Value;
        }

        private readonly List<Entry> entries = new List<Entry>();
        private int lastCookie;

        private static string NameOf(IMoniker moniker)
        {
            moniker.GetDisplayName(null, null, out string name);
            return name;
        }

        private Entry Find(IMoniker moniker)
        {
            string name = NameOf(moniker);
            lock (entries)
                return entries.FirstOrDefault(x => x.Name == name);
        }

        public int Register(int grfFlags, object punkObject, IMoniker pmkObjectName)
        {
            lock (entries)
            {
                entries.Add(new Entry { Cookie = ++lastCookie, Moniker = pmkObjectName, Name = NameOf(pmkObjectName), Value = punkObject });
                return lastCookie;
            }
        }

        public void Revoke(int dwRegister)
        {
            lock (entries)
                entries.RemoveAll(x => x.Cookie == dwRegister);
        }

        public int IsRunning(IMoniker pmkObjectName) => Find(pmkObjectName) != null ? S_OK : S_FALSE;

        public int GetObject(IMoniker pmkObjectName, out object ppunkObject)
        {
            ppunkObject = Find(pmkObjectName)?.Value;
            return ppunkObject != null ? S_OK : MK_E_UNAVAILABLE;
        }

        /// <summary>
        /// This stub drops the time. Windows records it for the registration so that
        /// GetTimeOfLastChange can return it.
        /// </summary>
        public void NoteChangeTime(int dwRegister, ref System.Runtime.InteropServices.ComTypes.FILETIME pfiletime)
        {
        }

        /// <summary>
        /// Always MK_E_UNAVAILABLE in this stub, where Windows returns the last noted time of a
        /// running object.
        /// </summary>
        public int GetTimeOfLastChange(IMoniker pmkObjectName, out System.Runtime.InteropServices.ComTypes.FILETIME pfiletime)
        {
            pfiletime = default(System.Runtime.InteropServices.ComTypes.FILETIME);
            return MK_E_UNAVAILABLE;
        }

        public void EnumRunning(out IEnumMoniker ppenumMoniker)
        {
            lock (entries)
                ppenumMoniker = new MonikerEnumerator(entries.Select(x => x.Moniker).ToArray(), 0);
        }
    }

    internal class MonikerEnumerator : IEnumMoniker
    {
        private readonly IMoniker[] monikers;
        private int position;

        public MonikerEnumerator(IMoniker[] monikers, int position)
        {
            this.monikers = monikers;
            this.position = position;
        }

        public int Next(int celt, IMoniker[] rgelt, IntPtr pceltFetched)
        {
            int fetched = 0;
            while (fetched < celt && position < monikers.Length)
                rgelt[fetched++] = monikers[position++];
            if (pceltFetched != IntPtr.Zero)
                Marshal.WriteInt32(pceltFetched, fetched);
            return fetched == celt ? 0 : 1;
        }

        public int Skip(int celt)
        {
            position = Math.Min(position + celt, monikers.Length);
            return position < monikers.Length ? 0 : 1;
        }

        public void Reset() => position = 0;

        public void Clone(out IEnumMoniker ppenum) => ppenum = new MonikerEnumerator(monikers, position);
    }
}
