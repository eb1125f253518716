// A plain stand-in for Windows Management Instrumentation (WMI), a device host this machine lacks: Mono's
// System.Management throws NotImplementedException for every query. Through Lib.Harmony (installed with ComShim's
// patches) it answers the two queries the licence code makes, from what Linux publishes, and runs the code's own
// foreach over the result and obj["Property"] read:
//   SELECT ProcessorId FROM Win32_Processor   an x86 processor's CPUID signature and feature flags (/proc/cpuinfo's
//                                             cpu family, model, stepping, flags), printed as Windows prints them
//   SELECT SerialNumber FROM Win32_BaseBoard  /sys/class/dmi/id/board_serial (readable by root only)
// Where the machine tells nothing the query finds no object. Any other WMI use stays as Mono has it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace OfficeStandIn
{
    public static class Wmi
    {
        static readonly Dictionary<string, (string Property, Func<string> Read)> Queries = new Dictionary<string, (string, Func<string>)>(StringComparer.OrdinalIgnoreCase)
        {
            ["SELECT ProcessorId FROM Win32_Processor"] = ("ProcessorId", ProcessorId),
            ["SELECT SerialNumber FROM Win32_BaseBoard"] = ("SerialNumber", () => Read("/sys/class/dmi/id/board_serial")),
        };

        // Linux's names of the bits of CPUID leaf 1's EDX, from bit 0 ("-": a reserved bit).
        static readonly string[] EdxFlags = "fpu vme de pse tsc msr pae mce cx8 apic - sep mtrr pge mca cmov pat pse36 pn clflush - dts acpi mmx fxsr sse sse2 ss ht tm ia64 pbe".Split(' ');

        // A result's objects, an enumerator's position in them, an object's properties.
        static readonly ConditionalWeakTable<object, object> State = new ConditionalWeakTable<object, object>();

        internal static void Patch(Harmony h)
        {
            var enumerator = typeof(ManagementObjectCollection.ManagementObjectEnumerator);
            foreach (var (type, name, prefix) in new[] {
                (typeof(ManagementObjectSearcher), "Get", nameof(GetPrefix)),
                (typeof(ManagementObjectCollection), "GetEnumerator", nameof(EnumeratorPrefix)),
                (enumerator, "MoveNext", nameof(MoveNextPrefix)), (enumerator, "get_Current", nameof(CurrentPrefix)), (enumerator, "Dispose", nameof(DisposePrefix)),
                (typeof(ManagementBaseObject), "get_Item", nameof(ItemPrefix)) })
                h.Patch(AccessTools.Method(type, name), prefix: new HarmonyMethod(typeof(Wmi), prefix));
        }

        static string Read(string path)
        {
            try { return File.ReadAllText(path).Trim() is string s && s.Length > 0 ? s : null; }
            catch (Exception) { return null; }
        }

        // Windows' ProcessorId: EDX then EAX of CPUID leaf 1, in hex; null where /proc/cpuinfo has no x86 processor.
        static string ProcessorId()
        {
            var cpu = (Read("/proc/cpuinfo") ?? "").Split('\n').TakeWhile(l => l.Trim().Length > 0).Select(l => l.Split(new[] { ':' }, 2))
                .Where(p => p.Length == 2).GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());
            if (!cpu.TryGetValue("flags", out string flags) || !cpu.TryGetValue("cpu family", out string f) || !cpu.TryGetValue("model", out string m) || !cpu.TryGetValue("stepping", out string s))
                return null;
            int family = int.Parse(f), model = int.Parse(m);
            int eax = int.Parse(s) | (model & 0xF) << 4 | Math.Min(family, 15) << 8 | (model >> 4) << 16 | Math.Max(family - 15, 0) << 20;
            int edx = flags.Split(' ').Select(n => Array.IndexOf(EdxFlags, n)).Where(i => i >= 0).Aggregate(0, (a, i) => a | 1 << i);
            return $"{edx:X8}{eax:X8}";
        }

        static bool GetPrefix(ManagementObjectSearcher __instance, ref ManagementObjectCollection __result)
        {
            if (!Queries.TryGetValue(__instance.Query.QueryString, out var query)) return true;
            var found = new List<ManagementBaseObject>();
            if (query.Read() is string value)
            {
                var obj = new ManagementObject();
                State.Add(obj, new Dictionary<string, object> { [query.Property] = value });
                found.Add(obj);
            }
            __result = (ManagementObjectCollection)Activator.CreateInstance(typeof(ManagementObjectCollection), nonPublic: true);
            State.Add(__result, found);
            return false;
        }

        static bool EnumeratorPrefix(ManagementObjectCollection __instance, ref ManagementObjectCollection.ManagementObjectEnumerator __result)
        {
            if (!State.TryGetValue(__instance, out object found)) return true;
            __result = (ManagementObjectCollection.ManagementObjectEnumerator)Activator.CreateInstance(typeof(ManagementObjectCollection.ManagementObjectEnumerator), nonPublic: true);
            State.Add(__result, ((IEnumerable<ManagementBaseObject>)found).GetEnumerator());
            return false;
        }

        static bool MoveNextPrefix(object __instance, ref bool __result)
        {
            if (!State.TryGetValue(__instance, out object e)) return true;
            __result = ((IEnumerator<ManagementBaseObject>)e).MoveNext();
            return false;
        }

        static bool CurrentPrefix(object __instance, ref ManagementBaseObject __result)
        {
            if (!State.TryGetValue(__instance, out object e)) return true;
            __result = ((IEnumerator<ManagementBaseObject>)e).Current;
            return false;
        }

        static bool DisposePrefix(object __instance) => !State.TryGetValue(__instance, out _);

        static bool ItemPrefix(object __instance, string __0, ref object __result) =>
            !(State.TryGetValue(__instance, out object p) && ((Dictionary<string, object>)p).TryGetValue(__0, out __result));
    }
}
