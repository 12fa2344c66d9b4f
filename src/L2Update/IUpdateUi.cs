namespace L2Update
{
    /// <summary>
    /// What Updater reports to its window while it runs; called from the updater's thread.
    /// </summary>
    public interface IUpdateUi
    {
        void Status(string text);
        void FileProgress(long done, long total);
        void TotalProgress(long done, long total);
    }
}
