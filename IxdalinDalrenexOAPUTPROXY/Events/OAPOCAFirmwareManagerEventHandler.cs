using System;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using Oca.Occ.Proxies.Managers.Events;

namespace Ixdalin.Dalrenex.Events
{
    /// <summary>
    /// Firmware manager event handler
    /// </summary>
    public partial class OAPOCAFirmwareManagerEventHandler : OcaFirmwareManagerEventHandler
    {
        /// <summary>
        /// Dispose event handler
        /// </summary>
        private void DisposeManaged()
        {
            // Only the first dispose releases unmanaged resources; later calls find the flag set
            // and skip the release.
            if (!m_bDisposed)
            {
                ReleaseUnmanaged();
            }

            m_bDisposed = true;
        }

        /// <summary>
        /// Dispose the managed resources of this object. This method is called
        /// on the object's finalization.
        /// </summary>
        /// <param name="bDisposing">When true, this method was called on the
        /// object disposing. When false, this method was called on the object
        /// finalization.</param>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose(
            [MarshalAs(UnmanagedType.U1)] Boolean bDisposing)
        {
            if (bDisposing)
            {
                try
                {
                    DisposeManaged();
                }
                finally
                {
                    // The finally block lets the base class dispose even when releasing this
                    // object's resources throws.
                    base.Dispose(true);
                }
            }
            else
            {
                // Cleaning up unmanaged.
                try
                {
                    // On finalization only unmanaged resources are released, because other managed
                    // objects may already have been finalized.
                    ReleaseUnmanaged();
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
