/*
 * Test support for the engine. TestEngine builds an ObservedEngine, hooks twelve of its events and
 * appends each one to Events as a name and a value, and tests read them back with Of. Tests call
 * Choose to connect simulated readers and pick one, Until to wait for asynchronous events, and
 * dispose the wrapper to unhook the handlers and close the engine. Add and Of both lock the list,
 * so handlers and test reads never touch it at the same time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.AI.AIEngine;
using Brimerel.MIP.Platform.Domain;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimerel.MIP.AI.Engine.Tests
{
    /// <summary>
    /// An engine as the host creates it, with every event written to a list.
    /// </summary>
    public sealed class TestEngine : IDisposable
    {
        public TestEngine()
        {
            Engine = new ObservedEngine();
            // Each handler keeps one value from its arguments, or null where the test only checks
            // that the event was raised.
            Engine.NewResponse += (s, e) => Add("NewResponse", e.Item2.Reading.Value);
            Engine.AllDataSaved += (s, e) => Add("AllDataSaved", e.Item2.State);
            Engine.InstrumentChanged += (s, e) => Add("InstrumentChanged", e);
            Engine.LogEntry += (s, e) => Add("LogEntry", e);
            Engine.LoginReady += (s, e) => Add("LoginReady", null);
            Engine.StepStarted += (s, e) => Add("StepStarted", e.Step.Name);
            Engine.StepEnded += (s, e) => Add("StepEnded", e.Step.Name);
            Engine.CurrentLoopIteration += (s, e) => Add("CurrentLoopIteration", null);
            Engine.ExecutionError += (s, e) => Add("ExecutionError", e);
            Engine.InstrumentInfoUpdate += (s, e) => Add("InstrumentInfoUpdate", e.Item1.SerialNumber);
            Engine.InstrumentProcedureUpdated += (s, e) => Add("InstrumentProcedureUpdated", e.Procedure);
            Engine.NewStatusEvent += (s, e) => Add("NewStatusEvent", e);
        }

        public ObservedEngine Engine { get; }

        public List<Tuple<string, object>> Events { get; } = new List<Tuple<string, object>>();

        /// <summary>
        /// Returns a new list of the values recorded under the name, in the order they were added,
        /// so later events leave it unchanged.
        /// </summary>
        public List<object> Of(string name)
        {
            lock (Events)
            {
                return Events.Where(x => x.Item1 == name).Select(x => x.Item2).ToList();
            }
        }

        /// <summary>
        /// Connects the simulated readers and chooses the first, as the host does.
        /// </summary>
        public async Task<List<AIInstrumentInfo>> Choose(params string[] serials)
        {
            foreach (var serial in serials)
            {
                Assert.True(await Engine.ConnectToSimulator(serial));
            }
            await Engine.GetKnownInstruments();
            // The first serial becomes the chosen reader; with no serials this index throws.
            var instruments = (await Engine.GetConnectedInstrumentsAsync(serials[0])).ToList();
            Engine.InitializeEventHandlers();
            return instruments;
        }

        public async Task Until(Func<bool> condition)
        {
            // Checks every 50 ms and fails once 400 delays have passed with the condition still
            // false. The count adds 50 for each delay rather than reading a clock, so the real
            // wait can run past 20 seconds.
            for (var time = 0; !condition(); time += 50)
            {
                Assert.True(time < 20000, "timed out");
                await Task.Delay(50);
            }
        }

        public void Dispose()
        {
            Engine.DisposeEventHandlers();
            Engine.Close();
            // Close did the finalizer's work; a later finalizer would dispose the container of the next test's engine.
            GC.SuppressFinalize(Engine);
        }

        /// <summary>
        /// Public so tests can record events of their own, as the door test does.
        /// </summary>
        public void Add(string name, object value)
        {
            lock (Events)
            {
                Events.Add(Tuple.Create(name, value));
            }
        }
    }

    /// <summary>
    /// The engine, with its instrument facade in reach of the tests.
    /// </summary>
    public class ObservedEngine : AIReaderEngine
    {
        public ObservedEngine() : base("Tests", new Version(1, 2, 3))
        {
        }

        public IInstrumentFacade InstrumentFacade => _instrumentFacade;
    }
}
