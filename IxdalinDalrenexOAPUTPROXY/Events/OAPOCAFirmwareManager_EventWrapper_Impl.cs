using Oca.Occ.Proxies.Managers.Events;

namespace Ixdalin.Dalrenex.Events
{
public partial class OAPOCAFirmwareManagerEventHandler : OcaFirmwareManagerEventHandler
{    
    #region Dispose Pattern

    private void ReleaseManagedResources()
    {
        // The flag makes a repeated Dispose call skip ReleaseUnmanaged. It is set only after that
        // call has returned.
        if (!m_bDisposed)
            // Normal Dispose call - last call of the proxy is made
        {
            ReleaseUnmanaged();
        }
        m_bDisposed = true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) // disposes managed and native resources
        {
            try
            {
                ReleaseManagedResources();
            }
            finally
            {
                base.Dispose(true);
            }
        }
        else // normal call coming from garbage collector - only native resources
        // please keep in mind, this is not deterministic!
        {
            // This path runs from the finalizer, so only unmanaged state may be released here. It
            // does not consult m_bDisposed.
            try
            {
                ReleaseUnmanaged();
            }
            finally
            {
                base.Dispose(false);
            }
        }
    }

    #endregion    
}

}
