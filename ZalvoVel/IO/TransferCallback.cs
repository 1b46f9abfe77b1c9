namespace ZalvoVel.IO
{
    /// <summary>
    /// Progress of a transfer: the bytes of the latest block and the bytes transferred so far.
    /// </summary>
    public delegate void TransferCallback(long bytes, long totalBytes);
}
