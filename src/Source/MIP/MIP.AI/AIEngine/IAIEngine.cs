namespace Brimerel.MIP.AI.AIEngine
{
    /// <summary>
    /// An engine that the automation host drives.
    /// </summary>
    public interface IAIEngine
    {
    }
}
