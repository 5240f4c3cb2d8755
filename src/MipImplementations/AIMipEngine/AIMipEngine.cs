/*
 * Wraps the platform's facades into one engine that a host uses to find an instrument, build or
 * open a session, check it, run it and export its report. The constructor loads the container, but
 * only the no-authorization, non-DDE edition creates the facade factory and subscribes to
 * instrument facade events. After that, DoLogin, then GetConnectedInstrumentsAsync (which creates
 * the per-instrument session and execution facades), then InitializeEventHandlers, then
 * ExecuteSessionPrepare and ExecuteSession are called in that order. Execution facade events are
 * re-raised as this class's own events. Flags such as _beforeExecutionDone and _aborting let
 * background waits coordinate with those events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Brimerel.MIP.Platform.Container;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.AI.AIEngine
{
    using Domain = Brimerel.MIP.Platform.Domain;

    /// <summary>
    /// Single-instrument engine. Every instrument, session and execution action goes through the
    /// facades obtained from _factory, so the facade-based members only work after the constructor
    /// has taken the edition branch that creates the factory.
    /// </summary>
    public class AIMipEngine : IAIEngine
    {
        /// <summary>
        /// Raised once for each execution response, paired with the serial number of the execution
        /// service that produced it.
        /// </summary>
        public event EventHandler<Tuple<string, ResponseEventArgs>> NewResponse;
        /// <summary>
        /// Raised from AllDataSavedAsync after the session has its ExecutionEnd time and Saved
        /// state set and the engine has been released.
        /// </summary>
        public event EventHandler<Tuple<IList<ExecutionLog>, Session>> AllDataSaved;
        /// <summary>
        /// Raised with a null argument, either when the selected instrument is updated or when an
        /// info update shows it is no longer in a usable state.
        /// </summary>
        public event EventHandler<string> InstrumentChanged;
        public event EventHandler<string> LogEntry;
        public event EventHandler LoginReady;
        public event EventHandler<StepStartedEventArgs> StepStarted;
        public event EventHandler<StepEndedEventArgs> StepEnded;
        /// <summary>
        /// Relays loop iteration changes from the execution facade unchanged.
        /// </summary>
        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;
        public event EventHandler<string> ExecutionError;
        /// <summary>
        /// Raised by the polling timer with fresh connection info and the full instrument
        /// description of the selected instrument.
        /// </summary>
        public event EventHandler<Tuple<InstrumentInfo, Instrument>> InstrumentInfoUpdate;
        /// <summary>
        /// Raised only for GetFilterWheelStatus procedures that have completed; the handler drops
        /// every other procedure notification.
        /// </summary>
        public event EventHandler<InstrumentProcedureEventArgs> InstrumentProcedureUpdated;
        /// <summary>
        /// Carries human-readable status text, such as "Instrument not connected", pause notices
        /// and user action waits.
        /// </summary>
        public event EventHandler<string> NewStatusEvent;

        /// <summary>
        /// Stays null unless the constructor took the no-authorization, non-DDE branch, so login,
        /// discovery and reporting all depend on that edition.
        /// </summary>
        protected FacadeFactory _factory;
        protected ISessionFacade _sessionFacade;
        protected IExecutionFacade _executionFacade;
        /// <summary>
        /// Created once in the constructor and placed into every per-serial facade list, so the
        /// same instance serves every instrument.
        /// </summary>
        protected IInstrumentFacade _instrumentFacade;
        protected ISessionBrowserFacade _sessionBrowserFacade;

        /// <summary>
        /// This field contains information about the instrument.
        /// </summary>
        protected InstrumentInfo _instrumentInfo;
        /// <summary>
        /// Full description of the selected instrument. GetConnectedInstrumentsAsync reloads it,
        /// and it is cleared together with _instrumentInfo when that instrument reports Available.
        /// </summary>
        protected Instrument _instrument;
        /// <summary>
        /// Serial passed to GetConnectedInstrumentsAsync. While it is set, info updates for that
        /// serial replace _instrumentInfo whatever their state.
        /// </summary>
        protected string _predefinedInstrumentId;

        private User _user;
        private Session _session;
        /// <summary>
        /// Stays null until InitializeStatusEventTimer creates it, and only runs once
        /// InstrumentConnectionReady enables it.
        /// </summary>
        private Timer _instrumentInfoUpdateTimer;

        /// <summary>
        /// Indicates if a step is currently running or not.
        /// This is used to avoid stepStarted and stepEnded events without previous sends.
        /// </summary>
        private bool _stepRunning;

        /// <summary>
        /// Indicates if a reconnection is in progress
        /// </summary>
        private bool _resetting;
        /// <summary>
        /// Set to false by ExecuteSessionPrepare and to true only after ExecuteSession has stored
        /// _session; AllDataSavedAsync waits on it before touching _session.
        /// </summary>
        private bool _beforeExecutionDone;
        /// <summary>
        /// Set by Abort before it requests the abort and cleared by the SessionAborted handler.
        /// Abort's wait loop ends only when that handler runs.
        /// </summary>
        private bool _aborting;
        /// <summary>
        /// Set to true by the GetConnectedInstrumentsEvent handler; GetKnownInstruments polls it to
        /// know the serial list is filled.
        /// </summary>
        private bool _instrumentsReceived;

        /// <summary>
        /// Maps an instrument serial to the facades created for it, so that Close can hand them
        /// back to the factory for disposal; each serial gets one entry.
        /// </summary>
        protected Dictionary<string, IList<IFacade>> _facades = new Dictionary<string, IList<IFacade>>();

        /// <summary>
        /// Marks the container as running as a service, loads the application, and derives the
        /// edition flags from the container's application version before any facade exists.
        /// </summary>
        public AIMipEngine(string assemblyName, Version assemblyVersion)
        {
            ContainerCreator.RunningAsService = true;
            ApplicationVersion = assemblyVersion.ToString();
            ApplicationName = assemblyName;
            KnownInstrumentSerialNumbers = new List<string>();

            ContainerCreator containerCreator = ContainerCreator.DefaultInstance;

            containerCreator.ApplicationLoaded();
            IsDde = containerCreator.ApplicationVersion == Domain.ApplicationVersion.DDE;
            IsNoAuthorization = containerCreator.ApplicationVersion == Domain.ApplicationVersion.NoAuthorization;

            // Only this edition gets a factory, an instrument facade and default settings; in any
            // other edition those fields keep their default values.
            if (IsNoAuthorization && !IsDde)
            {
                _factory = new FacadeFactory(System.Threading.Tasks.TaskScheduler.Default);
                
                _instrumentFacade = _factory.GetInstrumentFacade();
                _instrumentFacade.InstrumentInfoUpdate += instrumentFacade_InstrumentInfoUpdate;
                _instrumentFacade.InstrumentUpdated += new EventHandler<Instrument>(instrumentFacade_InstrumentUpdated);
                _instrumentFacade.InstrumentProcedure += instrumentFacade_InstrumentProcedure;

                //Default values
                UserActionDelay = 30;
                // CreateSession maps StepTypeId to a step: 1 absorbance, 2 fluorescence, 3
                // luminescence, 4 AlphaScreen; any other value creates no step.
                StepTypeId = 1; //1 for Absorbance
                _instrumentInfoUpdateTimer = null; // Start this after a fully defined instrument is selected
            }
        }

        /// <summary>
        /// Detaches from the instrument facade and the timer, drops the execution subscriptions,
        /// and then runs the same shutdown as Close.
        /// </summary>
        ~AIMipEngine()
        {
            if (_instrumentFacade != null)
            {
                _instrumentFacade.InstrumentInfoUpdate -= instrumentFacade_InstrumentInfoUpdate;
                // A newly built delegate still removes the earlier subscription, because delegates
                // compare equal when their target and method match.
                _instrumentFacade.InstrumentUpdated -= new EventHandler<Instrument>(instrumentFacade_InstrumentUpdated);
                _instrumentFacade.InstrumentProcedure -= instrumentFacade_InstrumentProcedure;
                if (_instrumentInfoUpdateTimer != null) _instrumentInfoUpdateTimer.Elapsed -= instrumentInfoUpdateTimer_Elapsed;
                _instrumentInfoUpdateTimer?.Stop();
            }

            DisposeEventHandlers();

            Close();
        }

        /// <summary>
        /// Always reports simulator support; ConnectToSimulator delegates to the instrument facade.
        /// </summary>
        public bool HasSimulator => true;

        /// <summary>
        /// Read from the default container on each access rather than cached.
        /// </summary>
        public IEnumerable<string> SupportedProductIds => ContainerCreator.DefaultInstance.SupportedProductIds;

        /// <summary>
        /// This method returns a value to test if an instrument is connected.
        /// This method returns false if instrumentInfo == null or if it has a bad status.
        /// </summary>
        public bool IsInstrumentConnectionOk
        {
            get
            {
                // Available counts as not connected here, in line with the info update handler,
                // which clears the selection when the selected instrument turns Available.
                return _instrumentInfo != null && (_instrumentInfo.State != Domain.InstrumentState.Disabled
                    && _instrumentInfo.State != Domain.InstrumentState.Incompatible
                    && _instrumentInfo.State != Domain.InstrumentState.Installing
                    && _instrumentInfo.State != Domain.InstrumentState.Missing
                    && _instrumentInfo.State != Domain.InstrumentState.SignalLost
                    && _instrumentInfo.State != Domain.InstrumentState.Available);
            }
        }

        /// <summary>
        /// A looser test than IsInstrumentConnectionOk: Disabled, Incompatible and SignalLost still
        /// count as available here, and only Available, Missing and Installing do not.
        /// </summary>
        public bool IsConnectionAvailable => _instrumentInfo != null && (_instrumentInfo.State != Domain.InstrumentState.Available
                    && _instrumentInfo.State != Domain.InstrumentState.Missing
                    && _instrumentInfo.State != Domain.InstrumentState.Installing);

        public string ApplicationVersion { get; set; }

        public string ApplicationName { get; set; }

        public int UserActionDelay { get; set; }

        /// <summary>
        /// One-shot target path. ExecuteSessionPrepare and CreateSession read it and then reset it
        /// to empty, so each value is used by one save only.
        /// </summary>
        public string OutputSessionPath { get; set; }

        public string ExportFormat { get; set; }

        /// <summary>
        /// Filled only by GetKnownInstruments, which clears it at the start.
        /// </summary>
        protected List<string> KnownInstrumentSerialNumbers { get; set; }

        public bool IsNoAuthorization { get; set; }

        public bool IsDde { get; set; }

        public int StepTypeId { get; set; }

        /// <summary>
        /// CreateSession uses it as the absorbance wavelength, or as the fluorescence excitation
        /// wavelength; a value of zero or less keeps the step's defaults.
        /// </summary>
        public int Wavelength1 { get; set; }

        /// <summary>
        /// Used only as the fluorescence emission wavelength, and only when Wavelength1 is also
        /// positive.
        /// </summary>
        public int Wavelength2 { get; set; }

        /// <summary>
        /// Matched against a filter's Position when CreateSession picks the photometric or
        /// AlphaScreen filter.
        /// </summary>
        public int FilterPosition { get; set; }

        /// <summary>
        /// Set to true in ExecuteSessionPrepare.
        /// </summary>
        public bool IsExecuting { get; set; }

        /// <summary>
        /// Returns false for every serial until GetKnownInstruments has run.
        /// </summary>
        public bool IsInstrumentSerialNumberValid(string serialNumber) => this.KnownInstrumentSerialNumbers.Contains(serialNumber);

        /// <summary>
        /// Resolves the Windows account's SID, loads the matching platform user and installs it as
        /// the thread principal. It then recovers interrupted sessions and reports each of them
        /// before raising LoginReady. If the SID cannot be resolved, the method only writes a
        /// console line and LoginReady is never raised.
        /// </summary>
        public void DoLogin()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            string sid = string.Empty;

            try
            {
                // Translates the account name to its security identifier. Any failure leaves sid
                // empty, which skips the whole login below.
                sid = ((SecurityIdentifier)new NTAccount(identity.Name).Translate(typeof(SecurityIdentifier))).ToString();
            }
            catch (Exception)
            {
                Console.WriteLine("Cannot get SID, login failed");
            }

            if (!string.IsNullOrEmpty(sid))
            {
                var task = _factory.GetLoginFacade().GetUser(new UserLoginInfo { UserDomainName = identity.Name, UserSid = sid });
                // Blocks until the login facade has returned the user.
                _user = task.Result;
                PlatformPrincipal principal = new PlatformPrincipal { Identity = new PlatformIdentity(_user) };
                // Sets the default principal for threads of the current application domain, so
                // later work runs as the platform user.
                AppDomain.CurrentDomain.SetThreadPrincipal(principal);
                Console.WriteLine("Login ready");

                var sessionFacade = _factory.GetSessionFacade();
                // Runs the recovery on the thread pool and blocks until it returns the recovered
                // session paths.
                var sessionPaths = Task.Run(() => sessionFacade.RecoverInterruptedSessions()).Result;

                var numberOfInterruptedSessionsFound = sessionPaths.Count();
                if (numberOfInterruptedSessionsFound > 0)
                {
                    // Picks the plural ending by count: 1 gives "Found 1 unfinished session.", and
                    // 3 gives "Found 3 unfinished sessions.".
                    Console.WriteLine($"Found {numberOfInterruptedSessionsFound} unfinished session{(numberOfInterruptedSessionsFound == 1 ? string.Empty : "s")}.");
                }

                foreach (var sessionPath in sessionPaths)
                {
                    var message = $"Recovered session: {sessionPath}";
                    Console.WriteLine(message);
                    LogEntry?.Invoke(this, message);
                }

                // Raised only on this path, after every recovered path has been logged.
                LoginReady?.Invoke(this, null);
            }
        }

        /// <summary>
        /// Subscribes this engine to every execution facade event it relays. It does nothing while
        /// _executionFacade is null, so it has to run after GetConnectedInstrumentsAsync; calling
        /// it twice subscribes twice, and each event is then relayed twice.
        /// </summary>
        public void InitializeEventHandlers()
        {
            if (_executionFacade != null)
            {
                _executionFacade.NewResponse += executionFacade_NewResponse;
                _executionFacade.AllDataSaved += executionFacade_AllDataSaved;
                _executionFacade.StepStarted += executionFacade_StepStarted;
                _executionFacade.StepEnded += executionFacade_StepEnded;
                _executionFacade.CurrentLoopIteration += executionFacade_CurrentLoopIteration;
                _executionFacade.UserActionRequired += executionFacade_UserActionRequired;
                _executionFacade.ExecutionError += executionFacade_ExecutionError;
                _executionFacade.CommunicationError += executionFacade_CommunicationError;
                _executionFacade.SessionAborted += _executionFacade_SessionAborted;
            }

        }

        /// <summary>
        /// Reverses InitializeEventHandlers handler for handler; it does nothing when no execution
        /// facade exists.
        /// </summary>
        public void DisposeEventHandlers()
        {
            if (_executionFacade != null)
            {
                _executionFacade.NewResponse -= executionFacade_NewResponse;
                _executionFacade.AllDataSaved -= executionFacade_AllDataSaved;
                _executionFacade.StepStarted -= executionFacade_StepStarted;
                _executionFacade.StepEnded -= executionFacade_StepEnded;
                _executionFacade.CurrentLoopIteration -= executionFacade_CurrentLoopIteration;
                _executionFacade.UserActionRequired -= executionFacade_UserActionRequired;
                _executionFacade.ExecutionError -= executionFacade_ExecutionError;
                _executionFacade.CommunicationError -= executionFacade_CommunicationError;
                _executionFacade.SessionAborted -= _executionFacade_SessionAborted;
            }
        }

        /// <summary>
        /// Releases the engine, disposes the facades for the currently selected serial, and then
        /// disposes the shared default container.
        /// </summary>
        public void Close()
        {
            ReleaseEngine();
            // Only the entry for the current serial is disposed; entries for instruments selected
            // earlier stay in _facades.
            if (_instrumentInfo != null && _facades.ContainsKey(_instrumentInfo.SerialNumber))
            {
                DisposeFacades(_instrumentInfo.SerialNumber);
            }
            ContainerCreator.DefaultInstance.Dispose();
        }

        /// <summary>
        /// Starts the engine release without awaiting it; ReleaseEngineAsync is the awaited form.
        /// </summary>
        public void ReleaseEngine()
        {
            if (_executionFacade != null)
            {
                _executionFacade.ReleaseEngine();
            }
        }

        /// <summary>
        /// Ends a reconnection started by ReconnectInstrument, which re-enables the "not connected"
        /// notices. It then starts status polling if a usable instrument is selected.
        /// </summary>
        public void InstrumentConnectionReady()
        {
            if (_resetting)
                _resetting = false;

            if (IsInstrumentConnectionOk && _instrumentInfoUpdateTimer != null)
            {
                if (!_instrumentInfoUpdateTimer.Enabled)
                {
                    // Polls once right away, so the first InstrumentInfoUpdate does not wait a
                    // full interval; the handler never reads its event arguments, so null is
                    // accepted.
                    instrumentInfoUpdateTimer_Elapsed(this, null);
                    _instrumentInfoUpdateTimer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds KnownInstrumentSerialNumbers from the instrument facade's
        /// GetConnectedInstrumentsEvent, not from the awaited return value. It then polls every 200
        /// ms, and the loop ends only once the handler has added the serials and set the flag.
        /// </summary>
        public async Task GetKnownInstruments()
        {
            _instrumentsReceived = false;
            KnownInstrumentSerialNumbers.Clear();

            // Each call attaches one more handler; the handler adds every serial in the event's
            // result to the list.
            _instrumentFacade.GetConnectedInstrumentsEvent += (object s, GenericEvent<IEnumerable<InstrumentInfo>> e) =>
            {
                foreach (var serialNumber in e.Result.Select(x => x.SerialNumber).ToList())
                {
                    KnownInstrumentSerialNumbers.Add(serialNumber);
                }
                _instrumentsReceived = true;
            };
            await _instrumentFacade.GetConnectedInstruments();
            while (!_instrumentsReceived)
            {
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Selects the working instrument (the one matching engineId, or the first connected one if
        /// engineId is empty) and makes sure its facades exist. It then returns a summary of each
        /// connected instrument of the same product. When nothing matches, _instrumentInfo becomes
        /// null and an empty list comes back.
        /// </summary>
        public async Task<IEnumerable<AIInstrumentInfo>> GetConnectedInstrumentsAsync(string engineId = "")
        {
            var connectedInstruments = await _instrumentFacade.GetConnectedInstruments();
            if (!string.IsNullOrEmpty(engineId))
            {
                // Exact serial match; the id is also remembered, so later info updates for that
                // serial are accepted.
                _instrumentInfo = connectedInstruments.Where(x => x.SerialNumber.CompareTo(engineId) == 0).FirstOrDefault();
                _predefinedInstrumentId = engineId;

            }
            else
            {
                _instrumentInfo = connectedInstruments.FirstOrDefault();
            }

            if (_instrumentInfo == null)
            {
                // _instrumentInfo is now null, so IsInstrumentConnectionOk is false and
                // facade-dependent calls need a new selection.
                return new List<AIInstrumentInfo>();
            }

            // Facades are created once per serial; a later call for a serial already present
            // reuses the fields as they stand.
            if (!_facades.ContainsKey(_instrumentInfo.SerialNumber))
            {
                // Resolves the product from the product id and the type name, the same way
                // CreateSession does, so both facades match the instrument type.
                _sessionFacade = this._factory.GetSessionFacade(InstrumentIdentification.GetProduct(this._instrumentInfo.InstType.ProductId, this._instrumentInfo.InstType.Name));
                _executionFacade = this._factory.GetExecutionFacade(InstrumentIdentification.GetProduct(this._instrumentInfo.InstType.ProductId, this._instrumentInfo.InstType.Name));
                _sessionBrowserFacade = this._factory.GetSessionBrowserFacade();
                _facades.Add(_instrumentInfo.SerialNumber, new List<IFacade>() { _sessionFacade, _executionFacade, _instrumentFacade, _sessionBrowserFacade });
            }

            var aiInstruments = new List<AIInstrumentInfo>();

            // Keeps the instruments that share the selected one's product id and do not have the
            // Installing flag set in their state.
            var instruments = connectedInstruments.Where(x => x.InstType.ProductId == this._instrumentInfo.InstType.ProductId
            && !x.State.HasFlag(InstrumentState.Installing));
            foreach (var instrument in instruments)
            {
                //Exclude the instrument attached to another plate reader
                if (_instrumentInfo.InstType.ProductId == 374 && _instrumentInfo.InstType.Name.Equals(instrument.InstType.Name, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    continue;
                }

                // _instrument is reused as a scratch variable while the loop fetches each
                // instrument's details.
                this._instrument = await _instrumentFacade.GetInstrument(instrument.SerialNumber);
                aiInstruments.Add(new AIInstrumentInfo
                {
                    FirmwareVersion = $"{this._instrument.MajorVersion}.{this._instrument.MinorVersion:D2}.{this._instrument.Build}",
                    InstrumentProductId = instrument.InstType.ProductId,
                    Manufacturer = instrument.SerialNumber,
                    Name = this._instrument.Name,
                    SerialNumber = instrument.SerialNumber
                });
            }

            // Restores _instrument to the selected instrument after the loop has overwritten it.
            this._instrument = await _instrumentFacade.GetInstrument(_instrumentInfo.SerialNumber);
            return aiInstruments;
        }

        /// <summary>
        /// For a real instrument not already reconnecting, sets _resetting, which silences "not
        /// connected" notices until InstrumentConnectionReady clears it, and asks the facade to
        /// reconnect. In every case it then forgets the current session.
        /// </summary>
        public async Task ReconnectInstrument(string serial, bool simulator)
        {
            if (!_resetting && !simulator)
            {
                _resetting = true;
                await _instrumentFacade.TryInstrumentReconnection(serial);
            }

            _session = null;
        }

        public async Task<bool> ConnectToSimulator(string serialNumber)
        {
            return await _instrumentFacade.ConnectSimulator(serialNumber);
        }

        /// <summary>
        /// Binds the execution engine to the selected serial, opens the session file, and either
        /// saves it as a new file or returns it as it was loaded. It returns null when the facades
        /// or the selected instrument are missing, and returns Success false when the file cannot
        /// be opened.
        /// </summary>
        public async Task<RetValSessionBoolString> ExecuteSessionPrepare(string filePath, string serial, short pid, bool saveSession = true)
        {
            // Resets the flag, so that an AllDataSaved event for the coming run waits until
            // ExecuteSession has stored the session.
            _beforeExecutionDone = false;
            IsExecuting = true;

            if (_sessionFacade != null && _executionFacade != null && _instrumentInfo != null)
            {
                await _executionFacade.SetEngine(this._instrumentInfo.SerialNumber);

                var session = SessionExtensionMethods.GetSession(filePath, true, true, true, true);

                if (session == null)
                {
                    return new RetValSessionBoolString
                    {
                        Success = false,
                        Message = $"Cannot open session with the given path: {filePath}",
                        Session = null
                    };
                }
                if (saveSession)
                {
                    // A session recorded for another serial is moved to the selected instrument,
                    // with a status warning, before it is saved.
                    if (session.Instrument.SerialNumber.CompareTo(_instrument.SerialNumber) != 0)
                    {
                        var message = $"ExecuteMethod warning: the specified instrument is not same as the instrument used in the session.";
                        NewStatusEvent(null, message);
                        session.Instrument = _instrument;
                    }
                    // always save to new session file (with incremented filename)
                    string sessionPathNew;
                    if (string.IsNullOrEmpty(OutputSessionPath))
                    {
                        // With no output path set, the new file name is derived from the path the
                        // session was loaded from.
                        sessionPathNew = Domain.Helpers.GetNewFileName(session.GetLoadedPath());
                        return await _sessionFacade.SessionSaveAs(session, string.Empty, sessionPathNew);
                    }
                    else
                    {
                        var sessionPath = OutputSessionPath;
                        // The one-shot path is cleared before saving, so the next call falls back
                        // to the derived name.
                        this.OutputSessionPath = string.Empty;
                        return await _sessionFacade.SessionSaveAs(session, string.Empty, sessionPath);
                    }

                }

                // With saveSession false, the loaded session is returned unsaved and reported as a
                // success.
                return await Task.FromResult(new RetValSessionBoolString() { Message = String.Empty, Session = session, Success = true });
            }

            return null;
        }

        /// <summary>
        /// Checks the protocol's filters against the instrument's filters first. If any are
        /// missing, it returns only those warnings and skips the facade checks; otherwise it
        /// returns the execution facade's general pre-execution results. An instrument whose first
        /// filter container is absent or empty skips the local check entirely.
        /// </summary>
        public async Task<IList<PreExecutionInformation>> ExecuteRunPreExecutionCheck(Session session)
        {
            // Pre-checking for Alpha, Photometric, Lumino and TRF filters
            var filterMeasurementSteps =
                session.Protocol.Steps.Where(
                    x => x.IsProtocolStep() &&
                        (x.Type == StepType.AlphaMeasurementStep || x.Type == StepType.PhotometricAbsorbanceMeasurementStep || x.Type == StepType.TRFMeasurementStep || x.Type == StepType.LuminescenceMeasurementStep))
                    .ToList();
            // No filter-based steps means the local check is skipped and only the facade checks
            // run.
            if (filterMeasurementSteps.Count > 0)
            {
                // FirstOrDefault after Select keeps only the filter list of the first step of each
                // type, so later steps of the same type are not checked here.
                var alphaFilters = filterMeasurementSteps.Where(x => x.Type == StepType.AlphaMeasurementStep).Select(x => x as AlphaFilterMeasurementStep).Select(x => x.Filters).FirstOrDefault();
                var photometricFilters = filterMeasurementSteps.Where(x => x.Type == StepType.PhotometricAbsorbanceMeasurementStep).Select(x => x as PhotometricFilterMeasurementStep).Select(x => x.Filters).FirstOrDefault();
                var luminoFilters = filterMeasurementSteps.Where(x => x.Type == StepType.LuminescenceMeasurementStep).Select(x => x as LuminometricMeasurementStep).Select(x => x.Filters).FirstOrDefault();
                var trfFilterPairs = filterMeasurementSteps.Where(x => x.Type == StepType.TRFMeasurementStep).Select(x => x as TRFFilterMeasurementStep).Select(x => x.Filters).FirstOrDefault();

                // Compares against the first filter container of the first module that has one.
                var instrumentFilterWheel = _instrument.InstrumentModules.Where(x => x.FilterContainers.Count > 0).Select(x => x.FilterContainers).FirstOrDefault();
                var preExecutionInformation = new List<PreExecutionInformation>();
                if (instrumentFilterWheel?.Count > 0 && instrumentFilterWheel.First().Filters.Count > 0)
                {
                    if (alphaFilters != null && alphaFilters.Count > 0)
                    {
                        // Check alpha step filters
                        foreach (var filter in alphaFilters)
                        {
                            // A match needs the same position and wavelength plus an equal
                            // bandwidth; an instrument filter with a null bandwidth matches a step
                            // bandwidth of 0. For example, step filter position 3, 680 nm,
                            // bandwidth 0 matches instrument position 3, 680 nm, bandwidth null.
                            if (!instrumentFilterWheel.First().Filters.Any(x => x.Position == filter.FilterPosition && x.Wavelength == filter.Wavelength && (x.Bandwidth == filter.Bandwidth || (x.Bandwidth == null && filter.Bandwidth == 0))))
                            {
                                var tempPreExecutionInformation = new PreExecutionInformation(PreExecutionInformationType.GeneralWarning)
                                {
                                    Message = $"Alpha step's filter in position {filter.FilterPosition.ToString()} cannot be found from the instrument. "
                                };
                                preExecutionInformation.Add(tempPreExecutionInformation);
                            }
                        }
                    }

                    if (photometricFilters != null && photometricFilters.Count > 0)
                    {
                        // Check photometric step's filters
                        foreach (var filter in photometricFilters)
                        {
                            // Absorbance filters are compared by position and wavelength only;
                            // bandwidth is ignored.
                            if (!instrumentFilterWheel.First().Filters.Any(x => x.Position == filter.FilterPosition && x.Wavelength == filter.Wavelength))
                            {
                                var tempPreExecutionInformation = new PreExecutionInformation(PreExecutionInformationType.GeneralWarning)
                                {
                                    Message = $"Absorbance step's filter in position {filter.FilterPosition.ToString()} cannot be found from the instrument. "
                                };
                                preExecutionInformation.Add(tempPreExecutionInformation);
                            }
                        }
                    }

                    if (luminoFilters != null && luminoFilters.Count > 0)
                    {
                        // Check lumino step's filters
                        foreach (var filter in luminoFilters)
                        {
                            if (!instrumentFilterWheel.First().Filters.Any(x => x.Position == filter.FilterPosition && x.Wavelength == filter.Wavelength && (x.Bandwidth == filter.Bandwidth || (x.Bandwidth == null && filter.Bandwidth == 0))))
                            {
                                var tempPreExecutionInformation = new PreExecutionInformation(PreExecutionInformationType.GeneralWarning)
                                {
                                    Message = $"Lumino measurement step's filter in position {filter.FilterPosition.ToString()} cannot be found from the instrument. "
                                };
                                preExecutionInformation.Add(tempPreExecutionInformation);
                            }
                        }
                    }

                    // TRF emission filters are checked against the excitation/emission module's
                    // wheel filters, not against the container used above, and every TRF step is
                    // checked.
                    var instrumentFilters = _instrument.GetFilters(InstrumentModuleType.ExcitationEmission, FilterContainerType.Wheel);

                    var trfSteps = session.Protocol.Steps
                        .Where(x => x.IsProtocolStep() && x.Type == StepType.TRFMeasurementStep && x as TRFFilterMeasurementStep != null).ToList();
                    foreach (var item in trfSteps)
                    {
                        var trfStep = item as TRFFilterMeasurementStep;
                        // Finds the first pair whose emission filter has no corresponding
                        // instrument filter, so each TRF step adds at most one warning.
                        var filterContainerMissing = trfStep.Filters.FirstOrDefault(filterPair =>
                            {
                                return !instrumentFilters.Any(instrumentFilter =>
                                {
                                    return filterPair.EmissionFilter.IsCorresponding(instrumentFilter);
                                });
                            });

                        if (filterContainerMissing != null)
                        {
                            var missingEmissionFilter = filterContainerMissing.EmissionFilter;
                            var tempPreExecutionInformation = new PreExecutionInformation(PreExecutionInformationType.GeneralWarning)
                            {
                                Message = $"TRF measurement step's filter in position {missingEmissionFilter.FilterPosition.ToString()} cannot be found from the instrument. "
                            };
                            preExecutionInformation.Add(tempPreExecutionInformation);
                        }
                    }
                    // Instrument's filter wheel does not have any corresponding filter according to the protocol steps
                    if (preExecutionInformation.Count > 0)
                    {
                        // Returning here skips the execution facade's general checks.
                        return preExecutionInformation;
                    }
                }
            }

            // General check by ExecutionFacade
            var results = await _executionFacade.RunPreExecutionChecks(session, _sessionFacade.GetProtocolRules(session));

            return results;
        }

        /// <summary>
        /// Prepares the session with its initialized protocol steps, renumbers the steps when an
        /// InitializeMultiple step exists, stores the session and starts it. A failed preparation
        /// returns false and leaves _session unchanged.
        /// </summary>
        public async Task<bool> ExecuteSession(Session session)
        {
            var executeSucceeded = await _executionFacade.ExecuteSessionPrepare(session, Helpers.InitializeProtocolSteps(session).ToList());
            //BUG 74409: After InitializeMultiple the protocol steps need adjusting to include the new ids
            if (!executeSucceeded)
            {
                return false;
            }

            if (session.Protocol.ProtocolSteps.Where(x => x.Type == StepType.InitializeMultipleStep).Count() > 0)
            {
                // Replaces the session with one whose steps carry the ids created by
                // InitializeMultiple.
                session = Helpers.UpdateSessionSteps(session);
            }

            _session = session;
            var result = _executionFacade.ExecuteSession(_session);
            // Set only after ExecuteSession returns; an AllDataSaved event that arrives earlier
            // waits in AllDataSavedAsync until _session is final.
            _beforeExecutionDone = true;
            return result;
        }

        /// <summary>
        /// Resumes a paused run and, if the engine is executing, requests a session abort. It then
        /// waits in 500 ms steps until the SessionAborted handler clears _aborting. Any exception
        /// from the abort request is swallowed.
        /// </summary>
        public async Task Abort()
        {
            if (await HasEngine())
            {
                // Unpauses before aborting, so a paused engine can process the abort.
                await Pause(false);

                if (_executionFacade.IsEngineExecuting())
                {
                    try
                    {
                        _aborting = true;

                        await _executionFacade.Abort(AbortType.SessionAbort);

                        while (_aborting)
                        {
                            await Task.Delay(500);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // The session is forgotten whether or not an abort was needed.
            _session = null;
        }

        public async Task<bool> HasEngine()
        {
            // Wraps the synchronous facade check in a completed task.
            return await Task.FromResult(_executionFacade.HasEngine());
        }

        public async Task Pause(bool pause)
        {
            await _executionFacade.Pause(pause);
        }

        public async Task ReleaseEngineAsync()
        {
            if (_executionFacade != null)
            {
                // Awaited form of ReleaseEngine, used by AllDataSavedAsync before it raises
                // AllDataSaved.
                await _executionFacade.ReleaseEngine();
            }
        }

        /// <summary>
        /// Builds the list of report sections and asks the session facade for the export bytes.
        /// Without onlySelected, every step section is exported. With it, the session's saved
        /// auto-export choices are used, or, when no choices are saved, every step section plus
        /// seven fixed sections.
        /// </summary>
        public async Task<byte[]> GetReport(Session session, bool onlySelected = false, ExportCommand type = ExportCommand.ExportHtmlResource)
        {
            var authorization = ContainerCreator.DefaultInstance.PlatformContainer.GetExportedValue<IAuthorization>();
            // The returned user is not used here.
            authorization.GetCurrentUser();

            var uiData = await GetUIData();

            var reportOrder = new List<ReportExportType>();

            foreach (var stepType in Helpers.OrderSteps(session))
            {
                reportOrder.Add(stepType);
            }

            var reportResultSections = new List<ReportExportType>();

            if (onlySelected)
            {
                // Advanced once per Plate entry whether or not it is selected, so the nth Plate
                // entry is paired with the nth ordered step. Example: Plate (off), Notes (on),
                // Plate (on) exports Notes and the second step's results.
                var indexToReportOrder = 0;
                var sessionXmlData = session.GetXmlData();

                if (sessionXmlData.AutoExportSettings.ReportResultSections == null)
                {
                    // Assigns the same list object, so the fixed sections below are appended after
                    // the step sections.
                    reportResultSections = reportOrder;
                    reportResultSections.Add(new ReportExportType { Type = Domain.ExportReportType.Conclusion });
                    reportResultSections.Add(new ReportExportType { Type = Domain.ExportReportType.Methods });
                    reportResultSections.Add(new ReportExportType { Type = Domain.ExportReportType.Notes });  // This section replaces the old "Session Notes"  section
                    reportResultSections.Add(new ReportExportType { Type = Domain.ExportReportType.Description });  // This section replaces the old "Description"  section
                    reportResultSections.Add(new ReportExportType { Type = Domain.ExportReportType.Sites });  // This section replaces the old "Site Notes"  section
                    reportResultSections.Add(new ReportExportType { Type = Domain.ExportReportType.Content });  // This section replaces the old "Plate Notes"  section
                    reportResultSections.Add(new ReportExportType { Type = Domain.ExportReportType.ResultSummary });
                }
                else
                {
                    foreach (var item in sessionXmlData.AutoExportSettings.ReportResultSections)
                    {
                        // Item1 is the section type and Item2 the selected flag; Item3 to Item5
                        // are used only for Plate entries. Calculation result entries are never
                        // added.
                        if (item.Item1 != Domain.ExportReportType.CalculationResult)
                        {
                            if (item.Item1 == Domain.ExportReportType.Plate)
                            {
                                // Only check if step-type is selected to include results from the plate or not
                                var tempExportReport = new ReportExportType { Type = ExportReportType.Plate, ExportList = item.Item3, ExportTimes = item.Item4, ExportRows = item.Item5, ResultGuid = reportOrder[indexToReportOrder].ResultGuid };
                                indexToReportOrder++;
                                if (item.Item2)
                                {
                                    reportResultSections.Add(tempExportReport);
                                }
                            }
                            else
                            {
                                if (item.Item2)
                                {
                                    reportResultSections.Add(new ReportExportType { Type = item.Item1 });
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                reportResultSections = reportOrder;
            }

            var reportResults = await _sessionFacade.GetExportData(session, reportResultSections, uiData, type, null);

            // The raw export bytes of the requested format; GetReportAniML decodes them as UTF-8.
            return reportResults.SessionExportData;
        }

        /// <summary>
        /// Converts the current session's default HTML-resource report to AniML. When _session is
        /// null (for example after Abort or ReconnectInstrument), an empty string is converted
        /// instead.
        /// </summary>
        public async Task<string> GetReportAniML()
        {
            byte[] report = null;
            var result = string.Empty;

            if (_session != null)
            {
                report = await GetReport(_session);

                result = Helpers.ConvertXMLResultToAniML(Encoding.UTF8.GetString(report));
            }
            else
            {
                result = Helpers.ConvertXMLResultToAniML(string.Empty);
            }

            return result;
        }

        /// <summary>
        /// Starts a reports procedure for the filter wheel and measurement reports; nothing is
        /// returned here, and this class forwards only completed GetFilterWheelStatus
        /// notifications.
        /// </summary>
        public async Task GetErrors()
        {
            var getReports = new List<ReportType>();
            getReports.Add(ReportType.FilterWheel);
            getReports.Add(ReportType.FinnishMeasurement);
            await _instrumentFacade.ExecuteInstrumentProcedure(_instrumentInfo.SerialNumber, new GetReportsProcedure(getReports));
        }

        /// <summary>
        /// Creates a session with one measurement step chosen by StepTypeId and set up from
        /// FilterPosition or the wavelengths, and saves it under a new file name derived from
        /// OutputSessionPath. With readPlate false, it also adds a plate with one blank sample in
        /// the well at wellIndex. On success the message holds the saved path.
        /// </summary>
        public async Task<RetValBoolString> CreateSession(bool readPlate = true, int wellIndex = 0)
        {
            var session = await _sessionFacade.CreateNewSession(InstrumentIdentification.GetProduct(this._instrumentInfo.InstType.ProductId, this._instrumentInfo.InstType.Name));
            session.Instrument = this._instrument;
            session.Version = this.ApplicationVersion;
            var protocolRules = _sessionFacade.GetProtocolRules(session);
            var protocolManager = _sessionFacade.GetProtocolManager(session.Protocol, protocolRules);

            var supportedSteps = protocolRules.GetAvailableStepTypes();

            var stepName = string.Empty;
            var stepType = StepType.Unknown;
            // The session already exists when this check runs; the one-shot path is consumed only
            // after the check passes.
            if (string.IsNullOrEmpty(OutputSessionPath))
            {
                return new RetValBoolString { Success = false, Message = "No output file path defined. Use SetParameters() command." };
            }
            var sessionPath = this.OutputSessionPath;
            this.OutputSessionPath = string.Empty;

            var appendStepAndPlate = true;

            switch (StepTypeId)
            {
                case 1:
                    // The filter-based absorbance step is preferred when the protocol rules
                    // support it; otherwise the multi-wavelength step is used.
                    if (supportedSteps.Contains(StepType.PhotometricAbsorbanceMeasurementStep))
                        stepType = StepType.PhotometricAbsorbanceMeasurementStep;
                    else
                        stepType = StepType.AbsorbanceMeasurementStep;
                    stepName = "Absorbance";
                    break;
                case 2:
                    stepType = StepType.FluorometricWLMeasurementStep;
                    stepName = "Fluorescence";
                    break;
                case 3:
                    stepType = StepType.LuminescenceMeasurementStep;
                    stepName = "Luminescence";
                    break;
                case 4:
                    stepType = StepType.AlphaMeasurementStep;
                    stepName = "AlphaScreen";
                    break;
            }

            // A StepTypeId outside 1 to 4, or a step the rules do not support, skips straight to
            // the null return.
            if (stepType != StepType.Unknown && supportedSteps.Contains(stepType))
            {
                var newStepId = protocolManager.AddStep(stepType, stepName, default, default);

                var newStep = session.Protocol.ProtocolSteps.Single(p => p.Id == newStepId);

                switch (newStep.Type)
                {
                    case StepType.PhotometricAbsorbanceMeasurementStep:
                        var instrumentModule = _instrument.InstrumentModules.Where(x => x.MeasurementTechnologyTypes == MeasurementTechnologyTypes.Photometric).FirstOrDefault();
                        if (instrumentModule != null)
                        {
                            // The filter is taken by FilterPosition from the module's first
                            // container. If none matches, the step keeps its own filters, and it
                            // is saved only if that leaves at least one.
                            var filter = instrumentModule.FilterContainers.First().Filters.Where(x => x.Position == FilterPosition).FirstOrDefault();
                            if (filter != null)
                            {
                                var photometricFilter = new PhotometricFilter
                                {
                                    Id = filter.Id,
                                    FilterPosition = filter.Position,
                                    Name = filter.Name,
                                    Wavelength = filter.Wavelength,
                                };
                                ((PhotometricFilterMeasurementStep)newStep).Filters.Clear();
                                ((PhotometricFilterMeasurementStep)newStep).Filters.Add(photometricFilter);
                            }
                            if (((PhotometricFilterMeasurementStep)newStep).Filters.Count == 0)
                            {
                                appendStepAndPlate = false;
                            }
                        }
                        break;
                    case StepType.AbsorbanceMeasurementStep:
                        // A Wavelength1 of zero or less keeps the step's default wavelengths.
                        if (Wavelength1 > 0)
                        {
                            var photometricWavelength = new PhotometricWavelength
                            {
                                Id = Guid.NewGuid(),
                                Wavelength = Wavelength1
                            };
                            ((PhotometricMultiWavelengthMeasurementStep)newStep).Wavelengths.Clear();
                            ((PhotometricMultiWavelengthMeasurementStep)newStep).Wavelengths.Add(photometricWavelength);
                        }
                        break;
                    case StepType.FluorometricWLMeasurementStep:
                        // Both wavelengths must be positive; otherwise the step's default pair
                        // stays.
                        if (Wavelength1 > 0 && Wavelength2 > 0)
                        {
                            var fluorometricWLDetectPair = new FluorometricWavelengthPair
                            {
                                Id = Guid.NewGuid(),
                                ExcitationWavelength = Wavelength1,
                                EmissionWavelength = Wavelength2
                            };
                            ((FluorometricMultiWLMeasurementStep)newStep).Wavelengths.Clear();
                            ((FluorometricMultiWLMeasurementStep)newStep).Wavelengths.Add(fluorometricWLDetectPair);
                        }
                        break;
                    case StepType.AlphaMeasurementStep:
                        var alphaInstrumentModule = _instrument.InstrumentModules.Where(x => x.MeasurementTechnologyTypes == MeasurementTechnologyTypes.AlphaScreen).FirstOrDefault();
                        if (alphaInstrumentModule != null)
                        {
                            var filter = alphaInstrumentModule.FilterContainers.First().Filters.Where(x => x.Position == FilterPosition).FirstOrDefault();
                            if (filter != null)
                            {
                                var alphaFilter = new AlphaFilter()
                                {
                                    Id = filter.Id,
                                    Bandwidth = filter.Bandwidth ?? 0,
                                    FilterPosition = filter.Position,
                                    Name = filter.Name,
                                    Wavelength = filter.Wavelength
                                };
                                ((AlphaFilterMeasurementStep)newStep).Filters.Clear();
                                ((AlphaFilterMeasurementStep)newStep).Filters.Add(alphaFilter);
                            }
                            if (((AlphaFilterMeasurementStep)newStep).Filters.Count == 0)
                            {
                                appendStepAndPlate = false;
                            }
                        }
                        break;
                }

                if (appendStepAndPlate)
                {
                    // always save to new session file (with incremented filename)
                    var sessionPathNew = Domain.Helpers.GetNewFileName(sessionPath);
                    var retVal = await _sessionFacade.SessionSaveAs(session, string.Empty, sessionPathNew);

                    if (!retVal.Success)
                    {
                        return new RetValBoolString { Success = false, Message = retVal.Message };
                    }

                    // With readPlate false, a single blank sample is placed in the chosen well,
                    // and the saved session is updated.
                    if (!readPlate)
                    {
                        var plateTemplate = retVal.Session.PlateLayout.PlateTemplates.First();
                        // wellIndex is 1-based and must lie between 1 and the template's
                        // WellCount.
                        if (wellIndex <= 0)
                        {
                            return new RetValBoolString { Success = false, Message = "Well index cannot be zero or negative." };
                        }
                        if (wellIndex > plateTemplate.WellCount)
                        {
                            return new RetValBoolString { Success = false, Message = "Well index too big for this plate." };
                        }

                        // Row-major, zero-based conversion: with WellCountX 12, wellIndex 14 gives
                        // wellY = 13 / 12 = 1 and wellX = 13 − 12 = 1, that is, second row, second
                        // column.
                        var wellY = (wellIndex - 1) / plateTemplate.WellCountX;
                        var wellX = (wellIndex - 1) - (wellY * plateTemplate.WellCountX);

                        // Set Attached session
                        _sessionFacade.AttachedSessionId = retVal.Session.Id;
                        var layoutManager = _sessionFacade.GetLayoutManager();
                        layoutManager.EditLayout(retVal.Session);
                        var plateId = layoutManager.AddPlate(null, default, -1);
                        var plate = layoutManager.GetPlate(plateId);
                        plate.Name = "Plate 1";
                        var well = plate.Wells.Where(w => w.WellLocationX == wellX && w.WellLocationY == wellY).FirstOrDefault();
                        var sample = layoutManager.AddSample(plate.Id, new WellCoordinate(wellX, wellY), retVal.Session.PlateLayout.SampleGroups, SampleType.Blank, "Blank1", -1, -1, string.Empty);
                        well.Replicate.Sample = sample;
                        // Removing and re-adding the well moves it to the end of the plate's Wells
                        // list, with the sample assigned.
                        plate.Wells.Remove(well);
                        plate.Wells.Add(well);
                        // The layout keeps just this new plate.
                        retVal.Session.PlateLayout.Plates.Clear();
                        retVal.Session.PlateLayout.Plates.Add(plate);

                        var result = await _sessionFacade.UpdateSession(retVal.Session, string.Empty, null);

                        if (!result.Success)
                        {
                            // The facade's own message is replaced with a generic one.
                            return new RetValBoolString { Success = false, Message = "Encountered unknown error." };
                        }
                    }

                    return new RetValBoolString { Success = true, Message = retVal.Session.GetLoadedPath() };
                }
            }

            // Reached when no step was created or a required filter was not found; nothing is
            // saved in that case.
            return null;
        }

        public async Task<ApplicationSettings> GetApplicationSettings()
        {
            var settingsFacade = this._factory.GetSettingsFacade(string.Empty);
            if (settingsFacade != null)
            {
                // Returns null when the factory yields no settings facade.
                return await settingsFacade.GetApplicationSettings();
            }
            return null;
        }

        /// <summary>
        /// Tracks the selected instrument's state changes. An Available update for the selected
        /// serial clears the selection, and accepted updates replace _instrumentInfo. When not
        /// reconnecting, a selection that is no longer usable raises InstrumentChanged and a "not
        /// connected" status, except for Busy updates.
        /// </summary>
        private void instrumentFacade_InstrumentInfoUpdate(object sender, InstrumentInfoEventArgs e)
        {
            if (e.Instrument == null)
            {
                NewStatusEvent(this, "Instrument not connected");
                return;
            }

            if (_instrument != null && _instrumentInfo != null && e.Instrument != null)
            {
                // Available is treated as a disconnect; clearing both fields makes
                // IsInstrumentConnectionOk false.
                if (e.Instrument.SerialNumber == _instrument.SerialNumber && e.Instrument.State == Domain.InstrumentState.Available)
                {
                    _instrument = null;
                    _instrumentInfo = null;
                }
            }

            // With a predefined id, only updates for that serial replace the selection, whatever
            // their state. Without one, any differing update that lacks the Available flag does.
            // Neither case applies once the selection has been cleared above.
            if ((!string.IsNullOrEmpty(_predefinedInstrumentId) && e.Instrument.SerialNumber.CompareTo(_predefinedInstrumentId) == 0 && _instrumentInfo != null && _instrumentInfo != e.Instrument)
             || (string.IsNullOrEmpty(_predefinedInstrumentId) && _instrumentInfo != null && _instrumentInfo != e.Instrument && !e.Instrument.State.HasFlag(Domain.InstrumentState.Available)))
            {
                _instrumentInfo = e.Instrument;
            }

            // No notices are raised while a reconnection started by ReconnectInstrument is in
            // progress.
            if (!_resetting)
            {
                if (!IsInstrumentConnectionOk && NewStatusEvent != null)
                {
                    // Busy updates are not reported as disconnects.
                    if (e.Instrument.State != Domain.InstrumentState.Busy)
                    {
                        InstrumentChanged(this, null);
                        NewStatusEvent(this, "Instrument not connected");
                    }
                }
            }
        }

        private void instrumentFacade_InstrumentUpdated(object sender, Instrument e)
        {
            if (InstrumentChanged != null)
            {
                // && binds tighter than ||, so this fires for the selected serial, or for any
                // instrument when none is selected.
                if (_instrument != null && e.SerialNumber == _instrument.SerialNumber || _instrument == null)
                {
                    InstrumentChanged(this, null);
                }
            }
        }

        /// <summary>
        /// Polling tick. When the connection is usable and someone listens, it fetches fresh
        /// connection info and details for the selected instrument and raises InstrumentInfoUpdate.
        /// When the connection is not usable, it posts a "not connected" status instead. With no
        /// InstrumentInfoUpdate subscriber, it does nothing.
        /// </summary>
        private async void instrumentInfoUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (InstrumentInfoUpdate != null && IsInstrumentConnectionOk)
            {
                if (_instrument != null)
                {
                    var connectedInstruments = await _instrumentFacade.GetConnectedInstruments();
                    var instrument = await _instrumentFacade.GetInstrument(_instrument.SerialNumber);
                    // No event is raised when the selected serial is missing from the connected
                    // list.
                    var instrumentInfo = connectedInstruments.Where(x => x.SerialNumber == _instrument.SerialNumber).FirstOrDefault();
                    if (instrumentInfo != null)
                    {
                        InstrumentInfoUpdate(this, new Tuple<InstrumentInfo, Instrument>(instrumentInfo, instrument));
                    }
                }
            }
            else if (InstrumentInfoUpdate != null && !IsInstrumentConnectionOk)
            {
                NewStatusEvent(this, "Instrument not connected");
            }
        }

        private void instrumentFacade_InstrumentProcedure(object sender, InstrumentProcedureEventArgs e)
        {
            // Every other procedure, and any procedure that has not completed, is ignored.
            if (e.Procedure == InstrumentAsyncProcedures.GetFilterWheelStatus && e.Status == InstrumentProcedureStatus.Completed)
            {
                InstrumentProcedureUpdated(this, e);
            }
        }

        private void executionFacade_AllDataSaved(object sender, EventArgs e)
        {
            // Runs the wait on the thread pool, so the facade's event call returns without
            // blocking.
            Task.Run(() => AllDataSavedAsync(sender, e));
        }

        /// <summary>
        /// Waits until ExecuteSession has stored the session, stamps its end time, adds the Saved
        /// flag, releases the engine, and raises AllDataSaved with the session's execution logs.
        /// </summary>
        private async Task AllDataSavedAsync(object sender, EventArgs e)
        {
            var serialNumber = (sender as IExecutionService).SerialNumber();
            // Checks every 100 ms until ExecuteSession has stored the session.
            while (!_beforeExecutionDone)
            {
                await Task.Delay(100);
            }
            _session.ExecutionEnd = DateTime.UtcNow;
            _session.State |= SessionState.Saved;
            await ReleaseEngineAsync();
            var tuple = new Tuple<IList<ExecutionLog>, Session>(_session.ExecutionLogs, _session);
            AllDataSaved(this, tuple);
        }

        private void executionFacade_NewResponse(object sender, ResponseEventArgs e)
        {
            // The sender is cast to the execution service so that the response can be tagged with
            // its serial number.
            var serialNumber = (sender as IExecutionService).SerialNumber();
            if (NewResponse != null)
            {
                NewResponse.Invoke(this, Tuple.Create(serialNumber, e));
            }
        }

        private void executionFacade_StepStarted(object sender, StepStartedEventArgs e)
        {
            StepStarted(this, e);
            // The flag is set after the event is raised, so the next StepEnded is forwarded.
            _stepRunning = true;
        }

        private void executionFacade_StepEnded(object sender, StepEndedEventArgs e)
        {
            if (_stepRunning)
            {
                StepEnded(this, e);
                // Clearing the flag forwards repeated end events for one step only once.
                _stepRunning = false;
            }
        }

        private void executionFacade_CurrentLoopIteration(object sender, StepIterationChangedEventArgs e)
        {
            CurrentLoopIteration(this, e);
        }

        /// <summary>
        /// Answers every user action request automatically. A timed pause waits for its PauseTime
        /// (zero when absent); a real user action waits UserActionDelay seconds when that value is
        /// positive. Either way the package is marked to continue and handed back.
        /// </summary>
        private async void executionFacade_UserActionRequired(object sender, UserActionEventArgs e)
        {
            if (!e.UserActionPackage.UserAction)
            {
                var pauseTime = e.UserActionPackage.PauseTime ?? TimeSpan.Zero;
                // For example, a PauseTime of 90 seconds gives "PauseStep, wait 90 seconds".
                var message = $"PauseStep, wait {pauseTime.TotalSeconds} seconds";
                if (!string.IsNullOrEmpty(e.UserActionPackage.Message))
                {
                    message += $". Message: {e.UserActionPackage.Message}";
                }
                NewStatusEvent(this, message);
                await Task.Delay(pauseTime);
            }
            else
            {
                if (UserActionDelay > 0)
                {
                    var message = $"User's action needed, waiting {UserActionDelay} seconds";
                    if (!string.IsNullOrEmpty(e.UserActionPackage.Message))
                    {
                        message += $". Message: {e.UserActionPackage.Message}";
                    }
                    NewStatusEvent(this, message);

                    // Seconds are converted to milliseconds, so the default of 30 waits 30000 ms.
                    await Task.Delay(UserActionDelay * 1000);
                }
            }

            // Both branches continue, so the run never stops for a person to respond.
            e.UserActionPackage.Continue = true;
            await _executionFacade.HandlerUserAction(e.UserActionPackage);
        }

        private void executionFacade_ExecutionError(object sender, ExecutionErrorEventArgs e)
        {
            // The error message is parsed as a numeric code; a null message gives code 0.
            int errorCode = Convert.ToInt32(e.ErrorMessage);
            String executionErrorMessage = string.Empty;
            try
            {
                // Looks up the code's description through the instrument facade for the selected
                // serial; any exception falls back to a message that contains the raw code.
                executionErrorMessage = _instrumentFacade.GetTranslatedErrorMessage(_instrumentInfo.SerialNumber, errorCode, true, false);
            }
            catch (Exception)
            {
                executionErrorMessage = $"Error code: {e.ErrorMessage}, cannot find the error description";
            }
            finally
            {
                // Raised in finally, so the error is reported with either the translated or the
                // fallback text.
                ExecutionError(this, executionErrorMessage);
            }
        }

        private void executionFacade_CommunicationError(object sender, CommunicationMessageEventArgs e)
        {
            // The event's details are not forwarded; a fixed message is sent instead.
            ExecutionError(this, $"Instrument connection lost during the execution");
        }

        private async void _executionFacade_SessionAborted(object sender, SessionAbortedEventArgs e)
        {
            // Clearing the flag ends Abort's wait loop; the session then gets its end time and the
            // Aborted flag.
            _aborting = false;
            _session.ExecutionEnd = DateTime.UtcNow;
            _session.State |= SessionState.Aborted;
        }

        /// <summary>
        /// Creates the polling timer with the given interval in milliseconds and attaches the
        /// handler; the timer stays stopped until InstrumentConnectionReady enables it.
        /// </summary>
        public void InitializeStatusEventTimer(int timer)
        {
            _instrumentInfoUpdateTimer = new Timer(timer);
            _instrumentInfoUpdateTimer.Elapsed += instrumentInfoUpdateTimer_Elapsed;
        }
        /// <summary>
        /// Removes the serial's entry, then returns each of its facades to the factory for
        /// disposal; the serial must be present, as Close checks before calling.
        /// </summary>
        private void DisposeFacades(string serial)
        {
            var facades = _facades[serial];
            _facades.Remove(serial);
            foreach (IFacade facade in facades)
            {
                _factory.DisposeFacade(facade);
            }
        }

        /// <summary>
        /// Copies the number formats and laboratory details from the application settings, together
        /// with this engine's name and version, for use in report export.
        /// </summary>
        private async Task<ReportExportUiData> GetUIData()
        {
            var uiData = await this._factory.GetSettingsFacade(string.Empty).GetApplicationSettings();
            return new ReportExportUiData
            {
                ApplicationName = ApplicationName,
                ApplicationVersion = ApplicationVersion,
                PhotometricDataNumberFormat = uiData.PhotometricDataNumberFormat,
                AlphaScreenDataNumberFormat = uiData.AlphaScreenDataNumberFormat,
                FluorometricDataNumberFormat = uiData.FluorometricDataNumberFormat,
                LuminescenceDataNumberFormat = uiData.LuminescenceDataNumberFormat,
                TrfDataNumberFormat = uiData.TrfDataNumberFormat,
                CalculatedDataNumberFormat = uiData.CalculatedDataNumberFormat,
                CalculatedDataNumberFormatType = uiData.CalculatedDataNumberFormatType,
                LaboratoryAddress = uiData.LaboratoryAddress,
                LaboratoryEmail = uiData.LaboratoryEmail,
                LaboratoryName = uiData.LaboratoryName,
                LaboratoryPhoneNumber = uiData.LaboratoryPhoneNumber
            };
        }
    }
}
