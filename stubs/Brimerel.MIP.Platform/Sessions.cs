// Stand-in of the Brimerel MIP platform (host program): sessions, their protocol and plate layout, JSON session files and XML export.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brimerel.MIP.Reader.Domain;
using Newtonsoft.Json;

namespace Brimerel.MIP.Platform.Domain
{
    [Flags]
    public enum SessionState
    {
        None = 0,
        Saved = 1,
        Aborted = 2
    }

    public enum StepType
    {
        Unknown,
        Read,
        Filter,
        Condition,
        AreaScan,
        LineScan,
        Scan,
        PlcMeasurement,
        InitializeMultipleStep,
        AbsorbanceMeasurementStep,
        PhotometricAbsorbanceMeasurementStep,
        FluorometricWLMeasurementStep,
        LuminescenceMeasurementStep,
        AlphaMeasurementStep,
        TRFMeasurementStep
    }

    public enum SampleType
    {
        Unknown,
        Blank
    }

    public enum ExportReportType
    {
        Result,
        Plate,
        CalculationResult,
        Conclusion,
        Methods,
        Notes,
        Description,
        Sites,
        Content,
        ResultSummary
    }

    public enum ExportCommand
    {
        ExportHtmlResource,
        ExportToXml,
        ExportToPdf,
        ExportToBitmap,
        ExportToMolecularDevicesJsonV1_0
    }

    public class Entity
    {
        public Guid Id { get; set; }
    }

    public interface INode
    {
        Step Parent { get; }

        int OrderNumber { get; }
    }

    public class Step : Entity, INode
    {
        public string Name { get; set; }

        public StepType Type { get; set; }

        public Step Parent { get; set; }

        public int OrderNumber { get; set; }

        public bool IsProtocolStep() => this is ProtocolStep;

        public bool IsResultStep() => this is ResultStep;
    }

    public class ProtocolStep : Step
    {
        [JsonIgnore]
        public ProtocolStep ParentStep => Parent as ProtocolStep;

        public virtual bool CanHaveResults() => false;
    }

    /// <summary>
    /// A calculation on a protocol step's results or on another result step; OrderNumber counts among the results of the same parent.
    /// </summary>
    public class ResultStep : Step
    {
    }

    public interface IAreaStep
    {
        List<WellLocation> WellLocations { get; }
    }

    public interface IKineticLoopStep
    {
    }

    public class WellLocation
    {
        public Plate Plate { get; set; }
    }

    public class ReadStep : ProtocolStep, IAreaStep
    {
        public List<WellLocation> WellLocations { get; set; } = new List<WellLocation>();
    }

    public class KineticLoopStep : ReadStep, IKineticLoopStep
    {
    }

    public class Tree<T> where T : Entity
    {
        public List<Node<T>> Roots { get; } = new List<Node<T>>();
    }

    public class Node<T> where T : Entity
    {
        public Node(T item, Node<T> parent)
        {
            Item = item;
            Parent = parent;
        }

        public T Item { get; }

        public Node<T> Parent { get; }

        public Guid Id => Item.Id;

        public List<Node<T>> Childs { get; } = new List<Node<T>>();
    }

    public class Protocol
    {
        public List<ProtocolStep> ProtocolSteps { get; set; } = new List<ProtocolStep>();

        public List<ResultStep> ResultSteps { get; set; } = new List<ResultStep>();

        [JsonIgnore]
        public IEnumerable<Step> Steps => ProtocolSteps.Cast<Step>().Concat(ResultSteps);

        public ResultStep GetResultStep(Guid id) => ResultSteps.FirstOrDefault(x => x.Id == id);
    }

    public class PlateTemplate
    {
        public Guid Id { get; set; }

        public int WellCount { get; set; }

        public int WellCountX { get; set; }
    }

