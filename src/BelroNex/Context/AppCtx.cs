/*
 * Holds process-wide application state in static members: language, config, a keyed task manager,
 * preferences and two kernel objects. Initialize must run before other members are read; it starts
 * a global kernel, then an auxiliary document whose kernel becomes BidonKernel, then loads
 * preferences. The active DocumentContext is swapped through SetDocCtx, and Kernel is derived from
 * it. Call and CallAfter run callbacks against whichever document is current, skipping them when
 * none is set.
 */
using LMHypAppWRP11;
using LMHypKernelWrp11;
using System;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Windows.Forms;

namespace BelroNex.Context
{
    public static class AppCtx
    {
        private static CLMKernel _globalKernel = null;
        private static CLMDocument _bidondocument = null;

        public static string Lang { get; private set; }
        public static ConfigFile Config { get; private set; }

        public static KeyedTaskManager TaskManager { get; private set; }
        public static DocumentContext Doc { get; private set; }
        public static event Action<DocumentContext> DocCtxChanged;

        public static CLMPreference Preference { get; private set; }
        public static CLMKernel BidonKernel { get; private set; }

        /// <summary>
        /// Null when no document is set or the document has no kernel context; otherwise the kernel
        /// context's Inner.
        /// </summary>
        public static CLMKernel Kernel
        {
            get
            {
                var kernelContext = KernCtx;
                if (kernelContext == null)
                    return null;
                return kernelContext.Inner;
            }
        }

        public static KernelContext KernCtx => Doc?.Kernel;

        public static bool m_updatingMenu { get; set; }

        public static void Initialize(string lang, ConfigFile config)
        {
            Lang = lang;
            Config = config;

            // Judging by the argument names, at most 8 tasks run at once across all keys, and
            // count changes are reported no more often than every 200 ms.
            TaskManager = new KeyedTaskManager(maxGlobalParallelism: 8, countsChangedMinIntervalMs: 200);

            _globalKernel = new LMHypKernelWrp11.CLMKernel();
            // Paired with DllExit in ShutDown.
            _globalKernel.DllInit();

            _bidondocument = new LMHypAppWRP11.CLMDocument();
            // Passed by ref as null, so the auxiliary document gets no parent.
            object parentDocument = null;
            _bidondocument.Initialise(
                ref parentDocument,
                CoreCtx.ResManApp.GetString("RES_APPREGBASEKEY"),
                CoreCtx.ResManString.GetString("RES_ENVIRONMENT"),
                CoreCtx.ExecutablePath,
                CoreCtx.ResManApp.GetString("RES_APPNAME"),
                CoreCtx.ResManApp.GetString("RES_COMNAME"),
                CoreCtx.ResManApp.GetString("RES_WRPNAME"),
                0, CoreCtx.IsMobile ? 0 : -1, CoreCtx.VersionTag, 0);

            object obj;
            // GetKernel yields an object, so the cast below throws if it is not a CLMKernel.
            _bidondocument.GetKernel(out obj);

            BidonKernel = (CLMKernel)obj;

            Preference = new LMHypAppWRP11.CLMPreference();

            CoreCtx.WriteInitLogMessage("Loading preferences", false);
            string appKey = CoreCtx.ResManApp.GetString("RES_APPREGBASEKEY");
            Preference.Load(appKey);
        }

        public static void ShutDown()
        {
            // Each guarded handle is nulled after disposal. The document goes before its kernel,
            // and DllExit runs before the global kernel is disposed.
            if (_bidondocument != null)
            {
                _bidondocument.Dispose();
                _bidondocument = null;
            }
            if (BidonKernel != null)
            {
                BidonKernel.Dispose();
                BidonKernel = null;
            }
            if (_globalKernel != null)
            {
                _globalKernel.DllExit();
                _globalKernel.Dispose();
                _globalKernel = null;
            }
            if (TaskManager != null)
            {
                TaskManager.Dispose();
                TaskManager = null;
            }
            Preference.Dispose();
            Preference = null;
        }

        public static void SetDocCtx(DocumentContext docCtx)
        {
            var previousDocCtx = Doc;
            Doc = docCtx;
            // Reference comparison: setting the same context again raises nothing, while clearing
            // to null raises the event with null.
            if (previousDocCtx != docCtx)
            {
                DocCtxChanged?.Invoke(Doc);
            }
        }

        public static void Call(Action<DocumentContext> action)
        {
            // Both a document and an unwrapped kernel are needed, or the action is silently
            // skipped.
            if (Doc == null)
                return;
            if (Kernel == null)
                return;

            action(Doc);
        }

        public static async Task CallAfter(int ms, Func<DocumentContext, Task> action)
        {
            if (action == null || Doc == null)        
                return;

            if (ms > 0)
                await Task.Delay(ms);

            // Checked again because SetDocCtx may clear the document during the delay. The action
            // receives the document current after the wait, which can differ from the one at call
            // time. Unlike Call, Kernel is not checked.
            if (Doc == null)
                return;

            await action(Doc);
        }

        public static async Task CallAfter(int ms, Action<DocumentContext> action)
        {
            if (action == null || Doc == null)
                return;

            // A ms of zero or less runs the action without delay.
            if (ms > 0)
                await Task.Delay(ms);

            if (Doc == null)
                return;

            action(Doc);
        }
    }
}
