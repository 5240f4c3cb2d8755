namespace Brimerel.MIP.AI.AIEngine
{
    /// <summary>
    /// The information on an instrument that the engine hands to the automation host.
    /// </summary>
    public class AIInstrumentInfo
    {
        public string FirmwareVersion { get; set; }

        public int InstrumentProductId { get; set; }

        public string Manufacturer { get; set; }

        public string Name { get; set; }

        public string SerialNumber { get; set; }
    }
}
