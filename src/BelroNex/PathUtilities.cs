using System;
using System.IO;
using System.Text;

namespace BelroNex
{
    public static class PathUtilities
    {
        #region Public Getters

        /// <summary>
        /// To know if it is a local, FTP or HTTP file.
        /// </summary>
        /// <param name="filename">path of the file in a string.</param>
        /// <returns>1 for local, 2 for FTP, 3 for HTTP, 7 for HTTPS, 5 for Email, 6 for JavaScript, 10 for phone, 8 for other URL, 4 For UNC, 0 if unknown.</returns>
        public static int GetFileLocation(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                return GFL_UNKNOWN;

            if (filename.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase))
                return GFL_FTP;
            if (filename.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                return GFL_HTTP;
            if (filename.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return GFL_HTTPS;
            if (filename.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
                return GFL_EMAIL;
            if (filename.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
                return GFL_JAVASCRIPT;
            if (filename.StartsWith("tel:", StringComparison.OrdinalIgnoreCase))
                return GFL_PHONE;
            if (filename.IndexOf("://", StringComparison.Ordinal) > 0)
                return GFL_URL;
            if (filename.StartsWith(@"\\"))
                return GFL_UNC;
            // Any ':' as the second character counts, not only one after a drive letter.
            if (filename.Length >= 2 && filename[1] == ':') // c: d: etc. 
                return GFL_LOCAL;
            if (filename.StartsWith(@".\") || filename.StartsWith(@"..\") || !filename.Contains("://"))
                return GFL_LOCAL;

            return GFL_UNKNOWN;
        }

        #region Constants

        public const int GFL_LOCAL = 1;
        public const int GFL_UNC = 4;
        public const int GFL_FTP = 2;
        public const int GFL_HTTP = 3;
        public const int GFL_HTTPS = 7;
        public const int GFL_EMAIL = 5;
        public const int GFL_JAVASCRIPT = 6;
        public const int GFL_PHONE = 10;
        public const int GFL_URL = 8;
        public const int GFL_UNKNOWN = 0;

        #endregion

        /// <summary>
        /// To get the absolute path from a relative path
        /// </summary>
        /// <param name="basePath">the path of the project in a string.</param>
        /// <param name="relativePath">the relative path of a file in a string.</param>
        /// <returns>a string containing the absolute path</returns>
        public static string FileToAbsolutePath(string basePath, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return relativePath;

            if (relativePath == "NULL") // used in MenuProperties
                return relativePath;

            // already absolute
            if (Path.IsPathRooted(relativePath))
                return relativePath;

            // Mode URL (non géré par Path.IsPathRooted) -> on veut l’ignorer
            if (relativePath.Contains("/"))
                return relativePath;

            if (relativePath == @"\")   // used in Reposition.cs
                return relativePath;

            if (!relativePath.StartsWith("."))
                return relativePath;

            if (relativePath.StartsWith(@".\"))
            {
                // ".\x" with base "C:\Site" gives "C:\Site\x", normalised by Path.GetFullPath.
                string suffix = relativePath.Substring(2);
                if (string.IsNullOrEmpty(basePath))
                    return suffix;
                return CombineAndFullPath(basePath, suffix);
            }

            if (relativePath.StartsWith(@"..\"))
            {
                if (string.IsNullOrEmpty(basePath))
                    return relativePath;

                // try to do a true absolute path, ending with '\'
                string path = basePath;
                if (!path.EndsWith(@"\"))
                    path = path + @"\";

                // compute the number of '..\'
                int nbPass = 0;
                string rel = relativePath;
                // Only leading "..\" are counted; a later one stays in rel as is.
                while (rel.IndexOf(@"..\") == 0)
                {
                    nbPass++;
                    rel = rel.Substring(3);
                }

                int idx = path.Length - 1; // skip the final '\'
                for (int i = 0; i < nbPass && (idx > 0); i++)
                {
                    // get to the next '\'
                    idx--;
                    while ((idx > 0) && (path[idx] != '\\'))
                        idx--;
                }

                if (idx <= 0)
                    return relativePath;

                // build the path by concatenation (without the final '\')
                return path.Substring(0, idx + 1) + rel;
            }

            // A lone "." is returned unchanged.
            if (relativePath.Length < 2)
                return relativePath;

            // a name such as .htaccess: nothing to strip
            if (string.IsNullOrEmpty(basePath))
                return relativePath;

            // Other dot names go through GetFullPath, so ".." with base "C:\a\b" gives "C:\a".
            return CombineAndFullPath(basePath, relativePath);
        }

        private static string CombineAndFullPath(string basePath, string suffix)
        {
            // Normalise basePath to a directory, ensuring a trailing separator
            if (!string.IsNullOrEmpty(basePath))
            {
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    basePath = basePath + Path.DirectorySeparatorChar;
            }

            try
            {
                return Path.GetFullPath(Path.Combine(basePath ?? string.Empty, suffix));
            }
            catch
            {
                // Fallback on robust concatenation if GetFullPath fails
                return Path.Combine(basePath ?? string.Empty, suffix);
            }
        }


        /// <summary>
        /// To get the relative path from an absolute path
        /// </summary>
        /// <param name="basePath">the path of the project in a string.</param>
        /// <param name="absolutePath">the absolute path of a file in a string.</param>
        /// <returns>a string containing the relative path</returns>
        public static string FileToRelatifPath(string basePath, string absolutePath)
        {
            return FileToRelativePath(basePath, absolutePath);
        }

        /// <summary>
        /// To get the relative path from an absolute path
        /// </summary>
        /// <param name="basePath">the path of the project in a string.</param>
        /// <param name="absolutePath">the absolute path of a file in a string.</param>
        /// <returns>a string containing the relative path</returns>
        public static string FileToRelativePath(string basePath, string absolutePath)
        {
            if (string.IsNullOrEmpty(absolutePath))
                return absolutePath;
            if (string.IsNullOrEmpty(basePath))
                return absolutePath;

            // Normalize separators to avoid mixing / and \
            string abs = absolutePath.Replace("/", @"\");
            string baseP = basePath.Replace("/", @"\");

            // URL case: not handled by Path.IsPathRooted
            if (absolutePath.Contains("/"))
                return absolutePath;

            // UNC path
            if (abs.StartsWith(@"\\") || absolutePath.StartsWith(@"//"))
                return absolutePath;

            // Ensure a trailing separator for base (avoids false positives)
            if (!baseP.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseP = baseP + Path.DirectorySeparatorChar;

            try
            {
                // Case-insensitive prefix check (Windows paths)
                if (abs.StartsWith(baseP, StringComparison.OrdinalIgnoreCase))
                {
                    string rel = abs.Substring(baseP.Length);
                    return @".\" + rel;
                }

                // Fallback: compute relative via System.Uri (handles %XX, spaces, non-ASCII)
                Uri baseUri = new Uri(baseP);
                Uri absUri = new Uri(abs);

                if (baseUri.Scheme != absUri.Scheme)
                    return absolutePath;

                // Unescaping turns %20 and other escapes back into their characters.
                string relUri = Uri.UnescapeDataString(
                    baseUri.MakeRelativeUri(absUri).ToString());

                // Another drive makes MakeRelativeUri return an absolute file URI, which holds a
                // ':'.
                if (relUri.Contains(":")) // another drive: no relative path
                    return absolutePath;

                // MakeRelativeUri uses '/' as a separator
                string relPath = relUri.Replace('/', Path.DirectorySeparatorChar);
                return @".\" + relPath;
            }
            catch
            {
                // URL or incorrect format -> leave as is
                return absolutePath;
            }
        }

        /// <summary>
        /// To replace filename with appropriate character for FTP, basically remove accent und replace space by "-"
        /// </summary>
        /// <param name="filename">path of the file in a string.</param>
        /// <returns>a valid path for FTP in a string</returns>
        public static string ValidateNameForFTP(string basePath, string filename)
        {
            if (filename == null) filename = string.Empty;
            if (basePath == null) basePath = string.Empty;

            bool startsWithBase = basePath.Length > 0 &&
                filename.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);

            // This is only an initial capacity; hex output can make the text longer.
            var sb = new StringBuilder(
                (startsWithBase ? basePath.Length : 0) + filename.Length);

            if (startsWithBase)
                sb.Append(basePath); // garder tel quel (normalement déjà ASCII)

            for (int i = startsWithBase ? basePath.Length : 0; i < filename.Length; i++)
            {
                char c = filename[i];

                switch (c)
                {
                    // point conditionnel
                    case '.':
                        // si le path contient encore un '\' plus loin -> '_'
                        if (filename.IndexOf('\\', i + 1) >= 0)
                            sb.Append('_');
                        else
                            sb.Append('.');
                        break;

                    // Accents & caractères spéciaux : mapping courant
                    case 'ç': sb.Append('c'); break;
                    case 'Ç': sb.Append('c'); break;

                    case 'à':
                    case 'á':
                    case 'â':
                    case 'ä':
                    case 'À':
                    case 'Á':
                    case 'Â':
                    case 'Ä':
                        sb.Append('a');
                        break;

                    case 'è':
                    case 'é':
                    case 'ê':
                    case 'ë':
                    case 'È':
                    case 'É':
                    case 'Ê':
                    case 'Ë':
                        sb.Append('e');
                        break;

                    case 'ì':
                    case 'í':
                    case 'î':
                    case 'ï':
                    case 'Ì':
                    case 'Í':
                    case 'Î':
                    case 'Ï':
                        sb.Append('i');
                        break;

                    case 'ò':
                    case 'ó':
                    case 'ô':
                    case 'ö':
                    case 'Ò':
                    case 'Ó':
                    case 'Ô':
                    case 'Ö':
                        sb.Append('o');
                        break;

                    case 'ù':
                    case 'ú':
                    case 'û':
                    case 'ü':
                    case 'Ù':
                    case 'Ú':
                    case 'Û':
                    case 'Ü':
                        sb.Append('u');
                        break;

                    case 'ý':
                    case 'ÿ':
                    case 'Ý':
                        sb.Append('y');
                        break;

                    case ' ':
                        sb.Append('-');
                        break;

                    case '~':
                        sb.Append('_');
                        break;

                    default:
                        // ASCII alphanumériques
                        if ((c >= 'a' && c <= 'z') ||
                            (c >= 'A' && c <= 'Z'))
                        {
                            sb.Append(char.ToLowerInvariant(c));
                        }
                        else if (c >= '0' && c <= '9')
                        {
                            sb.Append(c);
                        }
                        // Caractères autorisés tels quels
                        else if (c == '-' ||
                                 c == '_' ||
                                 c == '/' ||
                                 c == '\\' ||
                                 c == ':' ||
                                 c == '.' ||
                                 c == '~')
                        {
                            sb.Append(c);
                        }
                        // autres caractères Unicode : code du caractère en hexadécimal
                        else
                        {
                            // Hex is written with no padding or marker, so 'ñ' gives "f1" and '('
                            // gives "28", and the result cannot be turned back. Each half of a
                            // surrogate pair is written on its own.
                            string hex = ((int)c).ToString("x");
                            for (int k = 0; k < hex.Length; k++)
                                sb.Append(hex[k]);
                        }

                        break;
                }
            }

            return sb.ToString();
        }


        /// <summary>
        /// To compare 2 files with a byte to byte comparison.
        /// </summary>
        /// <param name="file1">file one in a string.</param>
        /// <param name="file2">file two in a string.</param>
        /// <returns>0 if files are same, 1 if not or on error</returns>
        public static int CompareFilesBinary(string file1, string file2)
        {
            // check file exist
            if (!File.Exists(file1) || !File.Exists(file2))
                return 1;

            // check the size
            FileInfo fi1 = new FileInfo(file1);
            FileInfo fi2 = new FileInfo(file2);

            // Different lengths answer without reading, and two empty files compare equal.
            if (fi1.Length != fi2.Length)
                return 1;

            // compare binary
            try
            {
                using (FileStream fs1 = File.OpenRead(file1))
                using (FileStream fs2 = File.OpenRead(file2))
                {
                    const int bufSize = 4096;
                    byte[] b1 = new byte[bufSize];
                    byte[] b2 = new byte[bufSize];

                    int r1;
                    while ((r1 = fs1.Read(b1, 0, b1.Length)) > 0)
                    {
                        int r2 = fs2.Read(b2, 0, b2.Length);
                        if (r2 != r1)
                            return 1;

                        for (int i = 0; i < r1; i++)
                        {
                            if (b1[i] != b2[i])
                                return 1;
                        }
                    }
                }
            }
            catch
            {
                return 1;
            }

            return 0;
        }

        #endregion
    }
}
