// A plain stand-in for the part of Windows COM that Office's host relies on, which Mono doesn't have:
// a running-object table (Marshal.GetActiveObject), ProgID/CLSID lookup (Type.GetTypeFromProgID,
// Type/Marshal.GetTypeFromCLSID) and Marshal.(Final)ReleaseComObject accepting the stand-in objects.
// It is not COM: Harmony prefixes on those mscorlib methods answer for the stand-in applications.
// Also Windows' rule that a message box whose owner handle is 0 (the stand-in applications' HWND) has no
// owner, as MessageBox(NULL, ...) does; Mono's MessageBox throws a NullReferenceException for it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;

namespace OfficeStandIn
{
    public static class ComShim
    {
        static readonly object Gate = new object();
        static readonly Dictionary<string, object> Running = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        static bool _patched;

        // ProgID -> stand-in Application type name, and CLSID -> ProgID.
        static readonly Dictionary<string, string> TypeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Excel.Application"] = "Microsoft.Office.Interop.Excel.Application",
            ["PowerPoint.Application"] = "Microsoft.Office.Interop.PowerPoint.Application",
            ["Word.Application"] = "Microsoft.Office.Interop.Word.Application",
        };
        static readonly Dictionary<Guid, string> ProgIds = new Dictionary<Guid, string>
        {
            [new Guid("00024500-0000-0000-C000-000000000046")] = "Excel.Application",
            [new Guid("91493441-5A91-11CF-8700-00AA0060263B")] = "PowerPoint.Application",
            [new Guid("000209FF-0000-0000-C000-000000000046")] = "Word.Application",
        };

        // Called by each stand-in Application's constructor: it becomes the "active" one for its ProgID.
        public static void Register(string progId, object application)
        {
            lock (Gate)
            {
                if (progId != null && application != null) Running[progId] = application;
                if (_patched) return;
                _patched = true;
                var h = new Harmony("OfficeStandIn.ComShim");
                Patch(h, typeof(Marshal), nameof(Marshal.ReleaseComObject), nameof(ReleasePrefix));
                Patch(h, typeof(Marshal), nameof(Marshal.FinalReleaseComObject), nameof(ReleasePrefix));
                Patch(h, typeof(Marshal), nameof(Marshal.GetActiveObject), nameof(GetActiveObjectPrefix));
                Patch(h, typeof(Marshal), nameof(Marshal.GetTypeFromCLSID), nameof(ClsidPrefix));
                Patch(h, typeof(Type), nameof(Type.GetTypeFromCLSID), nameof(ClsidPrefix));
                Patch(h, typeof(Type), nameof(Type.GetTypeFromProgID), nameof(ProgIdPrefix));
                Patch(h, typeof(System.Windows.Forms.MessageBox), nameof(System.Windows.Forms.MessageBox.Show), nameof(OwnerPrefix),
                      m => m.GetParameters()[0].ParameterType == typeof(System.Windows.Forms.IWin32Window));
                Wmi.Patch(h);
            }
        }

        // Called when a stand-in application quits: it is no longer active.
        public static void Unregister(object application)
        {
            lock (Gate)
                foreach (var key in Running.Where(kv => ReferenceEquals(kv.Value, application)).Select(kv => kv.Key).ToList())
                    Running.Remove(key);
        }

        // Prefixes every public static overload of type.name (those which picks; the managed entry points, also under Mono).
        static void Patch(Harmony h, Type type, string name, string prefix, Func<MethodInfo, bool> which = null)
        {
            var fix = new HarmonyMethod(typeof(ComShim).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic));
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static).Where(m => m.Name == name && (which == null || which(m))))
                try { h.Patch(m, prefix: fix); }
                catch (Exception e) { Console.Error.WriteLine($"ComShim: cannot patch {type.Name}.{m}: {e.Message}"); }
        }

        static Type TypeFor(string progId) =>
            progId != null && TypeNames.TryGetValue(progId, out var name) ? typeof(ComShim).Assembly.GetType(name) : null;

        // A stand-in is no COM object: releasing it is a no-op returning 0 (the new reference count).
        static bool ReleasePrefix(object __0, ref int __result)
        {
            if (__0 == null || Marshal.IsComObject(__0)) return true;
            __result = 0;
            return false;
        }

        static bool GetActiveObjectPrefix(string __0, ref object __result)
        {
            lock (Gate)
                if (__0 != null && Running.TryGetValue(__0, out __result)) return false;
            throw new COMException("Operation unavailable (Exception from HRESULT: 0x800401E3 (MK_E_UNAVAILABLE))", unchecked((int)0x800401E3));
        }

        static void OwnerPrefix(ref System.Windows.Forms.IWin32Window __0)
        {
            if (__0 != null && __0.Handle == IntPtr.Zero) __0 = null;
        }

        static bool ProgIdPrefix(string __0, ref Type __result) => (__result = TypeFor(__0)) == null;

        static bool ClsidPrefix(Guid __0, ref Type __result) =>
            (__result = ProgIds.TryGetValue(__0, out var progId) ? TypeFor(progId) : null) == null;
    }
}
