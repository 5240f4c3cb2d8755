namespace Brimerel.MIP.AI.AIEngine
{
    /// <summary>
    /// How a report is saved to a file that may already exist.
    /// </summary>
    public enum SaveOptions
    {
        Overwrite,
        Append
    }
}
