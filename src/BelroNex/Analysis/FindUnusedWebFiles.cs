/*
 * Finds files under a web folder that no page or script refers to, and can remove folders left
 * empty. MountList walks the tree and fills two collections: files whose text gets searched, and
 * candidate files that might be unused. CheckList then reads every searched file at the same time
 * and drops each candidate whose name occurs in that text. Whatever is left in m_cfilesToFind
 * afterwards is the unused set. Cancel stops the checks, and CleanEmptyFolders runs on its own.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BelroNex.Context;

namespace BelroNex.Analysis
{
    public class FindUnusedWebFiles
    {
        public delegate void FileCompareEventHandler(string filename);

        /// <summary>
        /// Holds pages (.htm, .html, .asp, .php) plus .css, .js, .xml and .blog files outside the
        /// two jquery folders; GetCount reports its size.
        /// </summary>
        public List<CFile> m_cfilesToParse = new List<CFile>();
        /// <summary>
        /// Candidates keyed by full path, so two files with the same name in different folders are
        /// separate entries.
        /// </summary>
        public ConcurrentDictionary<string, CFile> m_cfilesToFind = new ConcurrentDictionary<string, CFile>();
        /// <summary>
        /// Maps a resized file name (one containing _lmresized_) to its base name, so a hit on the
        /// resized file also clears the base file.
        /// </summary>
        public ConcurrentDictionary<string, string> m_cfilesAssociation = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Set to zero and then counted by CleanEmptyFolders, one per folder actually deleted.
        /// </summary>
        public int m_countautodeletefolders;
        public int m_countautodeletefiles;

        public event FileCompareEventHandler FileCompareEvent;

        private readonly string m_webPath;
        private readonly CancellationTokenSource m_cancellation = new CancellationTokenSource();

        private readonly object m_cfilesToFindLock = new object();

        public FindUnusedWebFiles(string webPath)
        {
            m_webPath = webPath;
        }

        private void TraverseFolders(DirectoryInfo startdir)
        {
            if (!startdir.Exists)
                return;

            // m_webPath is joined to the folder name with no separator, so these case-sensitive
            // tests match only folders directly under the root, and only when m_webPath ends with
            // a separator.
            if (startdir.FullName == m_webPath + "wc-jquery")
                return;
            if (startdir.FullName == m_webPath + "wc-jqueryMobile")
                return;
            if (startdir.FullName == m_webPath + "admin")
                return;

            // Styles and scripts in these two folders stay candidates but are not searched, so
            // references between library files do not keep each other alive.
            var needParsing = startdir.FullName == m_webPath + "jquery" || startdir.FullName == m_webPath + "jqueryMobile";

            foreach (FileInfo file in startdir.GetFiles())
            {
                if (file.Name == "lmplayer.swf" || file.Name == "sitemap.xml")
                    continue;

                CFile cf = new CFile { Name = file.Name };

                try
                {
                    // Association management, case-insensitive
                    if (cf.Name.IndexOf("_lmresized_", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // IndexOf is case-insensitive here to find the token
                        int pos = cf.Name.ToLowerInvariant().IndexOf("_lmresized_", StringComparison.OrdinalIgnoreCase);
                        // Example: "photo_LMResized_200.jpg" gives pos 5, so the base name is
                        // "photo" plus the extension, "photo.jpg".
                        if (pos >= 0)
                        {
                            var existingName = cf.Name.Substring(0, pos) + file.Extension;
                            // TryAdd keeps the first mapping when the same name appears in another
                            // folder.
                            m_cfilesAssociation.TryAdd(cf.Name, existingName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here only skips the association; the file is still classified
                    // below.
                    CoreCtx.DebugLog("TraverseFolders " + file.FullName + " " + ex);
                }

                cf.Filename = file.FullName;
                var ext = file.Extension.ToLowerInvariant();
                switch (ext)
                {
                    case ".css":
                    case ".js":
                    case ".xml":
                    case ".blog":
                        // These types both refer to other files and can be referred to, so they
                        // land in both collections.
                        m_cfilesToFind.TryAdd(cf.Filename, cf);
                        if (!needParsing)
                            m_cfilesToParse.Add(cf);
                        break;

                    // Pages are searched but never become candidates, so a page is never reported
                    // as unused.
                    case ".htm":
                    case ".html":
                    case ".asp":
                    case ".php":
                        m_cfilesToParse.Add(cf);
                        break;

                    default:
                        m_cfilesToFind.TryAdd(cf.Filename, cf);
                        break;
                }
            }

            // Recursion runs after the files are handled; skipped folders prune their whole
            // subtree.
            foreach (DirectoryInfo di in startdir.GetDirectories())
                TraverseFolders(di);
        }

        public bool IsCancelled { get; set; }

        /// <summary>
        /// Runs once per searched file, and many calls overlap because CheckList starts them all
        /// before awaiting any.
        /// </summary>
        private async Task CheckFile(string fileName)
        {
            if (m_cancellation.IsCancellationRequested)
                return;

            string fileContent;
            try
            {
                using (var reader = new StreamReader(fileName, Encoding.UTF8))
                    fileContent = await reader.ReadToEndAsync();
            }
            catch (Exception ex)
            {
                CoreCtx.DebugLog("CheckFile " + fileName + " " + ex);
                throw; // an unread page may use any candidate: the list can't be trusted
            }

            // Take a snapshot of current candidates
            List<CFile> cfilesToFindSnapshot;
            // The lock only covers the copy; removals happen on the concurrent dictionary, where
            // removing a missing key just returns false.
            lock (m_cfilesToFindLock)
            {
                cfilesToFindSnapshot = m_cfilesToFind.Values.ToList();
            }

            foreach (var cFind in cfilesToFindSnapshot)
            {
                if (m_cancellation.IsCancellationRequested)
                    return;

                var fileForSearch = cFind.Name;
                // The match is on the bare name anywhere in the text, case-insensitive, skipping
                // the file itself; "logo.png" inside "biglogo.png" counts too, and every candidate
                // with a matching name is removed.
                if (cFind.Filename != fileName && fileContent.IndexOf(fileForSearch, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Remove from candidate dict safely using TryRemove
                    m_cfilesToFind.TryRemove(cFind.Filename, out _);

                    // Association handling (_LMResized_ vs no underscore)
                    if (m_cfilesAssociation.TryRemove(fileForSearch, out var associatedBase))
                    {
                        // Remove the counterpart file name entry
                        m_cfilesToFind.TryRemove(cFind.Filename.Replace(fileForSearch, associatedBase), out _);
                    }
                }
            }

            // Raised only after the whole candidate list was checked; a cancelled or unreadable
            // file raises nothing.
            FileCompareEvent?.Invoke(fileName);
        }

        public int GetCount()
        {
            // Counts the searched files, which is one event per file on a full run.
            return m_cfilesToParse.Count;
        }

        public void CleanEmptyFolders()
        {
            // Starts at the web root, so the root itself is deleted if it ends up empty.
            m_countautodeletefolders = 0;
            DirectoryInfo di = new DirectoryInfo(m_webPath);
            CleanEmptyFolders(di);
        }

        private void CleanEmptyFolders(DirectoryInfo startdir)
        {
            var files = startdir.GetFiles();
            var dirs = startdir.GetDirectories();

            // subfolders first, so a folder left empty by them goes too
            foreach (DirectoryInfo di in dirs)
                CleanEmptyFolders(di);

            // Directories are listed again here because the recursion above may have deleted all
            // of them; the file list from before is still valid.
            if (files.Length == 0 && startdir.GetDirectories().Length == 0)
            {
                try
                {
                    startdir.Delete();
                    // Counted only when Delete succeeds; failures are logged and the walk goes on.
                    m_countautodeletefolders++;
                }
                catch (Exception ex)
                {
                    CoreCtx.DebugLog("CleanEmptyFolders " + startdir.FullName + " " + ex);
                }
            }
        }

        public void MountList()
        {
            // m_cfilesAssociation is not cleared, so mappings from an earlier run stay in place.
            m_cfilesToParse.Clear();
            m_cfilesToFind.Clear();
            DirectoryInfo startdir = new DirectoryInfo(m_webPath);
            TraverseFolders(startdir);
        }

        public async Task CheckList()
        {
            var tasks = new List<Task>();
            foreach (var item in m_cfilesToParse)
            {
                if (m_cancellation.IsCancellationRequested)
                    break;

                // Concurrency: all parallel tasks will compare with the same candidates
                tasks.Add(CheckFile(item.Filename));
            }

            // An exception rethrown by any CheckFile faults this task after all others end.
            await Task.WhenAll(tasks);
        }

        public void Cancel()
        {
            IsCancelled = true;
            // Checks already started return at their next token test: at the start of the file or
            // between candidates.
            m_cancellation.Cancel();
        }

        public class CFile
        {
            public string Name { get; set; }
            public string Filename { get; set; }
            public string Title { get; set; }

            public override string ToString()
            {
                // An empty Title falls back to the file name.
                return string.IsNullOrEmpty(Title) ? Name : Title;
            }
        }
    }
}
