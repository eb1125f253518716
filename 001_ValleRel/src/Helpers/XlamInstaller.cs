using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace ValleRel.Helpers
{
    internal static class XlamInstaller
    {
        // Embedded resource path: <RootNamespace>.CompanionXLAM.Pragmatics Companion.xlam
        private const string XlamFileName = "Pragmatics Companion.xlam";
        /// <summary>
        /// Must equal root namespace plus folder plus file name, or lookup finds nothing.
        /// </summary>
        private const string ResName = "ValleRel.CompanionXLAM.Pragmatics Companion.xlam";

        private static string _targetPath;
        private static bool _reloadNeeded;

        /// <summary>
        /// Returns null when the resource name is absent from the assembly, so callers must handle
        /// a missing embed.
        /// </summary>
        private static byte[] ReadEmbedded()
        {
            using (var s = System.Reflection.Assembly.GetExecutingAssembly()
                                .GetManifestResourceStream(ResName))
            {
                if (s == null) return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Length check runs first so differently sized files skip hashing; equal-length inputs are
        /// compared by SHA-256 digest. Neither argument may be null.
        /// </summary>
        private static bool BytesEqual(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            // tiny and fast enough on load
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(a).SequenceEqual(sha.ComputeHash(b));
            }
        }

        /// <summary>
        /// Matches on full path only, case-insensitive; returns null when nothing is registered at
        /// that path, even if an add-in with the same file name exists elsewhere.
        /// </summary>
        private static Excel.AddIn FindAddIn(Excel.Application app, string path)
        {
            // If an unrelated stub with the same name is registered at another path,
            // ignore it (we never touch it). We only match the exact path we own.
            return app.AddIns.Cast<Excel.AddIn>().FirstOrDefault(ad =>
                           ad.FullName?.Equals(path, StringComparison.OrdinalIgnoreCase) == true);
        }
    }

}
