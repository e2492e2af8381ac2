/*
 * Wraps a COM-interop CLMKernel so callers get typed results. The wrapper unpacks out object
 * values and passes booleans as -1 or 0. Dispose deactivates kernel events, clears the selection
 * and releases the kernel, after which every other member fails on the null field.
 */
using LMHypAppWRP11;
using LMHypKernelWrp11;
using System;

namespace BelroNex.Context
{
    public class KernelContext : IDisposable
    {
        private CLMKernel m_kernel;

        /// <summary>
        /// Only the reference is copied; the caller later reassigning its variable does not change
        /// this wrapper.
        /// </summary>
        public KernelContext(ref CLMKernel kernel)
        {
            m_kernel = kernel;
        }

        /// <summary>
        /// Returns a reference to the stored field, so assigning through it replaces the kernel
        /// used by every method here.
        /// </summary>
        public ref CLMKernel Inner => ref m_kernel;

        public string[] GetListNameSelect()
        {
            m_kernel.GetListNameSelect(out object names);
            // The cast throws if the kernel hands back anything but a string array.
            return (string[])names;
        }

        public void DestroyTempKernel(CLMKernel kernel)
        {
            object kernelobj = kernel;
            m_kernel.DestroyTempKernel(ref kernelobj);
        }

        public CLMObject GetObjectFromName(string name)
        {
            m_kernel.GetObjectFromName(name, out object obj);
            return (CLMObject)obj;
        }

        public CLMObject GetSelectedObject()
        {
            // Uses only the first selected name; an empty selection makes the index throw.
            return GetObjectFromName(GetListNameSelect()[0]);
        }
      
        public LMHypPageWRP11.CLMPage GetPageObject()
        {
            return (LMHypPageWRP11.CLMPage)GetObjectFromName(m_kernel.GetPageObjectName());
        }


        public void UndoPropertyMarkBegin(bool value)
        {
            m_kernel.UndoPropertyMarkBegin(value);
        }

        public void UndoPropertyMarkEnd(bool value)
        {
            m_kernel.UndoPropertyMarkEnd(value);
        }

        public void SetEditVisibleStateToObject(string name, bool state)
        {
            // true is sent as -1 and false as 0, the COM boolean convention.
            m_kernel.SetEditVisibleStateToObject(name, state?-1:0);
        }

        public void SetLockStateToObject(string name, bool state)
        {
            m_kernel.SetLockStateToObject(name, state ? -1 : 0);
        }

        public void PushUndoModifyObject<T>(T obj, bool v)
        {
            // Boxed into a local because the interop method takes the object by reference.
            object objRef = obj;
            m_kernel.PushUndoModifyObject(ref objRef, v);
        }

        #region IDisposable Support
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool disposedValue = false; // Pour détecter les appels redondants

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // The kernel is released only on an explicit Dispose; a call with false only marks
                // the object disposed.
                if (disposing)
                {
                    m_kernel.DeactivateEvent();
                    m_kernel.UnSelectAll();
                    m_kernel.Dispose();
                    m_kernel = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
