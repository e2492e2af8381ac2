/*
 * Builds lmpres plus the kernel's versionTag plus .js in the kernel's web folder. The file starts
 * with a header holding the optional beta suffix and the pub_home start page, followed by the
 * mobile or desktop webpack bundle from the app folder. On desktop only, a SetBaseColor function
 * is added, and its body depends on the license check. The result is written as UTF-8 with a BOM.
 * Any failure, including a missing bundle, is rethrown as InvalidOperationException with the
 * original exception as its inner exception.
 */
using System;
using System.IO;
using System.Text;
using BelroNex.Context;

namespace BelroNex
{
    public static class JSBundleManager
    {
        public static void BuildCoreJS(DocumentContext context)
        {
            // This check sits outside the try, so the ArgumentNullException reaches the caller
            // unwrapped.
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            try
            {
                // Préparer les variables
                context.Kernel.Inner.GetObjectWrapped(out int nBase);

                string folder = context.Kernel.Inner.WebPath;
                // Any IsValid(0) result other than 1 selects the non-empty SetBaseColor body
                // below.
                bool blockJSFiles = context.License.IsValid(0) != 1;
                string presFile = Path.Combine(folder, "lmpres" + context.Kernel.Inner.versionTag + ".js");

                // Choisir le bon bundle
                string bundleName = CoreCtx.IsMobile ? "mccore.js" : "wccore.js";
                string bundlePath = Path.Combine(context.AppFolder.ToString(), bundleName);

                if (!File.Exists(bundlePath))
                    throw new FileNotFoundException($"Bundle webpack introuvable: {bundlePath}");

                // Construire le header CORE/JS
                var sb = new StringBuilder();
                sb.AppendLine("//Copyright DALSATIX 1999 - 2025");

                if (!string.IsNullOrEmpty(CoreCtx.BetaSuffix))
                    sb.AppendLine($"//{CoreCtx.BetaSuffix}");

                sb.AppendLine();
                // For a startPage of index.html this writes var pub_home = "./index.html";.
                sb.AppendLine("var pub_home = \"./" + context.Project.startPage + "\";");
                sb.AppendLine();

                // Lire le bundle (UTF-8, skip BOM)
                byte[] bundleBytes = File.ReadAllBytes(bundlePath);
                int offset = 0;
                // With a BOM the decode starts at byte 3, so a 100-byte file decodes bytes 3 to
                // 99.
                if (bundleBytes.Length >= 3 &&
                    bundleBytes[0] == 0xEF && bundleBytes[1] == 0xBB && bundleBytes[2] == 0xBF)
                    offset = 3;

                string bundleContent = Encoding.UTF8.GetString(
                    bundleBytes, offset, bundleBytes.Length - offset);

                // Normaliser les fins de ligne
                bundleContent = bundleContent.Replace("\r\n", "\n").Replace("\r", "\n");
                sb.Append(bundleContent);

                // This guarantees a line break after the bundle before the blank line and the
                // SetBaseColor code. Header lines use Environment.NewLine, while the bundle itself
                // uses LF.
                if (!bundleContent.EndsWith("\n"))
                    sb.AppendLine();

                sb.AppendLine();

                // Logique SetBaseColor() pour PC uniquement
                if (!CoreCtx.IsMobile)
                {
                    if (blockJSFiles)
                    {
                        sb.AppendLine("function SetBaseColor(r,g,b){var m=r-1002-1;var a=g+1001;var j=b-107;var exp = new Date(a,m,j+14);var now=new Date();if(now>=exp) alert(RES_TIMEOUT);}");
                    }
                    else
                    {
                        sb.AppendLine("function SetBaseColor(r,g,b){}");
                    }
                }

                // Écrire lmpres.js avec BOM UTF-8
                byte[] bom = new byte[] { 0xEF, 0xBB, 0xBF };
                byte[] contentBytes = Encoding.UTF8.GetBytes(sb.ToString());

                // FileMode.Create truncates any existing file.
                using (var fs = new FileStream(presFile, FileMode.Create, FileAccess.Write))
                {
                    fs.Write(bom, 0, bom.Length);
                    fs.Write(contentBytes, 0, contentBytes.Length);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Erreur lors de la génération de lmpres.js: {ex.Message}", ex);
            }
        }
    }
}
