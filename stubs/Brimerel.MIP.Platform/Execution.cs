// Stand-in of the Brimerel MIP platform (host program): the run of a session on a simulated reader.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimerel.MIP.Reader.Domain;

namespace Brimerel.MIP.Platform.Domain
{
    public enum AbortType
    {
        SessionAbort
    }

    public enum PreExecutionInformationType
    {
        GeneralWarning
    }

    public class PreExecutionInformation
    {
        public PreExecutionInformation(PreExecutionInformationType type)
        {
            Type = type;
        }

        public PreExecutionInformationType Type { get; }

        public string Message { get; set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        public ProtocolStep Step { get; set; }

        public WellReading Reading { get; set; }
    }

    public class StepStartedEventArgs : EventArgs
    {
        public ProtocolStep Step { get; set; }
    }

    public class StepEndedEventArgs : EventArgs
    {
        public ProtocolStep Step { get; set; }
    }

    public class StepIterationChangedEventArgs : EventArgs
    {
    }

    public class UserActionPackage
    {
        public bool UserAction { get; set; }

        public TimeSpan? PauseTime { get; set; }

        public string Message { get; set; }

        public bool Continue { get; set; }
    }

    public class UserActionEventArgs : EventArgs
    {
        public UserActionPackage UserActionPackage { get; set; }
    }

    public class ExecutionErrorEventArgs : EventArgs
    {
        /// <summary>The reader's error code.</summary>
        public string ErrorMessage { get; set; }
    }

    public class CommunicationMessageEventArgs : EventArgs
    {
    }

    public class SessionAbortedEventArgs : EventArgs
    {
    }

    public interface IExecutionService
    {
        string SerialNumber();
    }

    public interface IExecutionFacade : IFacade
    {
        event EventHandler<ResponseEventArgs> NewResponse;

        event EventHandler AllDataSaved;

        event EventHandler<StepStartedEventArgs> StepStarted;

        event EventHandler<StepEndedEventArgs> StepEnded;

        event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        event EventHandler<UserActionEventArgs> UserActionRequired;

        event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        event EventHandler<CommunicationMessageEventArgs> CommunicationError;

        event EventHandler<SessionAbortedEventArgs> SessionAborted;

        Task SetEngine(string serialNumber);

        bool HasEngine();

        Task ReleaseEngine();

        Task<bool> ExecuteSessionPrepare(Session session, List<Guid> stepOrder);

        bool ExecuteSession(Session session);

        Task<IList<PreExecutionInformation>> RunPreExecutionChecks(Session session, ProtocolRules rules);

        bool IsEngineExecuting();

        Task Pause(bool pause);

        Task Abort(AbortType abortType);

        Task HandlerUserAction(UserActionPackage package);
    }

    /// <summary>
    /// Runs a session on the simulated reader that it holds as its engine; it is the sender of every run event.
    /// </summary>
    public class ExecutionFacade : IExecutionFacade, IExecutionService
    {
        private const int WellMilliseconds = 20;

        private readonly TaskScheduler _scheduler;
        private string _serialNumber;
        private List<Guid> _stepOrder;
        private volatile bool _executing;
        private volatile bool _paused;
        private volatile bool _aborting;

