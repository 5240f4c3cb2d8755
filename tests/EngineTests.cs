using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.AI.AIEngine;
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
            Engine = new AIReaderEngine("Tests", new Version(1, 2, 3));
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

        public AIReaderEngine Engine { get; }

        public List<Tuple<string, object>> Events { get; } = new List<Tuple<string, object>>();

        public List<object> Of(string name)
        {
            lock (Events)
            {
                return Events.Where(x => x.Item1 == name).Select(x => x.Item2).ToList();
            }
        }

        public void Dispose()
        {
            Engine.DisposeEventHandlers();
            Engine.Close();
        }

        private void Add(string name, object value)
        {
            lock (Events)
            {
                Events.Add(Tuple.Create(name, value));
            }
        }
    }
}
