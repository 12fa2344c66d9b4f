namespace L2Update
{
    /// <summary>
    /// Outcome of one updater run. Error is null on success, and Online tells a network failure
    /// apart from other errors.
    /// </summary>
    public class UpdateResult
    {
        public bool Online;
        public Manifest Manifest;
        public int Checked;
        public int Updated;
        public bool SelfUpdated;
        public string Error;
    }
}