        public ExecutionFacade(TaskScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        public event EventHandler<ResponseEventArgs> NewResponse;

        public event EventHandler AllDataSaved;

        public event EventHandler<StepStartedEventArgs> StepStarted;

        public event EventHandler<StepEndedEventArgs> StepEnded;

#pragma warning disable CS0067 // the simulated run has no loops, user actions or connection to lose
        public event EventHandler<StepIterationChangedEventArgs> CurrentLoopIteration;

        public event EventHandler<UserActionEventArgs> UserActionRequired;

        public event EventHandler<CommunicationMessageEventArgs> CommunicationError;
#pragma warning restore CS0067

        public event EventHandler<ExecutionErrorEventArgs> ExecutionError;

        public event EventHandler<SessionAbortedEventArgs> SessionAborted;

        public string SerialNumber() => _serialNumber;

        public Task SetEngine(string serialNumber)
        {
            _serialNumber = serialNumber;
            return Task.CompletedTask;
        }

        public bool HasEngine() => _serialNumber != null;

        public Task ReleaseEngine()
        {
            _serialNumber = null;
            return Task.CompletedTask;
        }

        public Task<bool> ExecuteSessionPrepare(Session session, List<Guid> stepOrder)
        {
            _stepOrder = stepOrder;
            return Task.FromResult(_serialNumber != null && SimulatedReader.Find(_serialNumber) != null);
        }

        public bool ExecuteSession(Session session)
        {
            var reader = _serialNumber == null ? null : SimulatedReader.Find(_serialNumber);
            if (reader == null || _stepOrder == null || _executing)
            {
                return false;
            }
            _executing = true;
            _paused = _aborting = false;
            reader.Info.State = InstrumentState.Busy;
            session.ExecutionStart = DateTime.UtcNow;
            RunJournal.Add(session.GetLoadedPath());
            var steps = _stepOrder.Select(id => session.Protocol.ProtocolSteps.First(x => x.Id == id)).OfType<MeasurementStep>().ToList();
            Task.Factory.StartNew(() => Run(session, reader, steps), CancellationToken.None, TaskCreationOptions.LongRunning, _scheduler);
            return true;
        }

        public Task<IList<PreExecutionInformation>> RunPreExecutionChecks(Session session, ProtocolRules rules)
        {
            IList<PreExecutionInformation> warnings = session.Protocol.ProtocolSteps
                .Where(x => !rules.GetAvailableStepTypes().Contains(x.Type))
                .Select(x => new PreExecutionInformation(PreExecutionInformationType.GeneralWarning) { Message = $"The instrument cannot run the step {x.Name} ({x.Type})." })
                .ToList();
            return Task.FromResult(warnings);
        }

        public bool IsEngineExecuting() => _executing;

        public Task Pause(bool pause)
        {
            _paused = pause;
            return Task.CompletedTask;
        }

        public Task Abort(AbortType abortType)
        {
            _aborting = true;
            return Task.CompletedTask;
        }

        /// <summary>
        /// The simulated run asks for no user action, so there is none to answer.
        /// </summary>
        public Task HandlerUserAction(UserActionPackage package) => Task.CompletedTask;

        private void Run(Session session, SimulatedReader reader, List<MeasurementStep> steps)
        {
            try
            {
                Measure(session, reader, steps);
            }
            finally
            {
                reader.Info.State = InstrumentState.Idle;
                _executing = false;
            }
            // A run that the end of the process interrupted stays in the journal.
            RunJournal.Remove(session.GetLoadedPath());
        }

        private void Measure(Session session, SimulatedReader reader, List<MeasurementStep> steps)
        {
            foreach (var step in steps)
            {
                StepStarted?.Invoke(this, new StepStartedEventArgs { Step = step });
                var wavelength = step.MeasuredWavelength();
                if (wavelength != 0 && (wavelength < reader.MinWavelength || wavelength > reader.MaxWavelength))
                {
                    ExecutionError?.Invoke(this, new ExecutionErrorEventArgs { ErrorMessage = SimulatedReader.WavelengthOutOfRange.ToString() });
                    SessionAborted?.Invoke(this, new SessionAbortedEventArgs());
                    return;
                }
                step.Readings.Clear();
                foreach (var plate in session.PlateLayout.Plates)
                {
                    var wells = plate.Wells.Where(x => x.Replicate?.Sample != null).ToList();
                    foreach (var well in (wells.Count > 0 ? wells : plate.Wells).OrderBy(x => x.WellLocationY).ThenBy(x => x.WellLocationX))
                    {
                        while (_paused && !_aborting)
                        {
                            Thread.Sleep(WellMilliseconds);
                        }
                        if (_aborting)
                        {
                            SessionAborted?.Invoke(this, new SessionAbortedEventArgs());
                            return;
                        }
                        Thread.Sleep(WellMilliseconds);
                        var reading = new WellReading
                        {
                            PlateNumber = plate.PlateNumber,
                            WellLocationX = well.WellLocationX,
                            WellLocationY = well.WellLocationY,
                            Value = Math.Round(wavelength / 1000.0 + 0.1 * (well.WellLocationX + 1) + 0.01 * (well.WellLocationY + 1), 4)
                        };
                        step.Readings.Add(reading);
                        NewResponse?.Invoke(this, new ResponseEventArgs { Step = step, Reading = reading });
                    }
                }
                StepEnded?.Invoke(this, new StepEndedEventArgs { Step = step });
                session.ExecutionLogs.Add(new ExecutionLog { Time = DateTime.UtcNow, Message = $"{step.Name}: {step.Readings.Count} wells measured." });
            }
            session.Save(session.GetLoadedPath());
            AllDataSaved?.Invoke(this, EventArgs.Empty);
        }
    }
}
