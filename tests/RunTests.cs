/*
 * Drives measurement runs through the engine. A session file is created and prepared, then run to
 * completion, paused and aborted, or made to fail with an instrument error. Checks run on the
 * recorded events and the saved file. Further checks cover the pre-execution filter warnings and
 * the pure helpers that rename PLC steps and order the runnable steps. Prepare is also used by
 * ReportTests, and _folder gives each test a separate directory for its session files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Brimerel.MIP.AI.AIEngine;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Xunit;
using Helpers = Brimerel.MIP.AI.AIEngine.Helpers;

namespace Brimerel.MIP.AI.Engine.Tests
{
    public class RunTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test writes session files into its
        /// own GUID folder.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AIEngineTests", Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// Creates a session file for the chosen reader and prepares its run, as the host does.
        /// </summary>
        public static async Task<Session> Prepare(TestEngine test, string path, int wellIndex = 0)
        {
            test.Engine.OutputSessionPath = path;
            // With the default index 0 the first argument is true, and the plate run below then
            // yields 96 readings. A positive index passes false with that well, and the one-well
            // report run relies on this.
            Assert.True((await test.Engine.CreateSession(wellIndex == 0, wellIndex)).Success);
            // Preparing with an empty serial number and 0 uses the reader that was already chosen,
            // as the host does. A failed create or prepare stops the calling test here.
            var prepared = await test.Engine.ExecuteSessionPrepare(path, string.Empty, 0);
            Assert.True(prepared.Success);
            return prepared.Session;
        }

        [Fact]
        public async Task RunMeasuresThePlateAndSavesItsReadings()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00301");
                test.Engine.FilterPosition = 1;
                var session = await Prepare(test, Path.Combine(_folder, "plate.json"));
                var manager = new SessionFacade().GetProtocolManager(session.Protocol, null);
                // Guid.Empty puts both steps at the top level. Position 0 puts Initialize first
                // and -1 appends the PLC step at the end, around the Absorbance step made by
                // CreateSession.
                manager.AddStep(StepType.InitializeMultipleStep, "Initialize", Guid.Empty, 0);
                manager.AddStep(StepType.PlcMeasurement, "PLC", Guid.Empty, -1);

                // An empty list from the pre-execution check means the session is fit to run on
                // this reader.
                Assert.Empty(await test.Engine.ExecuteRunPreExecutionCheck(session));
                Assert.True(await test.Engine.ExecuteSession(session));
                await test.Until(() => test.Of("AllDataSaved").Any());

                // Only the Absorbance step raises StepStarted and StepEnded, and it gives one
                // NewResponse per well (96). The Initialize and PLC steps raise neither step
                // event.
                Assert.Equal(96, test.Of("NewResponse").Count);
                Assert.Equal(new object[] { "Absorbance" }, test.Of("StepStarted"));
                Assert.Equal(new object[] { "Absorbance" }, test.Of("StepEnded"));
                Assert.Equal(SessionState.Saved, test.Of("AllDataSaved").Single());
                Assert.NotNull(session.ExecutionEnd);
                // The run renames the PLC step to the first free "900 & 975 nm" number, following
                // the rule the PLC naming test checks.
                Assert.Equal("900 & 975 nm 1", session.Protocol.ProtocolSteps.Single(x => x.Type == StepType.PlcMeasurement).Name);
                // The run saves beside the file CreateSession wrote, under the _1 suffix, and this
                // file is reloaded to count the readings.
                var saved = SessionExtensionMethods.GetSession(Path.Combine(_folder, "plate_1.json"), true, true, true, true);
                Assert.Equal(96, saved.Protocol.ProtocolSteps.OfType<MeasurementStep>().Single().Readings.Count);
            }
        }

        [Fact]
        public async Task PrepareTakesTheChosenReaderAndTheOutputPath()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00302");
                test.Engine.FilterPosition = 1;
                test.Engine.OutputSessionPath = Path.Combine(_folder, "made.json");
                await test.Engine.CreateSession();
                await test.Choose("3020-00303");
                // The session is created for one reader and then another reader is chosen.
                // Clearing the events leaves only those raised by the prepare call below.
                test.Events.Clear();

                test.Engine.OutputSessionPath = Path.Combine(_folder, "chosen.json");
                // The prepared session takes the serial number passed in rather than the one in
                // the file. Its loaded path becomes the current OutputSessionPath, which is then
                // emptied, and a single NewStatusEvent is raised.
                var prepared = await test.Engine.ExecuteSessionPrepare(Path.Combine(_folder, "made.json"), "3020-00303", 3020);
                Assert.Equal("3020-00303", prepared.Session.Instrument.SerialNumber);
                Assert.Equal(Path.Combine(_folder, "chosen.json"), prepared.Session.GetLoadedPath());
                Assert.Empty(test.Engine.OutputSessionPath);
                Assert.Single(test.Of("NewStatusEvent"));

                var missing = await test.Engine.ExecuteSessionPrepare(Path.Combine(_folder, "missing.json"), "3020-00303", 3020);
                Assert.False(missing.Success);
                // A path that does not exist gives a failed result whose message includes that
                // path.
                Assert.Equal($"Cannot open session with the given path: {Path.Combine(_folder, "missing.json")}", missing.Message);
            }
        }

        [Fact]
        public async Task PausedRunWaitsAndAbortEndsIt()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00304");
                test.Engine.FilterPosition = 2;
                var session = await Prepare(test, Path.Combine(_folder, "pause.json"));
                Assert.True(await test.Engine.ExecuteSession(session));
                await test.Until(() => test.Of("NewResponse").Count > 2);
                // Once a few readings have arrived, the run is paused. The 100 ms delay lets a
                // reading that was already in flight land before the count is taken, and 300 ms
                // more with no change shows that the run is waiting.
                await test.Engine.Pause(true);
                await Task.Delay(100);
                var readings = test.Of("NewResponse").Count;
                await Task.Delay(300);
                Assert.Equal(readings, test.Of("NewResponse").Count);

                await test.Engine.Pause(false);
                // After resuming, readings have to advance by more than two before the abort,
                // which proves the run moved on again.
                await test.Until(() => test.Of("NewResponse").Count > readings + 2);
                await test.Engine.Abort();
                Assert.Equal(SessionState.Aborted, session.State);
                Assert.True(test.Of("NewResponse").Count < 96);
                // An aborted run stops short of the full 96 readings and is never saved, so no
                // AllDataSaved is recorded.
                Assert.Empty(test.Of("AllDataSaved"));
                // The engine stays held after an abort until ReleaseEngineAsync frees it.
                Assert.True(await test.Engine.HasEngine());
                await test.Engine.ReleaseEngineAsync();
                Assert.False(await test.Engine.HasEngine());
            }
        }

        [Fact]
        public async Task InstrumentErrorsAreTranslated()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("1510-00305");
                // The instrument rejects this wavelength, so the run ends with Aborted state, and
                // the instrument's error arrives as readable text through ExecutionError.
                test.Engine.Wavelength1 = 5000;
                var session = await Prepare(test, Path.Combine(_folder, "error.json"));
                Assert.True(await test.Engine.ExecuteSession(session));
                await test.Until(() => session.State == SessionState.Aborted);
                Assert.Equal(new object[] { "The wavelength is outside the range of the instrument." }, test.Of("ExecutionError"));

                // The private error handler is invoked through reflection with a code that has no
                // description, to reach the fallback message.
                typeof(AIMipEngine).GetMethod("executionFacade_ExecutionError", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(test.Engine, new object[] { null, new ExecutionErrorEventArgs { ErrorMessage = "77" } });
                Assert.Equal("Error code: 77, cannot find the error description", test.Of("ExecutionError").Last());
            }
        }

        [Fact]
        public async Task PreExecutionCheckWarnsOfFiltersTheWheelLacks()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00306");
                // The session is given the chosen reader's instrument and steps whose filters the
                // assertions compare with that reader's filter wheel.
                var session = new Session { Instrument = await test.Engine.InstrumentFacade.GetInstrument("3020-00306") };
                var alpha = AddStep<AlphaFilterMeasurementStep>(session, StepType.AlphaMeasurementStep, "Alpha");
                alpha.Filters.Add(new AlphaFilter { FilterPosition = 3, Wavelength = 570, Bandwidth = 100 });
                alpha.Filters.Add(new AlphaFilter { FilterPosition = 3, Wavelength = 570, Bandwidth = 90 });
                alpha.Filters.Add(new AlphaFilter { FilterPosition = 5 });
                alpha.Filters.Add(new AlphaFilter { FilterPosition = 6, Wavelength = 665 });
                var absorbance = AddStep<PhotometricFilterMeasurementStep>(session, StepType.PhotometricAbsorbanceMeasurementStep, "Absorbance");
                absorbance.Filters.Add(new PhotometricFilter { FilterPosition = 1, Wavelength = 450 });
                var trf = AddStep<TRFFilterMeasurementStep>(session, StepType.TRFMeasurementStep, "TRF");
                trf.Filters.Add(new TRFFilterPair { EmissionFilter = new MeasurementFilter { FilterPosition = 4, Wavelength = 620 } });
                trf.Filters.Add(new TRFFilterPair { EmissionFilter = new MeasurementFilter { FilterPosition = 6, Wavelength = 665 } });
                AddStep<LuminometricMeasurementStep>(session, StepType.LuminescenceMeasurementStep, "Lumino").Filters.Add(new MeasurementFilter { FilterPosition = 6, Wavelength = 665 });

                // Position 3 is reported once, although two filters use it with different
                // bandwidths. Positions 5 and 4 give no warning. Messages list Alpha, Absorbance,
                // Lumino, then TRF, not the order the steps were added, and each ends with a
                // trailing space.
                Assert.Equal(new[]
                {
                    "Alpha step's filter in position 3 cannot be found from the instrument. ",
                    "Alpha step's filter in position 6 cannot be found from the instrument. ",
                    "Absorbance step's filter in position 1 cannot be found from the instrument. ",
                    "Lumino measurement step's filter in position 6 cannot be found from the instrument. ",
                    "TRF measurement step's filter in position 6 cannot be found from the instrument. "
                }, (await test.Engine.ExecuteRunPreExecutionCheck(session)).Select(x => x.Message));
                // session.Instrument is unchanged, yet after a 1510 reader is chosen the check
                // returns nothing, so the filter comparison follows the chosen reader.
                await test.Choose("1510-00306");
                Assert.Empty(await test.Engine.ExecuteRunPreExecutionCheck(session));

                session.Protocol.ProtocolSteps.Clear();
                AddStep<MeasurementStep>(session, StepType.AbsorbanceMeasurementStep, "Wavelength");
                // With only a plain MeasurementStep of absorbance type, the check gives exactly
                // one message, a GeneralWarning.
                Assert.Equal(PreExecutionInformationType.GeneralWarning, (await test.Engine.ExecuteRunPreExecutionCheck(session)).Single().Type);
            }
        }

        /// <summary>
        /// Adds a top-level step at the end through a protocol manager and returns it. The cast
        /// assumes the manager creates the subclass T for the given type; otherwise it throws
        /// InvalidCastException.
        /// </summary>
        private static T AddStep<T>(Session session, StepType type, string name) where T : ProtocolStep
        {
            var id = new SessionFacade().GetProtocolManager(session.Protocol, null).AddStep(type, name, Guid.Empty, -1);
            return (T)session.Protocol.ProtocolSteps.Single(x => x.Id == id);
        }

        [Fact]
        public void PlcStepsAreNumberedByTheFirstFreeName()
        {
            var session = new Session();
            session.Protocol.ProtocolSteps.Add(new ProtocolStep { Type = StepType.PlcMeasurement, Name = "PLC" });
            session.Protocol.ProtocolSteps.Add(new ProtocolStep { Type = StepType.Read, Name = "900 & 975 nm 2" });
            session.Protocol.ProtocolSteps.Add(new ProtocolStep { Type = StepType.PlcMeasurement, Name = "PLC" });

            // The existing Read step's "900 & 975 nm 2" is treated as taken, so the first PLC step
            // gets 1 and the second skips to 3. The Read step keeps its name.
            Helpers.UpdateSessionSteps(session);

            Assert.Equal(new[] { "900 & 975 nm 1", "900 & 975 nm 2", "900 & 975 nm 3" }, session.Protocol.ProtocolSteps.Select(x => x.Name));
        }

        [Fact]
        public void StepOrderFollowsTheTreeAndKeepsItsLeaves()
        {
            var session = new Session();
            var manager = new SessionFacade().GetProtocolManager(session.Protocol, null);
            var read = manager.AddStep(StepType.Read, "Area", Guid.Empty, -1);
            var second = manager.AddStep(StepType.AbsorbanceMeasurementStep, "Second", read, -1);
            var first = manager.AddStep(StepType.AbsorbanceMeasurementStep, "First", read, 0);
            var last = manager.AddStep(StepType.Unknown, "Shake", Guid.Empty, -1);

            // Only leaf steps are returned. The Read step "Area" is left out, its children follow
            // their order numbers (First was inserted at 0, ahead of Second), and the top-level
            // "Shake" leaf comes last.
            Assert.Equal(new List<Guid> { first, second, last }, Helpers.InitializeProtocolSteps(session));
        }
    }
}
