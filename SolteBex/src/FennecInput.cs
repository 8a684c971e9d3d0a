using System;
using System.Runtime.InteropServices;

namespace SolteBex
{
    /// <summary>One input event for fennec_engine_handle, laid out as the engine reads it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FennecInput
    {
        public uint Kind;
        public float X, Y, Dy;
        public uint Key, Mods;
        public int CaretStart, CaretEnd;
        public ulong TimeMs;
        public uint Id, Status;
        /// <summary>UTF-8 bytes, pinned by the caller for the call; zero when there is no text.</summary>
        public IntPtr Text;
        public UIntPtr TextLen;
    }
}
