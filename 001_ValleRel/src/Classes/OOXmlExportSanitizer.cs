/*
 * Rewrites an .xlsx package in place so that formulas and defined names no longer point at dropped
 * sheets or at external workbooks. RewriteForExport opens the file as a zip in update mode and
 * reads the workbook relationships and sheet names. It then strips external links, removes defined
 * names that hold error literals or mention a dropped sheet, and removes such formulas from each
 * kept worksheet. Each XML part is loaded into an XmlDocument, edited in memory and written back
 * by replacing its zip entry. After a part is saved, its entry must be looked up again by name.
 * Sheet-reference matching uses one case-insensitive regex per set of dropped names, cached for
 * the life of the process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;

namespace ValleRel.Classes
{
    /// <summary>
    /// Sanitizes the temporary .xlsx mid-export by:
    /// 1) Pruning <definedName> entries that contain error tokens (#REF!, #NAME?,...) or reference non-kept sheets.
    /// 2) Removing formulas that reference non-kept sheets, leaving an empty cached value where none exists.
    /// 3) For large workbooks, process worksheets in parallel to reduce latency.
    /// </summary>
    internal static class OOXmlExportSanitizer
    {
        /// <summary>
        /// Both workbook parts are required; a package without workbook.xml or its .rels is left
        /// untouched. Sheets whose names are absent from keptSheets count as dropped, using
        /// keptSheets' own comparer. The set built from them then ignores case.
        /// </summary>
        public static void RewriteForExport(string filePath, ISet<string> keptSheets)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Update))
            {
                var wbEntry = zip.GetEntry("xl/workbook.xml");
                var relEntry = zip.GetEntry(@"xl/_rels/workbook.xml.rels");
                if (wbEntry == null || relEntry == null) return;

                var (idToTarget, sheetNamesInOrder) = PrepareRewriteData(zip, wbEntry, relEntry);

                var nonKept = new HashSet<string>(sheetNamesInOrder.Where(n => !keptSheets.Contains(n)), StringComparer.OrdinalIgnoreCase);
                // When every listed sheet is kept there is no sheet reference to remove, so only
                // external links are stripped.
                if (nonKept.Count == 0)
                {
                    // nothing to prune besides external links
                    var wbOnly = LoadXmlFromEntry(wbEntry);
                    var relOnly = LoadXmlFromEntry(relEntry);
                    PruneExternalLinks(zip, wbOnly, relOnly, wbEntry, relEntry);
                    return;
                }

                // One regex serves both the defined-name pass and every worksheet.
                // MentionsAnySheet rebuilds from the same set and so reaches the same cache entry.
                var nonKeptRegex = BuildSheetRefRegex(nonKept);

                var wbXml = LoadXmlFromEntry(wbEntry);
                var relXml = LoadXmlFromEntry(relEntry);
                // This call may save workbook.xml, which replaces wbEntry. The defined-name save
                // that follows therefore fetches the entry again by name. wbXml still holds the
                // edited document, so that later save keeps the link removal.
                PruneExternalLinks(zip, wbXml, relXml, wbEntry, relEntry);

                // 1) Defined names
                if (PruneDefinedNames(wbXml, nonKept))
                    SaveXmlToEntry(wbXml, zip.GetEntry("xl/workbook.xml"), zip);

                // 2) Worksheets
                ProcessWorksheets(zip, wbXml, keptSheets, idToTarget, nonKeptRegex);
            }
        }

        /// <summary>
        /// Returns a map from relationship Id (ignoring case) to zip entry name, plus the sheet
        /// names in workbook order. "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml", and
        /// "/xl/worksheets/sheet2.xml" loses its leading slash. Targets starting with http or
        /// mailto: only have backslashes turned into slashes. Both parts are read with streaming
        /// XmlReaders.
        /// </summary>
        private static (Dictionary<string, string> idToTarget, List<string> sheetNamesInOrder) PrepareRewriteData(ZipArchive zip, ZipArchiveEntry wbEntry, ZipArchiveEntry relEntry)
        {
            // Parse relationships: Id -> Target (normalized to zip path)
            var idToTarget = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var s = relEntry.Open())
            {
                var rs = new XmlReaderSettings { IgnoreWhitespace = true };
                using (var xr = XmlReader.Create(s, rs))
                {
                    while (xr.Read())
                    {
                        if (xr.NodeType == XmlNodeType.Element && xr.LocalName == "Relationship")
                        {
                            var id = xr.GetAttribute("Id");
                            var target = xr.GetAttribute("Target");
                            // Relationships missing an Id or Target are skipped; a repeated Id
                            // keeps the last Target seen.
                            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(target)) continue;
                            var normalized = target.Replace('\\', '/');
                            if (normalized.StartsWith("/")) normalized = normalized.Substring(1);
                            else if (!target.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !target.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) && !normalized.StartsWith("xl/"))
                                normalized = "xl/" + normalized;
                            idToTarget[id] = normalized;
                        }
                    }
                }
            }

            // Read sheet names in order from workbook.xml
            var sheetNamesInOrder = new List<string>();
            using (var s = wbEntry.Open())
            {
                var rs = new XmlReaderSettings { IgnoreWhitespace = true };
                using (var xr = XmlReader.Create(s, rs))
                {
                    // Only sheet elements in the spreadsheetml namespace match, in document order;
                    // a sheet without a name is not listed.
                    while (xr.ReadToFollowing("sheet", @"http://schemas.openxmlformats.org/spreadsheetml/2006/main"))
                    {
                        var name = xr.GetAttribute("name");
                        if (!string.IsNullOrEmpty(name)) sheetNamesInOrder.Add(name);
                    }
                }
            }

            return (idToTarget, sheetNamesInOrder);
        }

        // Removes definedName elements from workbook.xml that contain #errors or reference any non-kept sheet
        private static bool PruneDefinedNames(XmlDocument wbXml, ISet<string> nonKept)
        {
            var nsmgr = new XmlNamespaceManager(wbXml.NameTable);
            nsmgr.AddNamespace("s", @"http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            var nodes = wbXml.SelectNodes("//s:definedNames/s:definedName", nsmgr);
            if (nodes == null || nodes.Count == 0) return false;

            // A defined name's inner text is its formula. Matches are collected first and removed
            // after the loop, so the node list is not changed while it is walked. The method
            // returns true only when something was removed, and only then does the caller save.
            var toRemove = new List<XmlElement>();
            foreach (XmlElement dn in nodes)
            {
                var text = dn.InnerText ?? string.Empty;
                if (ContainsAnyErrorToken(text) || MentionsAnySheet(text, nonKept))
                    toRemove.Add(dn);
            }
            if (toRemove.Count > 0)
            {
                foreach (var dn in toRemove) dn.ParentNode.RemoveChild(dn);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each kept sheet is resolved from its r:id through idToTarget to a zip entry. Only paths
        /// containing /worksheets/ are edited, so other sheet part types are skipped. A null regex
        /// means nothing is dropped.
        /// </summary>
        private static void ProcessWorksheets(ZipArchive zip, XmlDocument wbXml, ISet<string> keptSheets, Dictionary<string, string> idToTarget, Regex nonKeptRegex)
        {
            if (nonKeptRegex == null)
                return;
            var nsmgr = new XmlNamespaceManager(wbXml.NameTable);
            nsmgr.AddNamespace("s", @"http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            nsmgr.AddNamespace("r", @"http://schemas.openxmlformats.org/officeDocument/2006/relationships");

            // Gather sheets list
            var sheetNodes = wbXml.SelectNodes("//s:sheets/s:sheet", nsmgr);
            var toProcess = new List<(string name, string zipPath, ZipArchiveEntry entry)>();
            foreach (XmlElement sn in sheetNodes)
            {
                var name = sn.GetAttribute("name");
                if (string.IsNullOrEmpty(name) || !keptSheets.Contains(name)) continue; // skip non-kept sheets entirely

                // Namespaced r:id
                var rid = sn.GetAttribute("id", @"http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                if (string.IsNullOrEmpty(rid)) continue;
                if (!idToTarget.TryGetValue(rid, out var zipPath)) continue;

                var sheetEntry = zip.GetEntry(zipPath);
                if (sheetEntry == null) continue;
                // Only process worksheet parts
                if (!zipPath.Contains("/worksheets/")) continue;
                toProcess.Add((name, zipPath, sheetEntry));
            }

            // Parallelize for larger workbooks
            if (toProcess.Count > 5)
            {
                // With more than five worksheets, each is parsed and edited on a worker. Changed
                // documents go into the bag and are written back on the calling thread after the
                // loop, so entries are created and deleted only outside it.
                var updates = new ConcurrentBag<(string zipPath, XmlDocument doc)>();
                Parallel.ForEach(toProcess, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, sheetInfo =>
                {
                    // Reads from the shared archive are serialized; each worker edits a private XmlDocument.
                    XmlDocument wsXml;
                    lock (zip) { wsXml = LoadXmlFromEntry(sheetInfo.entry); }
                    if (ProcessWorksheetFormulas(wsXml, nonKeptRegex))
                        updates.Add((sheetInfo.zipPath, wsXml));
                });
                // The bag enumerates in no fixed order; each entry is fetched again by its path
                // before saving.
                foreach (var upd in updates)
                {
                    var entry = zip.GetEntry(upd.zipPath);
                    SaveXmlToEntry(upd.doc, entry, zip);
                }
            }
            else
            {
                foreach (var sheetInfo in toProcess)
                {
                    var sheetEntry = sheetInfo.entry;
                    var wsXml = LoadXmlFromEntry(sheetEntry);
                    if (ProcessWorksheetFormulas(wsXml, nonKeptRegex))
                        SaveXmlToEntry(wsXml, sheetEntry, zip);
                }
            }
        }

        /// <summary>
        /// For each cell whose formula names a dropped sheet, the &lt;f&gt; element is removed and
        /// any cached &lt;v&gt; is kept, so the cell still shows its last value. An empty &lt;v&gt;
        /// is added when none exists. Returns true if any cell changed.
        /// </summary>
        private static bool ProcessWorksheetFormulas(XmlDocument wsXml, Regex nonKeptRegex)
        {
            var ns = new XmlNamespaceManager(wsXml.NameTable);
            ns.AddNamespace("s", @"http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            bool anyChange = false;

            var fList = wsXml.SelectNodes("//s:c[s:f]/s:f", ns);
            if (fList == null) return false;
            // Shared formulas keep their text only on the master cell, and the group's other cells
            // carry just t="shared" and the same si. Example: B2 holds <f t="shared"
            // si="0">Old!A1+1</f> and B3 holds <f t="shared" si="0"/>. "0" is recorded here, so
            // B3's formula is removed too even though it has no "!".
            var droppedSharedIds = new HashSet<string>();
            foreach (XmlElement fNode in fList)
            {
                if (fNode.GetAttribute("t") == "shared" && fNode.GetAttribute("si").Length > 0 && nonKeptRegex.IsMatch(fNode.InnerText))
                    droppedSharedIds.Add(fNode.GetAttribute("si"));
            }
            foreach (XmlElement fNode in fList)
            {
                var text = fNode.InnerText ?? "";
                bool droppedShared = fNode.GetAttribute("t") == "shared" && droppedSharedIds.Contains(fNode.GetAttribute("si"));
                // A formula without "!" cannot name another sheet, so the regex is skipped for it,
                // unless it shares a master formula that is being removed.
                if (!droppedShared && text.IndexOf('!') < 0)
                    continue; // no sheet reference

                // If formula mentions a non-kept sheet, write an empty cached value
                bool referencesNonKept = droppedShared || nonKeptRegex.IsMatch(text);

                if (referencesNonKept)
                {
                    var c = (XmlElement)fNode.ParentNode; // <c>
                    var vNode = (XmlElement)c.SelectSingleNode("s:v", ns);
                    if (vNode == null)
                    {
                        vNode = wsXml.CreateElement("v", @"http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                        vNode.InnerText = "";
                        c.AppendChild(vNode);
                    }
                    // Remove the formula child to avoid recalc and preserve display
                    c.RemoveChild(fNode);
                    anyChange = true;
                }
            }

            return anyChange;
        }

        /// <summary>
        /// Returns null for an empty set. The cache key joins the names sorted ignoring case, so
        /// the same set in any order reuses one compiled regex. Quoted alternatives double each
        /// apostrophe, as formulas do: a sheet named Q'1 appears as 'Q''1'!A1.
        /// </summary>
        private static Regex BuildSheetRefRegex(ISet<string> sheetNames)
        {
            if (sheetNames == null || sheetNames.Count == 0) return null;
            string key = string.Join("|", sheetNames.OrderBy(s => s, StringComparer.OrdinalIgnoreCase));
            return _regexCache.GetOrAdd(key, _ =>
            {
                var unq = string.Join("|", sheetNames.Select(Regex.Escape));
                var quot = string.Join("|", sheetNames.Select(n => Regex.Escape(n.Replace("'", "''"))));
                // The lookahead requires a following "!", so "Data" matches in Data!A1 but not as
                // a bare word. Unquoted names must not follow a letter, digit, underscore or period,
                // so Data does not match OldData!A1.
                string pattern = "(?i)(?:'(?:" + quot + ")'|(?<![\\w.])(?:" + unq + "))(?=!)";
                return new Regex(pattern, RegexOptions.Compiled | RegexOptions.CultureInvariant);
            });
        }

        /// <summary>
        /// Empty text or an empty set gives false before any regex is looked up.
        /// </summary>
        private static bool MentionsAnySheet(string s, ISet<string> names)
        {
            if (string.IsNullOrEmpty(s) || names == null || names.Count == 0) return false;
            var re = BuildSheetRefRegex(names);
            return re.IsMatch(s);
        }

        /// <summary>
        /// Removes the whole &lt;externalReferences&gt; block and every workbook relationship of
        /// the externalLink type, deleting each target part and its .rels. Example: the target
        /// "externalLinks/externalLink1.xml" maps to "xl/externalLinks/externalLink1.xml", whose
        /// rels file is "xl/externalLinks/_rels/externalLink1.xml.rels". Each document is saved
        /// only if it changed, which replaces the passed entry.
        /// </summary>
        private static void PruneExternalLinks(ZipArchive zip, XmlDocument wbXml, XmlDocument relXml, ZipArchiveEntry wbEntry, ZipArchiveEntry relEntry)
        {
            var nsmgr = new XmlNamespaceManager(wbXml.NameTable);
            nsmgr.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            var nsmgrRel = new XmlNamespaceManager(relXml.NameTable);
            nsmgrRel.AddNamespace("rel", "http://schemas.openxmlformats.org/package/2006/relationships");
            bool wbChanged = false, relChanged = false;

            // Remove externalReferences
            var extRoot = wbXml.SelectSingleNode("//s:externalReferences", nsmgr);
            if (extRoot != null)
            {
                extRoot.ParentNode.RemoveChild(extRoot);
                wbChanged = true;
            }

            // Remove relationships pointing to external links
            var toRemove = new List<XmlElement>();
            var relNodes = relXml.SelectNodes("//rel:Relationship", nsmgrRel);
            foreach (XmlElement r in relNodes)
            {
                var type = r.GetAttribute("Type");
                if (string.Equals(type, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/externalLink", StringComparison.OrdinalIgnoreCase))
                    toRemove.Add(r);
            }
            if (toRemove.Count > 0)
            {
                foreach (var r in toRemove)
                {
                    var target = r.GetAttribute("Target");
                    var norm = target.Replace('\\', '/');
                    string entryPath = norm.StartsWith("/") ? norm.Substring(1) : "xl/" + norm;
                    var entry = zip.GetEntry(entryPath);
                    if (entry != null) entry.Delete();
                    var sourceRelPath = Path.GetDirectoryName(entryPath).Replace('\\', '/') + "/_rels/" + Path.GetFileName(entryPath) + ".rels";
                    var relEntryPart = zip.GetEntry(sourceRelPath);
                    if (relEntryPart != null) relEntryPart.Delete();
                    r.ParentNode.RemoveChild(r);
                    relChanged = true;
                }
            }

            if (wbChanged) SaveXmlToEntry(wbXml, wbEntry, zip);
            if (relChanged) SaveXmlToEntry(relXml, relEntry, zip);
        }

        /// <summary>
        /// Returns one above the largest N among Ids of the form rIdN; other Ids are ignored.
        /// Example: rId1, rId3 and rIdX give rId4, and a document with no relationships gives rId1.
        /// </summary>
        internal static string NextRelationshipId(XmlDocument relDoc)
        {
            var ns = new XmlNamespaceManager(relDoc.NameTable);
            ns.AddNamespace("rel", "http://schemas.openxmlformats.org/package/2006/relationships");
            var idAttrs = relDoc.SelectNodes("//rel:Relationship/@Id", ns);
            int max = 0;
            foreach (XmlAttribute a in idAttrs)
            {
                var m = System.Text.RegularExpressions.Regex.Match(a.Value ?? "", @"rId(\d+)$", RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, out var n) && n > max) max = n;
            }
            return "rId" + (max + 1);
        }

        /// <summary>
        /// The entry stream is copied to memory and closed before parsing. PreserveWhitespace keeps
        /// whitespace nodes so that a save writes text content back unchanged.
        /// </summary>
        internal static XmlDocument LoadXmlFromEntry(ZipArchiveEntry entry)
        {
            using (var s = entry.Open())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                ms.Position = 0;
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.Load(ms);
                return doc;
            }
        }

        /// <summary>
        /// Deleting and recreating the entry under the same name means it holds only the newly
        /// written XML. The passed entry object cannot be used afterwards. Output is UTF-8 without
        /// a byte order mark, not indented.
        /// </summary>
        internal static void SaveXmlToEntry(XmlDocument doc, ZipArchiveEntry entry, ZipArchive zip)
        {
            string path = entry.FullName;
            entry.Delete();
            var newEntry = zip.CreateEntry(path, CompressionLevel.Optimal);
            using (var s = newEntry.Open())
            {
                var ws = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false };
                using (var xw = XmlWriter.Create(s, ws))
                {
                    doc.Save(xw);
                }
            }
        }

        private static readonly ConcurrentDictionary<string, Regex> _regexCache = new ConcurrentDictionary<string, Regex>();
        /// <summary>
        /// Matches the Excel error literals #REF!, #NAME?, #VALUE!, #DIV/0!, #NULL!, #N/A and #NUM!
        /// in any case, anywhere in the text.
        /// </summary>
        private static readonly Regex _errorTokenRegex = new Regex(@"#(REF!|NAME\?|VALUE!|DIV/0!|NULL!|N/A|NUM!)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static bool ContainsAnyErrorToken(string formula)
        {
            if (string.IsNullOrEmpty(formula)) return false;
            return _errorTokenRegex.IsMatch(formula);
        }
    }
}
