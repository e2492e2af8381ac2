using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BelroNex.Context.Pages
{
    /// <summary>
    /// Tracks a folder tree of .pag files and keeps the existing PageInfo objects across rescans,
    /// so work already done survives.
    /// </summary>
    public class ClassPages
    {
        public class FolderInfo
        {
            public string m_name;
            public string m_path;

            // Dictionnaire des pages par fichier physique complet
            public Dictionary<string, PageInfo> m_pagesByPath = new Dictionary<string, PageInfo>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Accès aux pages sous forme de tableau, pour rester compatible avec le reste du code.
            /// Attention : ceci reconstruit un tableau à chaque appel.
            /// </summary>
            public PageInfo[] m_pages
            {
                get
                {
                    return m_pagesByPath.Values.ToArray();
                }
            }
        }

        public class PageInfo
        {
            public string m_name;
            public string m_physiquename;
            public string m_logicalname;
            public string m_thumbnail;
            // Date de dernière écriture connue du fichier .pag
            public DateTime? LastWriteTime { get; set; }
            /// <summary>
            /// Returns a 250x250 image with a black border that the caller owns, or null when there
            /// is no thumbnail file or it cannot be read.
            /// </summary>
            public CBmp CreateThumbnail()
            {
                if (File.Exists(m_thumbnail))
                {
                    CBmp source = new CBmp(m_thumbnail);
                    if (source != null && source.Active())
                    {
                        if ((source.Width == 250) && (source.Height == 250))
                        {
                            Graphics gc = source.GetGraphics();
                            // DrawRectangle covers width+1 pixels, so 249 reaches the last column
                            // and row.
                            gc.DrawRectangle(Pens.Black, 0, 0, 249, 249);
                            gc.Dispose();
                            return source;
                        }
                        else
                        {
                            int x, y, w, h;
                            // srcRatio and destRatio are the width and height scale factors.
                            // Example: 500x250 gives 0.5 and 1.0, so h = 125 and y = 62.
                            ClassPages.GetBestFitRect(source.Width, source.Height, 250, 250, out x, out y, out w, out h);
                            CBmp newbmp = new CBmp(250, 250, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                            Graphics gc = newbmp.GetGraphics();
                            source.Draw(gc, x, y, w, h);
                            gc.DrawRectangle(Pens.Black, 0, 0, 249, 249);
                            source.Dispose();
                            gc.Dispose();
                            return newbmp;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Calcule le rectangle idéal pour dessiner une image source dans un rectangle destination
        /// en conservant le ratio.
        /// </summary>
        private static void GetBestFitRect(
            int srcWidth,
            int srcHeight,
            int destWidth,
            int destHeight,
            out int x,
            out int y,
            out int w,
            out int h)
        {
            // Valeurs par défaut : occupe tout le rectangle destination
            x = 0;
            y = 0;
            w = destWidth;
            h = destHeight;

            // Sécurité
            if (srcWidth == 0 || srcHeight == 0 || destWidth == 0 || destHeight == 0)
            {
                return;
            }

            double srcRatio = (double)destWidth / srcWidth;
            double destRatio = (double)destHeight / srcHeight;

            // même ratio => on peut utiliser tout le rectangle
            if (Math.Abs(srcRatio - destRatio) < double.Epsilon)
            {
                return;
            }

            if (srcRatio > destRatio)
            {
                // destination plus large → on centre horizontalement
                w = (int)((destHeight * srcWidth) / (double)srcHeight + 0.5);
                x = (int)((destWidth - w) / 2.0);
            }
            else
            {
                // destination plus haute → on centre verticalement
                h = (int)((destWidth * srcHeight) / (double)srcWidth + 0.5);
                y = (int)((destHeight - h) / 2.0);
            }
        }

        /// <summary>
        /// Returns the line after "PAGE {" with every "TT:" removed. "NULL", a missing line or a
        /// missing header gives "". Read errors propagate to the caller.
        /// </summary>
        private async Task<string> GetLogicalPageName(string filename)
        {
            using (StreamReader fic = new StreamReader(filename, Encoding.UTF8))
            {
                string logicalname = "";
                string strLine = await fic.ReadLineAsync().ConfigureAwait(false);
                while (strLine != null)
                {
                    if (strLine.Equals("PAGE {", StringComparison.Ordinal))
                    {
                        strLine = await fic.ReadLineAsync().ConfigureAwait(false);
                        logicalname = strLine?.Replace("TT:", "") ?? "";
                        if (logicalname.Equals("NULL", StringComparison.Ordinal))
                        {
                            logicalname = "";
                        }
                        break;
                    }
                    strLine = await fic.ReadLineAsync().ConfigureAwait(false);
                }

                return logicalname;
            }
        }

        public List<FolderInfo> m_folders_files = new List<FolderInfo>();


        /// <summary>
        /// Logical name and thumbnail stay as the file name and null until the queued Fill runs.
        /// </summary>
        public PageInfo CreatePageInfo(string file)
        {
            FileInfo fi = new FileInfo(file);
            PageInfo newPage = new PageInfo
            {
                m_physiquename = file,
                m_logicalname = fi.Name,
                m_name = fi.Name
            };

            UpdatePageList(newPage, fi);
            return newPage;
        }

        private void UpdatePageList(PageInfo page, FileInfo file)
        {
            // Lancer le remplissage via le gestionnaire de tâches
            AppCtx.TaskManager.Enqueue(
                file.ToString(),
                async ct =>
                {
                    await Fill(page, file, ct).ConfigureAwait(false);
                });
        }

        // Normalise la clé de dossier (trim des séparateurs de fin)
        private static string GetFolderKey(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return "";
            }

            // Trailing separators are dropped, so "dir\sub\" and "dir\sub" share a key.
            return folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        // Clé de fichier : le chemin tel quel
        private static string GetFileKey(string path)
        {
            return path;
        }
        /// <summary>
        /// Essaie de retrouver une page dans un dictionnaire par son chemin physique.
        /// </summary>
        private static PageInfo TryGetPageByPhysicalName(
            Dictionary<string, PageInfo> pagesByPath,
            string physicalName)
        {
            if (pagesByPath == null || pagesByPath.Count == 0)
            {
                return null;
            }

            string key = GetFileKey(physicalName);

            PageInfo result;
            if (pagesByPath.TryGetValue(key, out result))
            {
                return result;
            }

            return null;
        }

        private async Task Fill(PageInfo pi, FileInfo fi, System.Threading.CancellationToken ct)
        {
            // Skipped unless the file is newer than the last successful read.
            if (pi.LastWriteTime.HasValue && fi.LastWriteTime <= pi.LastWriteTime.Value)
            {
                return;
            }

            pi.m_logicalname = await GetLogicalPageName(pi.m_physiquename).ConfigureAwait(false);
            pi.LastWriteTime = fi.LastWriteTime; // only once read, so a failed read is tried again
            pi.m_thumbnail = "";

            // recherche du plus grand type d'extension en premier png puis GIF
            string thumbnail = fi.DirectoryName + @"\~tn_" +
                               fi.Name.Replace(".pag", ".png");
            if (File.Exists(thumbnail))
            {
                pi.m_thumbnail = thumbnail;
            }
            else
            {
                thumbnail = fi.DirectoryName + @"\~tn_" +
                            fi.Name.Replace(".pag", ".gif");
                if (File.Exists(thumbnail))
                {
                    pi.m_thumbnail = thumbnail;
                }
            }
        }


        /// <summary>
        /// Met à jour les pages d'un dossier à partir des fichiers .pag actuels,
        /// sans vider toutes les vignettes.
        /// </summary>
        private void ProcessFiles(FolderInfo folder)
        {
            string[] filesInFolder;
            try
            {
                filesInFolder = Directory.GetFiles(folder.m_path, "*.pag");
            }
            catch
            {
                // problème d'accès : on abandonne ce dossier
                return;
            }

            // Ensemble des chemins présents physiquement dans ce dossier (pour purge plus tard)
            HashSet<string> presentPages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (string file in filesInFolder)
            {
                string pageKey = GetFileKey(file);
                presentPages.Add(pageKey);

                PageInfo page = TryGetPageByPhysicalName(folder.m_pagesByPath, file);
                if (page == null)
                {
                    // Nouvelle page : on crée + vignette
                    page = CreatePageInfo(file);
                    folder.m_pagesByPath[pageKey] = page;
                }
                else
                {
                    // Page existante : on met à jour la vignette si besoin
                    UpdatePageList(page, new FileInfo(file));
                }
            }

            // Supprimer les pages du dictionnaire qui n'existent plus sur le disque
            List<string> toRemove = new List<string>();
            foreach (KeyValuePair<string, PageInfo> kv in folder.m_pagesByPath)
            {
                if (!presentPages.Contains(kv.Key))
                {
                    toRemove.Add(kv.Key);
                }
            }

            foreach (string key in toRemove)
            {
                folder.m_pagesByPath.Remove(key);
            }
        }

        /// <summary>
        /// Parcours récursif des dossiers, sans vider la liste globale des dossiers.
        /// A mettre à jour les dossiers existants et ajouter les nouveaux.
        /// </summary>
        private void ProcessDirectory(
            string targetDirectory,
            Dictionary<string, FolderInfo> foldersByPath,
            HashSet<string> presentFolders)
        {
            DirectoryInfo di = new DirectoryInfo(targetDirectory);
            // Keyed by full path, so relative and absolute spellings of one folder match.
            string folderPath = di.FullName;
            string folderKey = GetFolderKey(folderPath);

            presentFolders.Add(folderKey);

            FolderInfo folder;
            if (!foldersByPath.TryGetValue(folderKey, out folder))
            {
                folder = new FolderInfo
                {
                    m_path = folderPath,
                    m_name = di.Name
                };
                // Nouvelle entrée de dossier
                foldersByPath[folderKey] = folder;
                m_folders_files.Add(folder);
            }
            else
            {
                // Mise à jour des infos de base (au cas où le nom ou le chemin changent)
                folder.m_path = folderPath;
                folder.m_name = di.Name;
            }

            // Met à jour les pages .pag du dossier
            ProcessFiles(folder);

            // Récursion dans les sous-dossiers
            string[] subDirectories;
            try
            {
                subDirectories = Directory.GetDirectories(targetDirectory);
            }
            catch
            {
                // A folder whose subfolders cannot be listed keeps its own pages, and only the
                // descent stops.
                return;
            }

            foreach (string subDirectory in subDirectories.OrderBy(x => x))
            {
                ProcessDirectory(subDirectory, foldersByPath, presentFolders);
            }
        }

        /// <summary>
        /// Met à jour la liste des dossiers/pages en gardant les vignettes existantes,
        /// et en mettant à jour uniquement les pages dont la date a changé.
        /// </summary>
        public void LoadPagesList(string path)
        {
            // Index des dossiers déjà connus (par chemin)
            Dictionary<string, FolderInfo> foldersByPath =
                new Dictionary<string, FolderInfo>(StringComparer.OrdinalIgnoreCase);

            foreach (FolderInfo fl in m_folders_files)
            {
                string key = GetFolderKey(fl.m_path);
                if (!foldersByPath.ContainsKey(key))
                {
                    // If two entries share a key, the first one wins.
                    foldersByPath.Add(key, fl);
                }
            }

            // Ensemble des dossiers encore présents physiquement
            HashSet<string> presentFolders =
                new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Parcours récursif à partir du dossier racine donné
            ProcessDirectory(path, foldersByPath, presentFolders);

            // Maintenant on supprime les dossiers vides ou qui n'existent plus
            for (int i = m_folders_files.Count - 1; i >= 0; i--)
            {
                FolderInfo fl = m_folders_files[i];
                string key = GetFolderKey(fl.m_path);

                bool hasPages = fl.m_pagesByPath != null && fl.m_pagesByPath.Count > 0;
                bool isPresent = presentFolders.Contains(key);

                // On retire le dossier s'il n'a plus de pages
                // OU qu'il n'existe plus physiquement sur le disque.
                if (!hasPages || !isPresent)
                {
                    m_folders_files.RemoveAt(i);
                }
            }

            // Trier les dossiers par chemin complet pour éviter l'effet "tout en tête"
            m_folders_files = m_folders_files
                .OrderBy(f => f.m_path, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
