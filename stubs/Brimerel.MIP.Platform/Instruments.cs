// Stand-in of the Brimerel MIP readers (devices): simulated readers held in memory, and the instrument facade.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Platform.Domain
{
    [Flags]
    public enum InstrumentState
    {
        Idle = 1,
        Busy = 2,
        Available = 4,
        Missing = 8,
        Installing = 16,
        Disabled = 32,
        Incompatible = 64,
        SignalLost = 128,
        Unreachable = 256
    }

    public enum MeasurementTechnologyTypes
    {
        Photometric,
        Fluorometric,
        AlphaScreen
    }

    public enum InstrumentModuleType
    {
        Photometric,
        AlphaScreen,
        ExcitationEmission
    }

    public enum FilterContainerType
    {
        Wheel
    }

    public enum InstrumentAsyncProcedures
    {
        OpenDoor,
        CloseDoor,
        ExtraDataUpdate,
        GetReports,
        GetFilterWheelStatus
    }

    public enum InstrumentProcedureStatus
    {
        Completed
    }

    public class InstrumentType
    {
        public int ProductId { get; set; }

        public string Name { get; set; }
    }

    public class Product : InstrumentType
    {
    }

    public static class InstrumentIdentification
    {
        public static Product GetProduct(int productId, string name) => new Product { ProductId = productId, Name = name };
    }

    public class InstrumentInfo
    {
        public string SerialNumber { get; set; }

        public InstrumentState State { get; set; }

        public InstrumentType InstType { get; set; }

        public double IncubatorTemperature { get; set; }

        public double CuvetteTemperature { get; set; }

        public decimal OxygenLevel { get; set; }

        public decimal CarbonDioxideLevel { get; set; }
    }

    public class Filter
    {
        public Guid Id { get; set; }

        public int Position { get; set; }

        public string Name { get; set; }

        public int Wavelength { get; set; }

        public int? Bandwidth { get; set; }
    }

    public class FilterContainer
    {
        public FilterContainerType Type { get; set; }

        public List<Filter> Filters { get; set; } = new List<Filter>();
    }

    public class InstrumentModule
    {
        public MeasurementTechnologyTypes MeasurementTechnologyTypes { get; set; }

        public InstrumentModuleType ModuleType { get; set; }

        public List<FilterContainer> FilterContainers { get; set; } = new List<FilterContainer>();
    }

    public class ExtraInstrumentSettings
    {
        /// <summary>In %, Int32.MinValue while unset.</summary>
        public decimal GasControlOxygenLevel { get; set; } = int.MinValue;

        /// <summary>In %, Int32.MinValue while unset.</summary>
        public decimal GasControlCarbonDioxideLevel { get; set; } = int.MinValue;
    }

    public class Instrument
    {
        public string SerialNumber { get; set; }

        public string Name { get; set; }

        public int MajorVersion { get; set; }

        public int MinorVersion { get; set; }

        public int Build { get; set; }

        /// <summary>In tenths of a degree.</summary>
        public int IncubatorSetTemperature { get; set; }

        public List<InstrumentModule> InstrumentModules { get; set; } = new List<InstrumentModule>();

        public bool GasControlInstalled { get; set; }

        public ExtraInstrumentSettings ExtraSettings { get; set; } = new ExtraInstrumentSettings();

        public bool IsGasControlInstalled() => GasControlInstalled;

        public ExtraInstrumentSettings GetExtraSettings() => ExtraSettings;

        public IEnumerable<Filter> GetFilters(InstrumentModuleType moduleType, FilterContainerType containerType) =>
            InstrumentModules.Where(m => m.ModuleType == moduleType)
                .SelectMany(m => m.FilterContainers).Where(c => c.Type == containerType)
                .SelectMany(c => c.Filters);
    }

    public class InstrumentProcedure
    {
        public InstrumentProcedure(InstrumentAsyncProcedures procedure)
        {
            Procedure = procedure;
        }

        public InstrumentAsyncProcedures Procedure { get; }
    }

    public class ExtraDataUpdateProcedure : InstrumentProcedure
    {
        /// <param name="temperature">Incubator temperature in tenths of a degree.</param>
        public ExtraDataUpdateProcedure(int temperature) : base(InstrumentAsyncProcedures.ExtraDataUpdate)
        {
            Temperature = temperature;
        }

        /// <param name="oxygenLevel">O2 level in tenths of a %.</param>
        /// <param name="carbonDioxideLevel">CO2 level in tenths of a %.</param>
        public ExtraDataUpdateProcedure(int oxygenLevel, int carbonDioxideLevel) : base(InstrumentAsyncProcedures.ExtraDataUpdate)
        {
            OxygenLevel = oxygenLevel;
            CarbonDioxideLevel = carbonDioxideLevel;
        }

        public int? Temperature { get; }

        public int OxygenLevel { get; }

        public int CarbonDioxideLevel { get; }
    }

    public class InstrumentProcedureEventArgs : EventArgs
    {
        public InstrumentAsyncProcedures Procedure { get; set; }

        public InstrumentProcedureStatus Status { get; set; }
    }

    public class InstrumentInfoEventArgs : EventArgs
    {
        public InstrumentInfo Instrument { get; set; }
    }

    /// <summary>
    /// A simulated reader: products 1510 (absorbance by wavelength) and 3020 (multimode, one filter wheel, gas control).
    /// </summary>
    internal class SimulatedReader
    {
        public const int WavelengthOutOfRange = 4102;

        private static readonly List<SimulatedReader> Readers = new List<SimulatedReader>();

        private static readonly Dictionary<int, string> ErrorMessages = new Dictionary<int, string>
        {
            { WavelengthOutOfRange, "The wavelength is outside the range of the instrument." }
        };

        public static IEnumerable<string> SupportedProductIds => new[] { "1510", "3020" };

        public InstrumentInfo Info { get; private set; }

        public Instrument Instrument { get; private set; }

        public bool DoorOpen { get; set; }

        public int MinWavelength { get; private set; }

        public int MaxWavelength { get; private set; }

        public static SimulatedReader Find(string serial)
        {
            lock (Readers)
            {
                return Readers.FirstOrDefault(r => r.Info.SerialNumber == serial);
            }
        }

        public static List<InstrumentInfo> ConnectedInstruments()
        {
            lock (Readers)
            {
                return Readers.Select(r => r.Info).ToList();
            }
        }

        /// <summary>
        /// The step types that the readers of a product measure.
        /// </summary>
        public static List<StepType> StepTypes(string serial)
        {
            var types = new List<StepType> { StepType.Read };
            if (ProductId(serial) == "1510")
            {
                types.Add(StepType.AbsorbanceMeasurementStep);
            }
            else
            {
                types.AddRange(new[] { StepType.PhotometricAbsorbanceMeasurementStep, StepType.FluorometricWLMeasurementStep,
                    StepType.LuminescenceMeasurementStep, StepType.AlphaMeasurementStep, StepType.TRFMeasurementStep,
                    StepType.InitializeMultipleStep, StepType.PlcMeasurement });
            }
            return types;
        }

        public static string TranslateError(int code) => ErrorMessages[code];

        /// <summary>
        /// Connects the simulated reader of a serial number PPPP-NNNNN; null for a product that is not supported.
        /// </summary>
        public static SimulatedReader Connect(string serial)
        {
            var productId = ProductId(serial);
            if (!SupportedProductIds.Contains(productId) || serial.Length != 10)
            {
                return null;
            }
            lock (Readers)
            {
                var reader = Readers.FirstOrDefault(r => r.Info.SerialNumber == serial);
                if (reader == null)
                {
                    reader = productId == "1510" ? Create1510(serial) : Create3020(serial);
                    Readers.Add(reader);
                }
                reader.Info.State = InstrumentState.Idle;
                return reader;
            }
        }

        private static string ProductId(string serial) => serial.Split('-')[0];

        private static SimulatedReader Create1510(string serial)
        {
            var reader = Create(serial, 1510, "Brimerel Absorbance Reader 1510", 1, 4, 7);
            reader.MinWavelength = 340;
            reader.MaxWavelength = 850;
            reader.Info.CuvetteTemperature = 25.0;
            reader.Instrument.InstrumentModules.Add(new InstrumentModule
            {
                MeasurementTechnologyTypes = MeasurementTechnologyTypes.Photometric,
                ModuleType = InstrumentModuleType.Photometric
            });
            return reader;
        }

        private static SimulatedReader Create3020(string serial)
        {
            var reader = Create(serial, 3020, "Brimerel Multimode Reader 3020", 2, 1, 12);
            reader.MinWavelength = 230;
            reader.MaxWavelength = 1000;
            reader.Instrument.GasControlInstalled = true;
            var wheel = new FilterContainer { Type = FilterContainerType.Wheel };
            wheel.Filters.Add(new Filter { Id = Guid.NewGuid(), Position = 1, Name = "405/10", Wavelength = 405, Bandwidth = 10 });
            wheel.Filters.Add(new Filter { Id = Guid.NewGuid(), Position = 2, Name = "450/10", Wavelength = 450, Bandwidth = 10 });
            wheel.Filters.Add(new Filter { Id = Guid.NewGuid(), Position = 3, Name = "570/100", Wavelength = 570, Bandwidth = 100 });
            wheel.Filters.Add(new Filter { Id = Guid.NewGuid(), Position = 4, Name = "620/10", Wavelength = 620, Bandwidth = 10 });
            wheel.Filters.Add(new Filter { Id = Guid.NewGuid(), Position = 5, Name = "Open", Wavelength = 0 });
            foreach (var module in new[] { InstrumentModuleType.Photometric, InstrumentModuleType.AlphaScreen, InstrumentModuleType.ExcitationEmission })
            {
                reader.Instrument.InstrumentModules.Add(new InstrumentModule
                {
                    MeasurementTechnologyTypes = module == InstrumentModuleType.Photometric ? MeasurementTechnologyTypes.Photometric
                        : module == InstrumentModuleType.AlphaScreen ? MeasurementTechnologyTypes.AlphaScreen : MeasurementTechnologyTypes.Fluorometric,
                    ModuleType = module,
                    FilterContainers = { wheel }
                });
            }
            return reader;
        }

        private static SimulatedReader Create(string serial, int productId, string name, int major, int minor, int build)
        {
            return new SimulatedReader
            {
                Info = new InstrumentInfo
                {
                    SerialNumber = serial,
                    InstType = new InstrumentType { ProductId = productId, Name = name },
                    IncubatorTemperature = 25.0
                },
                Instrument = new Instrument { SerialNumber = serial, Name = name, MajorVersion = major, MinorVersion = minor, Build = build }
            };
        }
    }

    public interface IInstrumentFacade : IFacade
    {
        event EventHandler<InstrumentInfoEventArgs> InstrumentInfoUpdate;

        event EventHandler<Instrument> InstrumentUpdated;

        event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

        event EventHandler<GenericEvent<IEnumerable<InstrumentInfo>>> GetConnectedInstrumentsEvent;

        Task<bool> ConnectSimulator(string serialNumber);

        Task<IEnumerable<InstrumentInfo>> GetConnectedInstruments();

        Task<Instrument> GetInstrument(string serialNumber);

        Task TryInstrumentReconnection(string serialNumber);

        Task<bool> ExecuteInstrumentProcedure(string serialNumber, InstrumentProcedure procedure);

        string GetTranslatedErrorMessage(string serialNumber, int errorCode, bool withCode, bool withDetails);
    }

    public class InstrumentFacade : IInstrumentFacade
    {
        public event EventHandler<InstrumentInfoEventArgs> InstrumentInfoUpdate;

        public event EventHandler<Instrument> InstrumentUpdated;

        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedure;

        public event EventHandler<GenericEvent<IEnumerable<InstrumentInfo>>> GetConnectedInstrumentsEvent;

        public Task<bool> ConnectSimulator(string serialNumber)
        {
            var reader = SimulatedReader.Connect(serialNumber);
            if (reader != null)
            {
                InstrumentInfoUpdate?.Invoke(this, new InstrumentInfoEventArgs { Instrument = reader.Info });
            }
            return Task.FromResult(reader != null);
        }

        public Task<IEnumerable<InstrumentInfo>> GetConnectedInstruments()
        {
            IEnumerable<InstrumentInfo> instruments = SimulatedReader.ConnectedInstruments();
            GetConnectedInstrumentsEvent?.Invoke(this, new GenericEvent<IEnumerable<InstrumentInfo>> { Result = instruments });
            return Task.FromResult(instruments);
        }

        public Task<Instrument> GetInstrument(string serialNumber) => Task.FromResult(SimulatedReader.Find(serialNumber)?.Instrument);

        public Task TryInstrumentReconnection(string serialNumber)
        {
            InstrumentInfoUpdate?.Invoke(this, new InstrumentInfoEventArgs { Instrument = SimulatedReader.Find(serialNumber)?.Info });
            return Task.CompletedTask;
        }

        public Task<bool> ExecuteInstrumentProcedure(string serialNumber, InstrumentProcedure procedure)
        {
            var reader = SimulatedReader.Find(serialNumber);
            if (reader == null)
            {
                return Task.FromResult(false);
            }
            switch (procedure)
            {
                case ExtraDataUpdateProcedure update when update.Temperature.HasValue:
                    reader.Instrument.IncubatorSetTemperature = update.Temperature.Value;
                    reader.Info.IncubatorTemperature = update.Temperature.Value / 10.0;
                    InstrumentUpdated?.Invoke(this, reader.Instrument);
                    break;
                case ExtraDataUpdateProcedure update:
                    reader.Info.OxygenLevel = reader.Instrument.ExtraSettings.GasControlOxygenLevel = update.OxygenLevel / 10m;
                    reader.Info.CarbonDioxideLevel = reader.Instrument.ExtraSettings.GasControlCarbonDioxideLevel = update.CarbonDioxideLevel / 10m;
                    InstrumentUpdated?.Invoke(this, reader.Instrument);
                    break;
                case GetReportsProcedure reports:
                    if (reports.Reports.Contains(ReportType.FilterWheel))
                    {
                        RaiseCompleted(InstrumentAsyncProcedures.GetFilterWheelStatus);
                    }
                    break;
                default:
                    reader.DoorOpen = procedure.Procedure == InstrumentAsyncProcedures.OpenDoor;
                    RaiseCompleted(procedure.Procedure);
                    break;
            }
            return Task.FromResult(true);
        }

        public string GetTranslatedErrorMessage(string serialNumber, int errorCode, bool withCode, bool withDetails) =>
            SimulatedReader.TranslateError(errorCode);

        private void RaiseCompleted(InstrumentAsyncProcedures procedure) =>
            InstrumentProcedure?.Invoke(this, new InstrumentProcedureEventArgs { Procedure = procedure, Status = InstrumentProcedureStatus.Completed });
    }
}