    public class Sample
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public SampleType Type { get; set; }
    }

    public class SampleGroup
    {
        public SampleType Type { get; set; }

        public List<Sample> Samples { get; set; } = new List<Sample>();
    }

    public class Replicate
    {
        public Sample Sample { get; set; }
    }

    public class Well
    {
        public int WellLocationX { get; set; }

        public int WellLocationY { get; set; }

        public Replicate Replicate { get; set; }
    }

    public class Plate
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public int PlateNumber { get; set; }

        public List<Well> Wells { get; set; } = new List<Well>();

        /// <summary>
        /// A plate of the template, every well with an empty replicate.
        /// </summary>
        internal static Plate Create(PlateTemplate template, string name, int plateNumber)
        {
            var plate = new Plate { Id = Guid.NewGuid(), Name = name, PlateNumber = plateNumber };
            for (var well = 0; well < template.WellCount; well++)
            {
                plate.Wells.Add(new Well { WellLocationX = well % template.WellCountX, WellLocationY = well / template.WellCountX, Replicate = new Replicate() });
            }
            return plate;
        }
    }

    public class PlateLayout
    {
        public List<PlateTemplate> PlateTemplates { get; set; } = new List<PlateTemplate>();

        public List<Plate> Plates { get; set; } = new List<Plate>();

        public List<SampleGroup> SampleGroups { get; set; } = new List<SampleGroup>();
    }

    public class WellCoordinate
    {
        public WellCoordinate(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; }

        public int Y { get; }
    }

    public class WellReading
    {
        public int PlateNumber { get; set; }

        public int WellLocationX { get; set; }

        public int WellLocationY { get; set; }

        public double Value { get; set; }
    }

    public class ExecutionLog
    {
        public DateTime Time { get; set; }

        public string Message { get; set; }
    }

    public class AutoExportSettings
    {
        /// <summary>
        /// Each section: its type, whether it is included, and whether it exports lists, times and rows.
        /// </summary>
        public List<Tuple<ExportReportType, bool, bool, bool, bool>> ReportResultSections { get; set; }
    }

    public class SessionXmlData
    {
        public AutoExportSettings AutoExportSettings { get; set; } = new AutoExportSettings();
    }

    public class Session
    {
        internal static readonly JsonSerializerSettings FileSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            Formatting = Formatting.Indented
        };

        private string _loadedPath;

        public Guid Id { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public User User { get; set; }

        public Instrument Instrument { get; set; }

        public Protocol Protocol { get; set; } = new Protocol();

        public PlateLayout PlateLayout { get; set; } = new PlateLayout();

        public SessionState State { get; set; }

        public DateTime? ExecutionStart { get; set; }

        public DateTime? ExecutionEnd { get; set; }

        public List<ExecutionLog> ExecutionLogs { get; set; } = new List<ExecutionLog>();

        public SessionXmlData XmlData { get; set; } = new SessionXmlData();

        public string GetLoadedPath() => _loadedPath;

        public SessionXmlData GetXmlData() => XmlData;

        internal void Save(string path)
        {
            File.WriteAllText(path, JsonConvert.SerializeObject(this, FileSettings));
            _loadedPath = path;
        }

        internal static Session Load(string path)
        {
            var session = JsonConvert.DeserializeObject<Session>(File.ReadAllText(path), FileSettings);
            session._loadedPath = path;
            return session;
        }
    }

    public static class SessionExtensionMethods
    {
        /// <summary>
        /// The session of a session file; null where the file is missing or unreadable.
        /// </summary>
        public static Session GetSession(string path, bool loadProtocol, bool loadLayout, bool loadResults, bool loadLogs)
        {
            try
            {
                return Session.Load(path);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class ProtocolRules
    {
        private readonly List<StepType> _stepTypes;

        internal ProtocolRules(List<StepType> stepTypes)
        {
            _stepTypes = stepTypes;
        }

        public List<StepType> GetAvailableStepTypes() => _stepTypes;
    }

    public class ProtocolManager
    {
        private readonly Protocol _protocol;

        internal ProtocolManager(Protocol protocol)
        {
            _protocol = protocol;
        }

        /// <summary>
        /// Adds a step of the type under the parent step (none for Guid.Empty) at the position among its siblings (the end where it is out of range).
        /// </summary>
        public Guid AddStep(StepType type, string name, Guid parentId, int position)
        {
            ProtocolStep step;
            switch (type)
            {
                case StepType.Read: step = new ReadStep(); break;
                case StepType.AbsorbanceMeasurementStep: step = new PhotometricMultiWavelengthMeasurementStep(); break;
                case StepType.PhotometricAbsorbanceMeasurementStep: step = new PhotometricFilterMeasurementStep(); break;
                case StepType.FluorometricWLMeasurementStep: step = new FluorometricMultiWLMeasurementStep(); break;
                case StepType.LuminescenceMeasurementStep: step = new LuminometricMeasurementStep(); break;
                case StepType.AlphaMeasurementStep: step = new AlphaFilterMeasurementStep(); break;
                case StepType.TRFMeasurementStep: step = new TRFFilterMeasurementStep(); break;
                default: step = new ProtocolStep(); break;
            }
            step.Id = Guid.NewGuid();
            step.Name = name;
            step.Type = type;
            step.Parent = _protocol.ProtocolSteps.FirstOrDefault(x => x.Id == parentId);
            var siblings = _protocol.ProtocolSteps.Where(x => x.Parent == step.Parent).ToList();
            step.OrderNumber = position < 0 || position > siblings.Count ? siblings.Count : position;
            foreach (var sibling in siblings.Where(x => x.OrderNumber >= step.OrderNumber))
            {
                sibling.OrderNumber++;
            }
            _protocol.ProtocolSteps.Add(step);
            return step.Id;
        }
    }

    public class LayoutManager
    {
        private Session _session;

        public void EditLayout(Session session)
        {
            _session = session;
        }

        /// <summary>
        /// Adds a plate of the template (the session's first where null) at the position (the end where negative).
        /// </summary>
        public Guid AddPlate(PlateTemplate template, string name, int position)
        {
            var plates = _session.PlateLayout.Plates;
            var plate = Plate.Create(template ?? _session.PlateLayout.PlateTemplates.First(), name, plates.Count);
            plates.Insert(position < 0 ? plates.Count : position, plate);
            return plate.Id;
        }

        public Plate GetPlate(Guid plateId) => _session.PlateLayout.Plates.First(x => x.Id == plateId);

        /// <summary>
        /// A new sample of the type, in the group of that type.
        /// </summary>
        public Sample AddSample(Guid plateId, WellCoordinate coordinate, List<SampleGroup> groups, SampleType type, string name, int groupIndex, int replicateIndex, string description)
        {
            var sample = new Sample { Id = Guid.NewGuid(), Name = name, Type = type };
            var group = groups.FirstOrDefault(x => x.Type == type);
            if (group == null)
            {
                group = new SampleGroup { Type = type };
                groups.Add(group);
            }
            group.Samples.Add(sample);
            return sample;
        }
    }

    public class ReportExportType
    {
        public ExportReportType Type { get; set; }

        public Guid ResultGuid { get; set; }

        public bool ExportList { get; set; }

        public bool ExportTimes { get; set; }

        public bool ExportRows { get; set; }

        public string XmlData { get; set; }
    }

    public class ExportResult
    {
        public byte[] SessionExportData { get; set; }
    }

    /// <summary>
    /// The sessions whose run began and has not ended, one path a line in the platform's data folder.
    /// </summary>
    internal static class RunJournal
    {
        private static readonly object Lock = new object();

        private static string FilePath => Path.Combine(Helpers.DataFolder(), "RunningSessions.txt");

        public static void Add(string sessionPath)
        {
            lock (Lock)
            {
                File.AppendAllLines(FilePath, new[] { sessionPath });
            }
        }

        public static void Remove(string sessionPath)
        {
            lock (Lock)
            {
                File.WriteAllLines(FilePath, TakeAll().Where(x => x != sessionPath));
            }
        }

        public static List<string> TakeAll()
        {
            lock (Lock)
            {
                var paths = File.Exists(FilePath) ? File.ReadAllLines(FilePath).ToList() : new List<string>();
                File.Delete(FilePath);
                return paths;
            }
        }
    }

    public interface ISessionBrowserFacade : IFacade
    {
    }

    public class SessionBrowserFacade : ISessionBrowserFacade
    {
    }

    public interface ISessionFacade : IFacade
    {
        Guid AttachedSessionId { get; set; }

        Task<Session> CreateNewSession(Product product);

        ProtocolRules GetProtocolRules(Session session);

        ProtocolManager GetProtocolManager(Protocol protocol, ProtocolRules rules);

        Task<RetValSessionBoolString> SessionSaveAs(Session session, string comment, string path);

        Task<RetValBoolString> UpdateSession(Session session, string comment, string signature);

        LayoutManager GetLayoutManager();

        IEnumerable<string> RecoverInterruptedSessions();

        Task<ExportResult> GetExportData(Session session, List<ReportExportType> sections, ReportExportUiData uiData, ExportCommand command, string templatePath);
    }

    public class SessionFacade : ISessionFacade
    {
        private readonly LayoutManager _layoutManager = new LayoutManager();

        public Guid AttachedSessionId { get; set; }

        public Task<Session> CreateNewSession(Product product)
        {
            var template = new PlateTemplate { Id = Guid.NewGuid(), WellCount = 96, WellCountX = 12 };
            var session = new Session
            {
                Id = Guid.NewGuid(),
                User = (Thread.CurrentPrincipal?.Identity as PlatformIdentity)?.User
                    ?? new User { Name = $"{Environment.UserDomainName}\\{Environment.UserName}" },
                PlateLayout = { PlateTemplates = { template } }
            };
            session.PlateLayout.Plates.Add(Plate.Create(template, "Plate 1", 0));
            return Task.FromResult(session);
        }

        public ProtocolRules GetProtocolRules(Session session) => new ProtocolRules(SimulatedReader.StepTypes(session.Instrument.SerialNumber));

        public ProtocolManager GetProtocolManager(Protocol protocol, ProtocolRules rules) => new ProtocolManager(protocol);

        public Task<RetValSessionBoolString> SessionSaveAs(Session session, string comment, string path)
        {
            try
            {
                session.Name = Path.GetFileNameWithoutExtension(path);
                session.Save(path);
                return Task.FromResult(new RetValSessionBoolString { Success = true, Message = path, Session = session });
            }
            catch (Exception e)
            {
                return Task.FromResult(new RetValSessionBoolString { Success = false, Message = e.Message, Session = session });
            }
        }

        public Task<RetValBoolString> UpdateSession(Session session, string comment, string signature)
        {
            var result = SessionSaveAs(session, comment, session.GetLoadedPath()).Result;
            return Task.FromResult(new RetValBoolString { Success = result.Success, Message = result.Message });
        }

        public LayoutManager GetLayoutManager() => _layoutManager;

        public IEnumerable<string> RecoverInterruptedSessions() => RunJournal.TakeAll();

        /// <summary>
        /// The session as UTF-8 XML: one element a section, a result's readings formatted as the ui data says, and the layout's samples.
        /// </summary>
        public Task<ExportResult> GetExportData(Session session, List<ReportExportType> sections, ReportExportUiData uiData, ExportCommand command, string templatePath)
        {
            var sessionElement = new XElement("Session", new XAttribute("name", session.Name ?? string.Empty));
            foreach (var section in sections)
            {
                var step = session.Protocol.Steps.FirstOrDefault(x => x.Id == section.ResultGuid);
                var hasResults = section.Type == ExportReportType.Result || section.Type == ExportReportType.Plate;
                var sectionElement = new XElement("Section",
                    new XAttribute("name", hasResults && step != null ? step.Name : section.Type.ToString()),
                    new XAttribute("type", section.Type));
                if (hasResults)
                {
                    sectionElement.Add(session.PlateLayout.SampleGroups.SelectMany(x => x.Samples).Select(x => new XElement("Sample", new XAttribute("name", x.Name))));
                    var format = NumberFormat(step, uiData);
                    foreach (var reading in (step as MeasurementStep)?.Readings ?? new List<WellReading>())
                    {
                        sectionElement.Add(new XElement("Well",
                            new XAttribute("plate", reading.PlateNumber), new XAttribute("x", reading.WellLocationX), new XAttribute("y", reading.WellLocationY),
                            reading.Value.ToString(format, CultureInfo.InvariantCulture)));
                    }
                }
                sessionElement.Add(sectionElement);
            }
            var document = new XDocument(new XDeclaration("1.0", "utf-8", null), new XElement("Sessions", sessionElement));
            using (var stream = new MemoryStream())
            {
                using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
                {
                    document.Save(writer);
                }
                return Task.FromResult(new ExportResult { SessionExportData = stream.ToArray() });
            }
        }

        private static string NumberFormat(Step step, ReportExportUiData uiData)
        {
            switch (step?.Type)
            {
                case StepType.AbsorbanceMeasurementStep:
                case StepType.PhotometricAbsorbanceMeasurementStep:
                    return uiData.PhotometricDataNumberFormat;
                case StepType.FluorometricWLMeasurementStep:
                    return uiData.FluorometricDataNumberFormat;
                case StepType.LuminescenceMeasurementStep:
                    return uiData.LuminescenceDataNumberFormat;
                case StepType.AlphaMeasurementStep:
                    return uiData.AlphaScreenDataNumberFormat;
                case StepType.TRFMeasurementStep:
                    return uiData.TrfDataNumberFormat;
                default:
                    return uiData.CalculatedDataNumberFormat;
            }
        }
    }
}
