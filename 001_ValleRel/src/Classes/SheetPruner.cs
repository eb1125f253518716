/*
 * Deletes dropped worksheets from an .xlsx package in place, along with the parts only they use.
 * Prune maps each <sheet> to its part through the workbook relationships and decides by name which
 * sheets stay. It removes the dropped sheets' elements, relationships and parts with their
 * dependents. It then remaps sheet-scoped defined names, deletes the calculation chain and repairs
 * visibility and the active tab. Part deletion walks each part's .rels depth first and keeps any
 * child still named by another .rels file. XML load and save come from OOXmlExportSanitizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace ValleRel.Classes
{
    /// <summary>
    /// Removes non-kept worksheets directly from the .xlsx package, together with their dependent parts and relationships.
    /// </summary>
    internal static class SheetPruner
    {
        /// <summary>
        /// Throws InvalidOperationException when no resolved sheet is kept. Returns unchanged when
        /// all are kept, or when workbook.xml, its .rels or the &lt;sheets&gt; element is missing.
        /// </summary>
        public static void Prune(string filePath, ISet<string> keptSheets)
        {
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(fs, ZipArchiveMode.Update))
            {
                var wbEntry = zip.GetEntry("xl/workbook.xml");
                var relEntry = zip.GetEntry("xl/_rels/workbook.xml.rels");
                if (wbEntry == null || relEntry == null) return; // Not an Excel package

                var wbXml = OOXmlExportSanitizer.LoadXmlFromEntry(wbEntry);
                var relXml = OOXmlExportSanitizer.LoadXmlFromEntry(relEntry);

                var nsmgr = new XmlNamespaceManager(wbXml.NameTable);
                nsmgr.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
                nsmgr.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                var relNs = new XmlNamespaceManager(relXml.NameTable);
                relNs.AddNamespace("rel", "http://schemas.openxmlformats.org/package/2006/relationships");

                var sheetsNode = wbXml.SelectSingleNode("//s:sheets", nsmgr);
                if (sheetsNode == null) return;

                var sheetElements = wbXml.SelectNodes("//s:sheets/s:sheet", nsmgr);
                if (sheetElements == null) return;

                var sheetMeta = new List<(int index, XmlElement element, string rid, string target)>();
                var neededPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // Pass 1: Discover relationship targets
                for (int i = 0; i < sheetElements.Count; i++)
                {
                    // i is the position among all <sheet> elements, which is what localSheetId
                    // counts. A sheet without an r:id, a matching relationship or a Target is
                    // skipped, so it is never deleted and never counted.
                    var sheetEl = (XmlElement)sheetElements[i];
                    string rid = sheetEl.GetAttribute("id", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
                    if (string.IsNullOrEmpty(rid)) continue;

                    var relNode = relXml.SelectSingleNode($"//rel:Relationship[@Id='{rid}']", relNs) as XmlElement;
                    if (relNode == null) continue;

                    string target = relNode.GetAttribute("Target");
                    if (string.IsNullOrEmpty(target)) continue;

                    // A leading "/" marks a package-absolute target. Others are taken relative to
                    // xl/, so "worksheets/sheet3.xml" becomes "xl/worksheets/sheet3.xml".
                    string zipPath;
                    if (target.StartsWith("/")) zipPath = target.Substring(1);
                    else zipPath = "xl/" + target;
                    zipPath = zipPath.Replace('\\', '/');

                    sheetMeta.Add((i, sheetEl, rid, zipPath));
                }

                // Pass 2: Categorize keep vs delete and build mapping
                var oldToNewIndexMap = new Dictionary<int, int>();
                // Kept sheets get consecutive new positions and dropped ones get -1. Example:
                // sheets A, B, C with A and C kept give {0→0, 1→-1, 2→1}.
                int newIndex = 0;
                foreach (var (oldIndex, element, rid, zipPath) in sheetMeta)
                {
                    var sheetName = element.GetAttribute("name");
                    if (keptSheets.Contains(sheetName))
                    {
                        oldToNewIndexMap[oldIndex] = newIndex;
                        newIndex++;
                        neededPaths.Add(zipPath);
                    }
                    else
                    {
                        oldToNewIndexMap[oldIndex] = -1; // marked for deletion
                    }
                }

                // When no sheet was resolved, newIndex and the count are both zero, so the next
                // check returns instead of throwing.
                if (newIndex == 0 && sheetMeta.Count > 0)
                {
                    throw new InvalidOperationException("Cannot export an empty workbook. At least one sheet must be kept.");
                }

                if (newIndex == sheetMeta.Count) return; // Nothing to prune

                // Step 3: Remove pruned parts & their relationships from XML DOM and the ZIP archive
                bool relChanged = false;
                foreach (var (oldIndex, element, rid, zipPath) in sheetMeta)
                {
                    // Each dropped sheet is removed from both in-memory documents before its part
                    // leaves the zip. Only the relationship whose Id equals the sheet's r:id is
                    // removed.
                    if (oldToNewIndexMap[oldIndex] == -1)
                    {
                        // Remove <sheet> from workbook.xml DOM
                        sheetsNode.RemoveChild(element);

                        // Remove ONLY this sheet's relationship <Relationship> from workbook.rels DOM.
                        var relNode = relXml.SelectSingleNode($"//rel:Relationship[@Id='{rid}']", relNs) as XmlElement;
                        if (relNode != null)
                        {
                            relNode.ParentNode.RemoveChild(relNode);
                            relChanged = true;
                        }

                        // Delete part and its dependent relationships recursively
                        DeletePartAndRels(zip, zipPath);
                    }
                }

                // Step 4: Prune definedName localSheetId values + update definedNames
                PruneAndUpdateDefinedNames(wbXml, oldToNewIndexMap);

                // Step 5: Invalidate calculation chain so Excel recalculates safely
                var calcChain = zip.GetEntry("xl/calcChain.xml");
                if (calcChain != null) calcChain.Delete();

                // Step 6: Ensure at least one sheet is visible/active
                EnsureVisibilityAndActiveTab(wbXml);

                // Save modified XML parts back to the ZIP archive
                OOXmlExportSanitizer.SaveXmlToEntry(wbXml, wbEntry, zip);
                // workbook.xml is always saved here because sheets were removed. The rels part is
                // saved only if a matching relationship was actually removed.
                if (relChanged)
                {
                    OOXmlExportSanitizer.SaveXmlToEntry(relXml, relEntry, zip);
                }
            }
        }

        /// <summary>
        /// Sheet-scoped names are remapped through the index map. A name scoped to a dropped sheet,
        /// or to an index absent from the map, is removed; the others move to their new position.
        /// With the map above, localSheetId 2 becomes 1 and a name with 1 is removed.
        /// Workbook-scoped names and unparsable ids are left alone. If nothing remains under
        /// &lt;definedNames&gt;, that element goes too. Prune ignores the returned flag.
        /// </summary>
        private static bool PruneAndUpdateDefinedNames(XmlDocument wbXml, Dictionary<int, int> oldToNewIndexMap)
        {
            var nsmgr = new XmlNamespaceManager(wbXml.NameTable);
            nsmgr.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");

            var definedNamesNode = wbXml.SelectSingleNode("//s:definedNames", nsmgr);
            if (definedNamesNode == null) return false;

            var nodes = wbXml.SelectNodes("//s:definedNames/s:definedName", nsmgr);
            if (nodes == null) return false;

            bool changed = false;
            var removeList = new List<XmlElement>();

            foreach (XmlElement dn in nodes)
            {
                if (dn.HasAttribute("localSheetId") && int.TryParse(dn.GetAttribute("localSheetId"), out int localSheetId))
                {
                    if (oldToNewIndexMap.TryGetValue(localSheetId, out int newIndex))
                    {
                        if (newIndex == -1)
                        {
                            // Sheet scope was pruned, append to remove list
                            removeList.Add(dn);
                            changed = true;
                        }
                        else if (newIndex != localSheetId)
                        {
                            // Remap scope index
                            dn.SetAttribute("localSheetId", newIndex.ToString());
                            changed = true;
                        }
                    }
                    else
                    {
                        // Scope refers to an unknown sheet
                        removeList.Add(dn);
                        changed = true;
                    }
                }
            }

            foreach (var dn in removeList)
            {
                definedNamesNode.RemoveChild(dn);
            }

            if (definedNamesNode.ChildNodes.Count == 0)
            {
                definedNamesNode.ParentNode?.RemoveChild(definedNamesNode);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// A sheet counts as visible with no state or with state="visible". If none is visible, the
        /// first remaining sheet loses its state attribute and so becomes visible. Every
        /// workbookView gets activeTab 0, the first remaining sheet, so it cannot point past the
        /// shortened list.
        /// </summary>
        private static void EnsureVisibilityAndActiveTab(XmlDocument wbXml)
        {
            var nsmgr = new XmlNamespaceManager(wbXml.NameTable);
            nsmgr.AddNamespace("s", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");

            // Check if there are any visible sheets left
            var visibleSheets = wbXml.SelectNodes("//s:sheets/s:sheet[not(@state) or @state='visible']", nsmgr);
            if (visibleSheets == null || visibleSheets.Count == 0)
            {
                var firstSheet = wbXml.SelectSingleNode("//s:sheets/s:sheet", nsmgr) as XmlElement;
                if (firstSheet != null)
                {
                    firstSheet.RemoveAttribute("state");
                }
            }

            // Reset activeTab in bookView
            var bookViews = wbXml.SelectNodes("//s:bookViews/s:workbookView", nsmgr);
            if (bookViews != null)
            {
                foreach (XmlElement bv in bookViews)
                {
                    bv.SetAttribute("activeTab", "0");
                }
            }
        }

        /// <summary>
        /// Deletes a part, then every internal part named in its .rels file (depth-first), then the
        /// .rels file itself. Child parts that any other .rels file in the package still names
        /// are kept.
        /// </summary>
        private static void DeletePartAndRels(ZipArchive zip, string partPath)
        {
            // A missing part ends the call, which also stops recursion at a part that is already
            // deleted. For "xl/worksheets/sheet2.xml" the rels file is
            // "xl/worksheets/_rels/sheet2.xml.rels", and children resolve against "xl/worksheets".
            partPath = partPath.Replace('\\', '/').TrimStart('/');
            var legacyPartEntry = zip.GetEntry(partPath);
            if (legacyPartEntry == null) return;

            string dir = Path.GetDirectoryName(partPath).Replace('\\', '/');
            string sourceDir = string.IsNullOrEmpty(dir) ? "/" : dir;
            string relPath = (string.IsNullOrEmpty(dir) ? "" : dir + "/") + "_rels/" + Path.GetFileName(partPath) + ".rels";

            var relEntry = zip.GetEntry(relPath);
            if (relEntry != null)
            {
                // Recursively delete child parts referenced via part .rels
                try
                {
                    var relDoc = OOXmlExportSanitizer.LoadXmlFromEntry(relEntry);
                    var nsmgr = new XmlNamespaceManager(relDoc.NameTable);
                    nsmgr.AddNamespace("rel", "http://schemas.openxmlformats.org/package/2006/relationships");
                    var relNodes = relDoc.SelectNodes("//rel:Relationship", nsmgr);
                    if (relNodes != null)
                    {
                        foreach (XmlElement r in relNodes)
                        {
                            var targetAttr = r.GetAttribute("Target");
                            if (string.IsNullOrEmpty(targetAttr)) continue;
                            if (string.Equals(r.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) continue; // skip external links

                            string childPath = ResolvePartPath(sourceDir, targetAttr);
                            // The part's own .rels is excluded from the search; otherwise every
                            // child would count as still referenced.
                            if (IsReferencedElsewhere(zip, childPath, relPath)) continue;
                            DeletePartAndRels(zip, childPath); // recursion
                        }
                    }
                }
                catch (XmlException) { /* malformed rels? ignore */ }
                // A .rels file that fails to parse is still deleted, but none of its children are.
                relEntry.Delete();
            }

            legacyPartEntry.Delete();
        }

        /// <summary>
        /// Scans every .rels entry on each call and resolves its targets against the directory that
        /// owns the file. "xl/worksheets/_rels/sheet1.xml.rels" resolves against "xl/worksheets",
        /// and "_rels/.rels" against the package root. External targets and unparsable files are
        /// skipped, and paths compare ignoring case.
        /// </summary>
        private static bool IsReferencedElsewhere(ZipArchive zip, string partPath, string ownRelPath)
        {
            foreach (var entry in zip.Entries)
            {
                string name = entry.FullName.Replace('\\', '/');
                if (!name.EndsWith(".rels", StringComparison.OrdinalIgnoreCase) || string.Equals(name, ownRelPath, StringComparison.OrdinalIgnoreCase)) continue;
                int idx = name.LastIndexOf("/_rels/", StringComparison.OrdinalIgnoreCase);
                string ownerDir = idx < 0 ? "" : name.Substring(0, idx);
                try
                {
                    var doc = OOXmlExportSanitizer.LoadXmlFromEntry(entry);
                    var ns = new XmlNamespaceManager(doc.NameTable);
                    ns.AddNamespace("rel", "http://schemas.openxmlformats.org/package/2006/relationships");
                    var nodes = doc.SelectNodes("//rel:Relationship", ns);
                    if (nodes == null) continue;
                    foreach (XmlElement r in nodes)
                    {
                        if (string.Equals(r.GetAttribute("TargetMode"), "External", StringComparison.OrdinalIgnoreCase)) continue;
                        string target = r.GetAttribute("Target");
                        if (!string.IsNullOrEmpty(target) && string.Equals(ResolvePartPath(ownerDir, target), partPath, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
                catch (XmlException) { }
            }
            return false;
        }

        /// <summary>
        /// An absolute target drops its leading slash; a relative one is combined with the source
        /// directory.
        /// </summary>
        private static string ResolvePartPath(string sourceDir, string targetPath)
        {
            targetPath = targetPath.Replace('\\', '/');
            if (targetPath.StartsWith("/")) return targetPath.Substring(1);
            return CombineUriPaths(sourceDir, targetPath);
        }

        /// <summary>
        /// ".." removes the last base segment but never climbs above the root, and "." or empty
        /// segments are skipped. Example: base "xl/worksheets" with "../drawings/drawing1.xml"
        /// gives "xl/drawings/drawing1.xml".
        /// </summary>
        private static string CombineUriPaths(string basePath, string relativePath)
        {
            basePath = basePath.Replace('\\', '/');
            var baseSegments = new List<string>(basePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));

            var relSegments = relativePath.Split('/');
            foreach (var seg in relSegments)
            {
                if (seg == "..")
                {
                    if (baseSegments.Count > 0) baseSegments.RemoveAt(baseSegments.Count - 1);
                }
                else if (seg != "." && !string.IsNullOrEmpty(seg))
                {
                    baseSegments.Add(seg);
                }
            }
            return string.Join("/", baseSegments);
        }
    }
}
