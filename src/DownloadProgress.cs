namespace RocatInstaller;

/// <summary>A download progress report — bytes (total may be 0 when the server sends no Content-Length)
/// and the speed.</summary>
public sealed record DownloadProgress(long BytesDownloaded, long TotalBytes, double BytesPerSecond)
{
    /// <summary>0..1 when the total is known, else 0.</summary>
    public double FractionComplete => this.TotalBytes > 0
        ? Math.Clamp((double)this.BytesDownloaded / this.TotalBytes, 0, 1)
        : 0;
}
