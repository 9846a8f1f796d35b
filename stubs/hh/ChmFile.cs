// Stand-in for hh.exe, the Windows help viewer: reads a compiled help file (.chm) through CHMLib
// (libchm.so.1, Debian package libchm1).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace HelpViewer
{
    sealed class ChmFile : IDisposable
    {
        const string Lib = "libchm.so.1";
        const int EnumerateNormal = 1, EnumerateFiles = 8, EnumeratorContinue = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct UnitInfo
        {
            public ulong Start;
            public ulong Length;
            public int Space;
            public int Flags;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 513)]
            public byte[] Path;
        }

        delegate int Enumerator(IntPtr file, IntPtr unit, IntPtr context);

        [DllImport(Lib)] static extern IntPtr chm_open(string filename);
        [DllImport(Lib)] static extern void chm_close(IntPtr file);
        [DllImport(Lib)] static extern int chm_resolve_object(IntPtr file, string path, ref UnitInfo unit);
        [DllImport(Lib)] static extern long chm_retrieve_object(IntPtr file, ref UnitInfo unit, byte[] buffer, ulong address, long length);
        [DllImport(Lib)] static extern int chm_enumerate(IntPtr file, int what, Enumerator enumerator, IntPtr context);

        IntPtr _file;

        public ChmFile(string path)
        {
            _file = chm_open(path);
            if (_file == IntPtr.Zero)
                throw new IOException("Cannot open the help file " + path);
        }

        /// <summary>The file's bytes, or null when the help file has no such file.</summary>
        public byte[] Read(string path)
        {
            var unit = new UnitInfo { Path = new byte[513] };
            if (chm_resolve_object(_file, path, ref unit) != 0)
                return null;
            var data = new byte[unit.Length];
            long read = chm_retrieve_object(_file, ref unit, data, 0, data.Length);
            if (read != data.Length)
                throw new IOException("Cannot read " + path);
            return data;
        }

        /// <summary>The paths of the HTML pages in the help file.</summary>
        public List<string> Pages()
        {
            var pages = new List<string>();
            Enumerator collect = (file, unit, context) =>
            {
                var info = (UnitInfo)Marshal.PtrToStructure(unit, typeof(UnitInfo));
                string path = Encoding.UTF8.GetString(info.Path, 0, Array.IndexOf(info.Path, (byte)0));
                if (path.EndsWith(".htm", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                    pages.Add(path);
                return EnumeratorContinue;
            };
            chm_enumerate(_file, EnumerateNormal | EnumerateFiles, collect, IntPtr.Zero);
            GC.KeepAlive(collect);
            pages.Sort(StringComparer.OrdinalIgnoreCase);
            return pages;
        }

        /// <summary>
        /// The entries of /#SYSTEM (code 2 = default topic, 3 = title), each a zero-ended text.
        /// </summary>
        public string SystemEntry(int code)
        {
            byte[] system = Read("/#SYSTEM");
            if (system == null) return null;
            for (int i = 4; i + 4 <= system.Length;)
            {
                int entryCode = BitConverter.ToUInt16(system, i);
                int length = BitConverter.ToUInt16(system, i + 2);
                if (entryCode == code && i + 4 + length <= system.Length)
                    return Encoding.UTF8.GetString(system, i + 4, length).TrimEnd('\0');
                i += 4 + length;
            }
            return null;
        }

        public void Dispose()
        {
            if (_file != IntPtr.Zero)
                chm_close(_file);
            _file = IntPtr.Zero;
        }
    }
}
