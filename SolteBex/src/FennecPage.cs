/*
 * Holds one native engine that is built from a page's bytes and draws into bitmaps. Resize, Find,
 * Draw, Input and FocusNode act on that handle. Input and FocusNode then drain the engine's queued
 * effects as a JSON list through Effects. Every method checks Open first, so after a failed
 * creation or after Dispose each method returns an empty result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Syteto.Pat;

namespace SolteBex
{
    /// <summary>One open fp:// page inside fennec.dll, drawn by its engine into a <c>Bitmap</c>.</summary>
    internal sealed class FennecPage : IDisposable
    {
        private const string Dll = "fennec.dll";

        /// <summary>
        /// Zero means there is no engine. It is set once by the constructor and cleared by Dispose.
        /// </summary>
        private IntPtr engine;

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_engine_new(byte[] page, UIntPtr len, uint theme, float scale);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fennec_engine_free(IntPtr e);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern void fennec_engine_resize(IntPtr e, uint w, uint h);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint fennec_engine_handle(IntPtr e, ref FennecInput input);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_engine_take_effects(IntPtr e, out UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fennec_engine_draw(IntPtr e, IntPtr pixels, uint w, uint h, uint stride, uint format);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern uint fennec_engine_find(IntPtr e, byte[] text, UIntPtr len, int step, out uint count);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr fennec_engine_semantics(IntPtr e, out UIntPtr len);
        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        private static extern int fennec_engine_focus(IntPtr e, uint id);

        public bool Open { get { return engine != IntPtr.Zero; } }

        public FennecPage(byte[] light, float scale)
        {
            // light.Length is read directly, so a null page throws here. If the engine comes back
            // as zero, the page stays closed.
            engine = fennec_engine_new(light, new UIntPtr((uint)light.Length), 1u, scale);
        }

        public void Resize(int width, int height)
        {
            // Each size is raised to at least 1, so a zero or negative width or height reaches the
            // engine as 1.
            if (Open) fennec_engine_resize(engine, (uint)Math.Max(1, width), (uint)Math.Max(1, height));
        }

        /// <summary>Find text on the page: the engine's answer and the number of matches.</summary>
        public (int At, int Count) Find(string text, int step)
        {
            if (!Open) return (0, 0);
            byte[] b = Encoding.UTF8.GetBytes(text ?? "");
            // Empty text is sent as a null pointer with length 0. Both the position and the count
            // are cast to int as they are.
            int at = (int)fennec_engine_find(engine, b.Length == 0 ? null : b, new UIntPtr((uint)b.Length), step, out uint count);
            return (at, (int)count);
        }

        /// <summary>The page's semantics nodes, as the engine lists them.</summary>
        public List<Dictionary<string, object>> Semantics()
        {
            if (!Open) return new List<Dictionary<string, object>>();
            // The JSON is read by the length the engine gives, not up to a zero byte.
            IntPtr p = fennec_engine_semantics(engine, out UIntPtr len);
            try
            {
                string json = Fennec.Utf8(p, (int)len.ToUInt32());
                var nodes = json == null ? null : Json.Parse(json) as List<object>;
                // A list of objects is kept as is. Anything else, or JSON that fails to parse,
                // gives an empty list, and entries that aren't objects are dropped.
                return (nodes == null ? null : nodes.OfType<Dictionary<string, object>>().ToList())
                    ?? new List<Dictionary<string, object>>();
            }
            catch (FormatException) { return new List<Dictionary<string, object>>(); }
        }

        /// <summary>Put keyboard focus on the node with this id; returns the effects it left.</summary>
        public List<Dictionary<string, object>> FocusNode(uint id)
        {
            // The focus result is ignored, and the effects are drained either way.
            if (Open) fennec_engine_focus(engine, id);
            return Effects();
        }

        public List<Dictionary<string, object>> Effects()
        {
            if (!Open) return new List<Dictionary<string, object>>();
            // Taking the effects empties the engine's queue, so each call returns only what was
            // left since the last take.
            IntPtr p = fennec_engine_take_effects(engine, out UIntPtr len);
            try
            {
                string json = Fennec.Utf8(p, (int)len.ToUInt32());
                var list = json == null ? null : Json.Parse(json) as List<object>;
                return (list == null ? null : list.OfType<Dictionary<string, object>>().ToList()) ?? new List<Dictionary<string, object>>();
            }
            catch (FormatException) { return new List<Dictionary<string, object>>(); }
        }

        /// <summary>Feed one input event to the engine; returns the effects it left.</summary>
        public List<Dictionary<string, object>> Input(uint kind, float x = 0, float y = 0, float dy = 0, uint key = 0,
                                                      uint mods = 0, string text = null, ulong timeMs = 0,
                                                      uint id = 0, uint status = 0)
        {
            if (!Open) return new List<Dictionary<string, object>>();
            byte[] data = text == null ? null : Encoding.UTF8.GetBytes(text);
            // The text is pinned so the engine can read it through a raw pointer. The pin is freed
            // in finally once the handle call returns.
            GCHandle pin = data == null ? default(GCHandle) : GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // The caret fields are always -1 here, and text is passed only as a pointer and a
                // byte length.
                FennecInput input = new FennecInput
                {
                    Kind = kind, X = x, Y = y, Dy = dy, Key = key, Mods = mods, CaretStart = -1, CaretEnd = -1, TimeMs = timeMs,
                    Id = id, Status = status,
                    Text = data == null ? IntPtr.Zero : pin.AddrOfPinnedObject(),
                    TextLen = new UIntPtr((uint)(data == null ? 0 : data.Length))
                };
                fennec_engine_handle(engine, ref input);
            }
            finally { if (data != null) pin.Free(); }
            // Drained after the event, so the result holds this event's effects plus any that were
            // never taken before.
            return Effects();
        }

        /// <summary>Paint into a 32bpp premultiplied <c>Bitmap</c>. True when something was drawn.</summary>
        public bool Draw(Bitmap b)
        {
            if (!Open) return false;
            // The whole bitmap is locked for writing as premultiplied 32-bit pixels. The stride is
            // passed as well, so the engine can handle padded rows.
            BitmapData d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly,
                                      PixelFormat.Format32bppPArgb);
            // The engine returns 0 on success, and the bits are unlocked in finally even if the
            // call throws.
            try { return fennec_engine_draw(engine, d.Scan0, (uint)b.Width, (uint)b.Height, (uint)d.Stride, 1u) == 0; }
            finally { b.UnlockBits(d); }
        }

        public void Dispose()
        {
            // The handle is zeroed afterwards, so a second Dispose finds it closed and does
            // nothing.
            if (Open) fennec_engine_free(engine);
            engine = IntPtr.Zero;
        }
    }
}
