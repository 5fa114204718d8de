using System;

namespace Rendario.Stitching.Algorithms.Blending;

/// <summary>
/// This class presents methods through which image mask filters can be performed.
/// </summary>
public partial class MaskFilters : IDisposable
{
    private bool disposed;

    /// <summary>
    /// Implement idisposable.
    /// </summary>
    ~MaskFilters()
    {
        Dispose(false);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Dispose(true);
        // The RIPL instance has already been released, so the finalizer run is skipped.
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Release unmanaged and - optionally - managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected virtual void Dispose(bool disposing)
    {
        // The flag means repeated Dispose calls, or a finalizer running after Dispose, never
        // release the RIPL instance twice.
        if (!disposed)
        {
            ripl?.Dispose();
            ripl = null;
        }

        disposed = true;
    }
}
