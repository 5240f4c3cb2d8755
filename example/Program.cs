// Example automation host: creates the AI reader engine, prints its events, and runs one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.AI.AIEngine.Example
{
    /// <summary>
    /// Runs an interactive console host for the AI reader engine: each line from standard input is
    /// split on spaces, and its first word selects one engine call in Execute. Engine events are
    /// printed as "event name: value" as they arrive. Three static fields are shared by all
    /// commands. The engine is built once. The session is set by a successful run and read by
    /// report, print, mail and abort. The run-ended signal is completed by saved data, an execution
    /// error or an abort, and is read by wait. A session-based report therefore needs a successful
    /// run first.
    /// </summary>
    internal static class Program
    {
        private static AIReaderEngine _engine;
        /// <summary>
        /// Stays null until a run's prepare step succeeds, and keeps the last successful session
        /// after later failed runs.
        /// </summary>
        private static Session _session;
        /// <summary>
        /// Replaced at the start of each run. TrySetResult lets only the first of AllDataSaved,
        /// ExecutionError or abort decide the result, and later calls are ignored. The initial
        /// instance means a wait before any run just times out unless abort completes it.
        /// </summary>
        private static TaskCompletionSource<bool> _runEnded = new TaskCompletionSource<bool>();

        private static async Task Main()
        {
            // Handlers are attached before the first command is read, so events raised by any
            // command are printed.
            _engine = new AIReaderEngine("AIEngineExample", new Version(1, 0, 0));
            _engine.NewResponse += (s, e) => Print("NewResponse", $"{e.Item1} {e.Item2.Step.Name} plate {e.Item2.Reading.PlateNumber} x {e.Item2.Reading.WellLocationX} y {e.Item2.Reading.WellLocationY}: {e.Item2.Reading.Value}");
            // Completing with true is what lets a pending wait report that the run ended.
            _engine.AllDataSaved += (s, e) => { Print("AllDataSaved", $"{e.Item2.GetLoadedPath()} State {e.Item2.State}, ExecutionEnd {e.Item2.ExecutionEnd}, {e.Item1.Count} log entries"); _runEnded.TrySetResult(true); };
            _engine.InstrumentChanged += (s, e) => Print("InstrumentChanged", e);
            _engine.LogEntry += (s, e) => Print("LogEntry", e);
            _engine.LoginReady += (s, e) => Print("LoginReady", string.Empty);
            _engine.StepStarted += (s, e) => Print("StepStarted", e.Step.Name);
            _engine.StepEnded += (s, e) => Print("StepEnded", e.Step.Name);
            _engine.CurrentLoopIteration += (s, e) => Print("CurrentLoopIteration", string.Empty);
            // An execution error also ends the wait, but with false.
            _engine.ExecutionError += (s, e) => { Print("ExecutionError", e); _runEnded.TrySetResult(false); };
            _engine.InstrumentInfoUpdate += (s, e) => Print("InstrumentInfoUpdate", $"{e.Item1.SerialNumber} {e.Item1.State}, incubator {e.Item1.IncubatorTemperature}");
            _engine.InstrumentProcedureUpdated += (s, e) => Print("InstrumentProcedureUpdated", $"{e.Procedure} {e.Status}");
            _engine.NewStatusEvent += (s, e) => Print("NewStatusEvent", e);

            string line;
            // Input ends at end of stream or at a line that trims to exactly "close"; " close "
            // ends it, while "close now" is sent on as a command.
            while ((line = Console.ReadLine()) != null && line.Trim() != "close")
            {
                // RemoveEmptyEntries drops the pieces left by repeated spaces, so a blank line
                // yields no words and is skipped.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    if (words.Length > 0)
                    {
                        await Execute(words);
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // A command given too few words reads past the array in Execute, and the
                    // resulting IndexOutOfRangeException is reported by the command name; the loop
                    // then continues.
                    Console.WriteLine($"error: {words[0]} is missing an argument");
                }
                catch (Exception e)
                {
                    // GetBaseException shows the innermost cause, such as the FormatException from
                    // a bad number.
                    Console.WriteLine($"error: {e.GetBaseException().Message}");
                }
            }
            // Handlers are detached before Close so no events are printed during shutdown.
            _engine.DisposeEventHandlers();
            _engine.Close();
        }

        private static void Print(string name, object value) => Console.WriteLine($"event {name}: {value}");

        private static void PrintAll(IDictionary<string, string> values)
        {
            // An empty dictionary prints "(none)" instead of an empty line.
            Console.WriteLine(values.Count == 0 ? "(none)" : string.Join(Environment.NewLine, values.Select(x => $"{x.Key}: {x.Value}")));
        }

        /// <summary>
        /// The invariant culture fixes the decimal separator as ".", so "37.5" means the same
        /// number on every system culture.
        /// </summary>
        private static double Number(string word) => double.Parse(word, CultureInfo.InvariantCulture);

        private static async Task Execute(string[] words)
        {
            // Command words are matched exactly and case-sensitively; anything else falls to the
            // default message.
            switch (words[0])
            {
                case "login":
                    _engine.DoLogin();
                    break;
                case "settings":
                    var settings = await _engine.GetApplicationSettings();
                    // Reflection lists every public property of the settings by name, and
                    // interpolation turns a null value into an empty string.
                    PrintAll(typeof(ApplicationSettings).GetProperties().ToDictionary(x => x.Name, x => $"{x.GetValue(settings)}"));
                    break;
                case "set":
                    // The property is looked up by its exact name; an unknown name throws and is
                    // reported by the input loop.
                    var property = typeof(AIMipEngine).GetProperty(words[1]) ?? throw new ArgumentException($"no engine property {words[1]}");
                    // The text value is converted to the property's type, so "set Name 5" on an
                    // int property stores 5, and text that cannot convert throws.
                    property.SetValue(_engine, Convert.ChangeType(words[2], property.PropertyType, CultureInfo.InvariantCulture));
                    Console.WriteLine($"{words[1]} = {property.GetValue(_engine)}");
                    break;
                case "simulator":
                    Console.WriteLine($"connected: {await _engine.ConnectToSimulator(words[1])}");
                    break;
                case "instruments":
                    await _engine.GetKnownInstruments();
                    // Event handlers are detached while connected instruments are listed and
                    // attached again at the end of the command. The optional second word is passed
                    // as a filter, and it defaults to an empty string.
                    _engine.DisposeEventHandlers();
                    foreach (var instrument in await _engine.GetConnectedInstrumentsAsync(words.Length > 1 ? words[1] : string.Empty))
                    {
                        Console.WriteLine($"{instrument.SerialNumber}: {instrument.Name}, product {instrument.InstrumentProductId}, firmware {instrument.FirmwareVersion}, manufacturer {instrument.Manufacturer}");
                    }
                    _engine.InitializeEventHandlers();
                    break;
                case "valid":
                    Console.WriteLine($"valid: {_engine.IsInstrumentSerialNumberValid(words[1])}");
                    break;
                case "connected":
                    Console.WriteLine($"IsInstrumentConnectionOk: {_engine.IsInstrumentConnectionOk}, IsConnectionAvailable: {_engine.IsConnectionAvailable}");
                    break;
                case "status":
                    // The timer interval comes from the second word, and the timer is set up
                    // before the connection is marked ready.
                    _engine.InitializeStatusEventTimer(int.Parse(words[1]));
                    _engine.InstrumentConnectionReady();
                    break;
                case "reconnect":
                    // The third word must be exactly "simulator" to pass true; any other or no
                    // third word passes false.
                    await _engine.ReconnectInstrument(words[1], words.Length > 2 && words[2] == "simulator");
                    Console.WriteLine("reconnected");
                    break;
                case "opendoor":
                    await _engine.OpenDoor(words[1]);
                    Console.WriteLine("door opened");
                    break;
                case "closedoor":
                    await _engine.CloseDoor(words[1]);
                    Console.WriteLine("door closed");
                    break;
                case "temperature":
                    // A given value is set first, and the current temperature readings are printed
                    // either way.
                    if (words.Length > 1)
                    {
                        Console.WriteLine($"set: {await _engine.SetTemperature(Number(words[1]))}");
                    }
                    PrintAll(await _engine.GetTemperature());
                    break;
                case "o2":
                    Console.WriteLine($"set: {await _engine.SetO2GasAtmosphere(Number(words[1]))}");
                    break;
                case "co2":
                    Console.WriteLine($"set: {await _engine.SetCO2GasAtmosphere(Number(words[1]))}");
                    break;
                case "gas":
                    Console.WriteLine($"set: {await _engine.SetGasAtmospheres(Number(words[1]), Number(words[2]))}");
                    break;
                case "atmosphere":
                    PrintAll(await _engine.GetAtmosphere());
                    break;
                case "errors":
                    await _engine.GetErrors();
                    Console.WriteLine("reports requested");
                    break;
                case "create":
                    // "create" alone passes true and 0, while "create 3" passes false and 3.
                    var created = await _engine.CreateSession(words.Length == 1, words.Length > 1 ? int.Parse(words[1]) : 0);
                    Console.WriteLine(created == null ? "null" : $"{created.Success}: {created.Message}");
                    break;
                case "steps":
                    // An unreadable file yields null, which is turned into a FileNotFoundException
                    // for the input loop.
                    var stepSession = SessionExtensionMethods.GetSession(words[1], true, true, true, true) ?? throw new FileNotFoundException($"cannot read {words[1]}");
                    Console.WriteLine($"steps: {Helpers.CalculateProtocolStepAmount(stepSession, int.Parse(words[2]))}");
                    break;
                case "run":
                    await Run(words[1], words.Length > 2 ? words[2] : string.Empty);
                    break;
                case "wait":
                    // Blocks the input loop for up to one minute. A timeout only reports that the
                    // run is still going; it does not stop it.
                    Console.WriteLine(_runEnded.Task.Wait(TimeSpan.FromMinutes(1)) ? "run ended" : "run still going");
                    break;
                case "pause":
                case "resume":
                    // Both commands share one call, with true for pause and false for resume.
                    await _engine.Pause(words[0] == "pause");
                    Console.WriteLine(words[0] == "pause" ? "paused" : "resumed");
                    break;
                case "abort":
                    await _engine.Abort();
                    Console.WriteLine($"aborted, session State {_session?.State}");
                    // Completing with false releases any later wait, just as an execution error
                    // would.
                    _runEnded.TrySetResult(false);
                    break;
                case "release":
                    await _engine.ReleaseEngineAsync();
                    Console.WriteLine($"HasEngine: {await _engine.HasEngine()}");
                    break;
                case "report":
                    await Report(words);
                    break;
                case "animl":
                    var animl = await _engine.GetReportAniML();
                    if (words.Length > 1)
                    {
                        File.WriteAllText(words[1], animl);
                    }
                    // With a path, the document is written there and only the path is printed;
                    // otherwise the document itself is printed.
                    Console.WriteLine(words.Length > 1 ? $"written to {words[1]}" : animl);
                    break;
                case "print":
                    // Exports the whole current session, not just a selection, as PDF.
                    Console.WriteLine($"printed: {Helpers.PrintExportNow(await _engine.GetReport(_session, false, ExportCommand.ExportToPdf))}");
                    break;
                case "mail":
                    // Needs three words after the command, with an optional fourth. The subject
                    // carries the session name, or nothing when no run has succeeded.
                    var sent = await Helpers.SendMailAsync(words[1], words[2], words[3], $"Report {_session?.Name}", "Report of the AI reader engine.", words.Length > 4 ? words[4] : string.Empty);
                    Console.WriteLine($"sent: {sent}");
                    break;
                default:
                    Console.WriteLine($"error: unknown command {words[0]}");
                    break;
            }
        }

        /// <summary>
        /// Prepares, checks and then executes a session file. The signal is replaced first so that
        /// wait refers to this run. For a serial longer than four characters, its first four are
        /// parsed as a short: "12345678" gives 1234, a shorter or empty serial gives 0, and a
        /// non-numeric prefix throws.
        /// </summary>
        private static async Task Run(string file, string serial)
        {
            _runEnded = new TaskCompletionSource<bool>();
            var prepared = await _engine.ExecuteSessionPrepare(file, serial, serial.Length > 4 ? short.Parse(serial.Substring(0, 4)) : (short)0);
            Console.WriteLine(prepared == null ? "no instrument chosen" : $"{prepared.Success}: {prepared.Message}");
            // Both a null result and a failed one stop here without changing the current session.
            if (prepared?.Success != true)
            {
                return;
            }
            _session = prepared.Session;
            var warnings = await _engine.ExecuteRunPreExecutionCheck(_session);
            foreach (var warning in warnings)
            {
                Console.WriteLine($"warning: {warning.Message}");
            }
            // Any warning at all blocks execution; the warnings are printed and the session is
            // left prepared.
            if (warnings.Count == 0)
            {
                Console.WriteLine($"executing: {await _engine.ExecuteSession(_session)}");
            }
        }

        /// <summary>
        /// The second word is a file name that may contain placeholders, and the words after it are
        /// flags. "selected" limits the report to the selection, "append" adds to an existing file,
        /// and any other word is parsed, case-sensitively, as an ExportCommand name. The first such
        /// name wins, and ExportToXml is used when none is given, so "report out.pdf ExportToPdf
        /// append" appends a PDF export.
        /// </summary>
        private static async Task Report(string[] words)
        {
            var append = words.Contains("append");
            var type = words.Skip(2).Where(x => x != "append" && x != "selected")
                .Select(x => (ExportCommand)Enum.Parse(typeof(ExportCommand), x)).DefaultIfEmpty(ExportCommand.ExportToXml).First();
            var data = await _engine.GetReport(_session, words.Contains("selected"), type);
            // Placeholders in the name are filled from the current session.
            var fileName = Helpers.ExtractFileNamePlaceholders(_session, words[1]);
            // The full path resolves a relative name against the current directory, so its folder
            // can be created before saving.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            Console.WriteLine($"{fileName}: {Helpers.SaveReport(fileName, type, data, append ? SaveOptions.Append : SaveOptions.Overwrite)}");
        }
    }
}
