/*
 * Covers report production and the static report helpers. It checks the XML export of a one-well
 * run and the AniML built from it, and which sections a report holds. It also checks result-step
 * ordering, file-name placeholders, appending saved reports by export type, XML-to-AniML
 * conversion, writing a PDF for printing, and mail through a fake SMTP server on loopback.
 * TwoSessions is shared by the save and AniML tests. _folder gives each test its own scratch
 * directory, and RunTests.Prepare is reused to build a runnable session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Xunit;
using Helpers = Brimerel.MIP.AI.AIEngine.Helpers;
using SaveOptions = Brimerel.MIP.AI.AIEngine.SaveOptions;

namespace Brimerel.MIP.AI.Engine.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// Session "a" names sample Blank1 in two sections and session "b" names S2. The AniML test
        /// relies on this to show that each sample is listed once and that only the first session's
        /// sections become steps.
        /// </summary>
        private const string TwoSessions = "<?xml version=\"1.0\" encoding=\"utf-8\"?><Sessions>"
            + "<Session name=\"a\"><Section name=\"Absorbance\"><Sample name=\"Blank1\" /><Well>0.5</Well></Section><Section name=\"Notes\"><Sample name=\"Blank1\" /></Section></Session>"
            + "<Session name=\"b\"><Section name=\"Other\"><Sample name=\"S2\" /></Section></Session></Sessions>";

        /// <summary>
        /// xUnit makes a new instance of the class for each test, so each test gets its own
        /// GUID-named folder and fixed names such as report.xml never clash between tests.
        /// </summary>
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AIEngineTests", Guid.NewGuid().ToString())).FullName;

        [Fact]
        public async Task ReportOfAOneWellRunHoldsItsReadingAndSample()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("1510-00401");
                test.Engine.Wavelength1 = 405;
                // Even before any run, GetReportAniML returns a document with an AniML root.
                Assert.StartsWith("<AniML", await test.Engine.GetReportAniML());
                // A non-zero well index makes Prepare create a one-well session in that well, so
                // the report holds a single reading.
                var session = await RunTests.Prepare(test, Path.Combine(_folder, "one.json"), 2);
                await test.Engine.ExecuteSession(session);
                // The run continues after ExecuteSession returns, so the report is read only once
                // an AllDataSaved event has been recorded.
                await test.Until(() => test.Of("AllDataSaved").Any());

                // The export is parsed from its bytes, and only the first Section of the first
                // Session is examined.
                var section = XDocument.Load(new MemoryStream(await test.Engine.GetReport(session, false, ExportCommand.ExportToXml))).Root.Element("Session").Element("Section");
                Assert.Equal("Absorbance", section.Attribute("name").Value);
                Assert.Equal("Blank1", section.Element("Sample").Attribute("name").Value);
                // The reading is compared as text, which also fixes its format at four decimals.
                Assert.Equal("0.6150", section.Element("Well").Value);

                var animl = XDocument.Parse(await test.Engine.GetReportAniML());
                // After the run, the AniML root holds exactly SampleSet followed by
                // ExperimentStepSet.
                Assert.Equal(new[] { "SampleSet", "ExperimentStepSet" }, animl.Root.Elements().Select(x => x.Name.LocalName));
                await test.Engine.ReconnectInstrument("1510-00401", false);
                // Reconnecting the instrument leaves GetReportAniML with an empty root, so the
                // report data kept from the run does not survive it.
                Assert.Empty(XDocument.Parse(await test.Engine.GetReportAniML()).Root.Elements());
            }
        }

        [Fact]
        public async Task SelectedSectionsComeFromTheSessionElseTheDefaultList()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00402");
                var session = new Session { Name = "selected" };
                var step = new PhotometricMultiWavelengthMeasurementStep { Id = Guid.NewGuid(), Name = "Step", Type = StepType.AbsorbanceMeasurementStep };
                session.Protocol.ProtocolSteps.Add(step);

                var sections = await Sections(test, session);
                // The session sets no ReportResultSections, so the report holds the step's own
                // section followed by the default list in this exact order.
                Assert.Equal(new[] { "Step", "Conclusion", "Methods", "Notes", "Description", "Sites", "Content", "ResultSummary" }, sections);

                // The first flag of each tuple switches a section on or off. Notes is off and is
                // dropped. CalculationResult and Plate are on but yield no section for this
                // session, so only Methods follows the step section.
                session.XmlData.AutoExportSettings.ReportResultSections = new List<Tuple<ExportReportType, bool, bool, bool, bool>>
                {
                    Tuple.Create(ExportReportType.Notes, false, false, false, false),
                    Tuple.Create(ExportReportType.CalculationResult, true, false, false, false),
                    Tuple.Create(ExportReportType.Plate, true, false, false, false),
                    Tuple.Create(ExportReportType.Methods, true, false, false, false)
                };
                Assert.Equal(new[] { "Step", "Methods" }, await Sections(test, session));
            }
        }

        [Fact]
        public void ResultStepsFollowTheirParents()
        {
            var session = new Session();
            var read = new ProtocolStep { Id = Guid.NewGuid(), Type = StepType.Read, OrderNumber = 0 };
            var first = new PhotometricMultiWavelengthMeasurementStep { Id = Guid.NewGuid(), Type = StepType.AbsorbanceMeasurementStep, Parent = read, OrderNumber = 0 };
            var second = new PhotometricMultiWavelengthMeasurementStep { Id = Guid.NewGuid(), Type = StepType.AbsorbanceMeasurementStep, Parent = read, OrderNumber = 1 };
            // Steps and results are added out of order so that the assertion shows OrderSteps
            // sorts them itself.
            session.Protocol.ProtocolSteps.AddRange(new[] { read, second, first });
            var onFirst = new ResultStep { Id = Guid.NewGuid(), Parent = first, OrderNumber = 0 };
            var onResult = new ResultStep { Id = Guid.NewGuid(), Parent = onFirst, OrderNumber = 0 };
            var secondOnFirst = new ResultStep { Id = Guid.NewGuid(), Parent = first, OrderNumber = 1 };
            var onRead = new ResultStep { Id = Guid.NewGuid(), Parent = read, OrderNumber = 2 };
            var onSecondResult = new ResultStep { Id = Guid.NewGuid(), Parent = onResult, OrderNumber = 0 };
            session.Protocol.ResultSteps.AddRange(new[] { onSecondResult, onResult, onRead, secondOnFirst, onFirst });

            var order = Helpers.OrderSteps(session);

            // The expected order traces a depth-first walk. Measurement steps are taken by
            // OrderNumber (first, then second), and each is followed by its results and their
            // results before the next sibling result: onFirst, onResult, onSecondResult, then
            // secondOnFirst. The Read step itself is absent, and onRead, the result attached to
            // it, comes after all of its children.
            Assert.Equal(new[] { first.Id, onFirst.Id, onResult.Id, onSecondResult.Id, secondOnFirst.Id, second.Id, onRead.Id }, order.Select(x => x.ResultGuid));
            Assert.All(order, x => Assert.Equal(ExportReportType.Result, x.Type));
        }

        [Fact]
        public void FileNamePlaceholdersTakeTheSessionsValues()
        {
            var start = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);
            // ExecutionStart is stored in UTC, yet the expected name shows the local clock fields,
            // so the placeholders convert back to local time. The domain part before the backslash
            // is dropped from the user name.
            var session = new Session { Name = "Assay", User = new User { Name = @"LAB\anna" }, ExecutionStart = start.ToUniversalTime() };
            session.PlateLayout.Plates.AddRange(new[] { new Plate { Name = "Second", PlateNumber = 1 }, new Plate { Name = "First", PlateNumber = 0 } });

            // The plate with PlateNumber 0 supplies {PlateName} even though it was added second.
            // Numbers are not zero-padded (month 3 gives "3", not "03"), and an unknown
            // placeholder such as {Unknown} is left as it is.
            Assert.Equal("Assay_First_anna_2026-3-4_5.6.7_{Unknown}.xml",
                Helpers.ExtractFileNamePlaceholders(session, "{SessionName}_{PlateName}_{UserName}_{Year}-{Month}-{Day}_{Hour}.{Minute}.{Second}_{Unknown}.xml"));
            // Whatever {Timestamp} expands to, it must contain no '/', because '/' is not allowed
            // in a file name.
            Assert.DoesNotContain(Path.GetInvalidFileNameChars().First(x => x == '/'), Helpers.ExtractFileNamePlaceholders(session, "{Timestamp}"));
            Assert.Equal("plain.xml", Helpers.ExtractFileNamePlaceholders(session, "plain.xml"));
        }

        [Fact]
        public void SavedReportsAreAppendedByType()
        {
            var xml = Path.Combine(_folder, "report.xml");
            var data = Encoding.UTF8.GetBytes(TwoSessions);
            // An Append save to a file that does not exist yet simply creates it.
            Assert.True(Helpers.SaveReport(xml, ExportCommand.ExportToXml, data, SaveOptions.Append));
            Assert.True(Helpers.SaveReport(xml, ExportCommand.ExportToXml, data));
            Assert.True(Helpers.SaveReport(xml, ExportCommand.ExportToXml, data, SaveOptions.Append));
            // Four sessions rather than six show that the save without options replaced the file.
            // The later Append then merged its Session elements into the existing root instead of
            // writing a second document.
            Assert.Equal(new[] { "a", "b", "a", "b" }, XDocument.Load(xml).Root.Elements("Session").Select(x => x.Attribute("name").Value));

            var json = Path.Combine(_folder, "report.json");
            Assert.True(Helpers.SaveReport(json, ExportCommand.ExportToMolecularDevicesJsonV1_0, Encoding.UTF8.GetBytes("{\"a\":1}"), SaveOptions.Append));
            Assert.True(Helpers.SaveReport(json, ExportCommand.ExportToMolecularDevicesJsonV1_0, Encoding.UTF8.GetBytes("{\"b\":2}"), SaveOptions.Append));
            // JSON appends are joined by a single "\n" with no trailing newline, and the first
            // append writes its content alone.
            Assert.Equal("{\"a\":1}\n{\"b\":2}", File.ReadAllText(json));

            // ExportHtmlResource is not a type SaveReport writes, so it returns false.
            Assert.False(Helpers.SaveReport(Path.Combine(_folder, "report.html"), ExportCommand.ExportHtmlResource, data));
        }

        [Fact]
        public void AniMLTakesEachSampleOnceAndTheFirstSessionsSteps()
        {
            var animl = XDocument.Parse(Helpers.ConvertXMLResultToAniML(TwoSessions));
            XNamespace ns = "urn:org:astm:animl:schema:core:draft:0.90";

            // Blank1 occurs in two sections of session "a" but appears once, and S2 from session
            // "b" is still collected. Samples therefore come from every session, without
            // duplicates.
            Assert.Equal(new[] { "Blank1", "S2" }, animl.Root.Element(ns + "SampleSet").Elements().Select(x => x.Attribute("name").Value));
            var steps = animl.Root.Element(ns + "ExperimentStepSet").Elements().ToList();
            // Steps come only from the first session's sections, so the "Other" section of session
            // "b" is absent. The Well value is copied into its step.
            Assert.Equal(new[] { "Absorbance", "Notes" }, steps.Select(x => x.Attribute("name").Value));
            Assert.Equal("0.5", steps[0].Descendants(ns + "Well").Single().Value);
            // For input whose root is never closed, the method returns the text of the
            // XmlException instead of throwing it.
            Assert.Contains("XmlException", Helpers.ConvertXMLResultToAniML("<?xml version=\"1.0\"?><Sessions>"));

            var marked = XDocument.Parse(Helpers.ConvertXMLResultToAniML("<Sessions><Session><Section name=\"A &amp; B\"><Sample name=\"x &lt; y\" /></Section></Session></Sessions>"));
            // Escaped names come out decoded, and the sample set precedes the step set, so the
            // sample name is listed first.
            Assert.Equal(new[] { "x < y", "A & B" }, marked.Root.Elements().Elements().Select(x => x.Attribute("name").Value));
        }

        [Fact]
        public void PrintWritesThePdfAndNeedsAPrintVerb()
        {
            // The temp files that match the pattern are listed first, so the one file the call
            // adds can be found by set difference. Single also fails if more than one new file
            // appears.
            var before = Directory.GetFiles(Path.GetTempPath(), "temporarySkanitExport*.pdf");
            // PrintExportNow returns false here, yet by then it has already written the bytes
            // unchanged to a new temp PDF file. The test deletes that file afterwards.
            Assert.False(Helpers.PrintExportNow(Encoding.ASCII.GetBytes("%PDF-1.4")));
            var written = Directory.GetFiles(Path.GetTempPath(), "temporarySkanitExport*.pdf").Except(before).Single();
            Assert.Equal("%PDF-1.4", File.ReadAllText(written));
            File.Delete(written);
        }

        [Fact]
        public async Task MailReachesTheSmtpServerWithItsAttachment()
        {
            var attachment = Path.Combine(_folder, "report.xml");
            File.WriteAllText(attachment, "<Sessions />");
            // A TcpListener on loopback port 25 plays the SMTP server. Answer serves one client on
            // a background task while the helper sends, and the finally stops the listener even if
            // sending fails.
            var listener = new TcpListener(IPAddress.Loopback, 25);
            listener.Start();
            var received = Task.Run(() => Answer(listener));
            try
            {
                Assert.True(await Helpers.SendMailAsync("127.0.0.1", "lab@example.com", "reader@example.com", "Report", "Body", attachment));
            }
            finally
            {
                listener.Stop();
            }
            var message = await received;
            Assert.Contains("Subject: Report", message);
            // The captured DATA section must hold the subject header and the attachment's file
            // name.
            Assert.Contains("name=report.xml", message);

            // With the listener stopped and no attachment given, the helper reports false rather
            // than throwing.
            Assert.False(await Helpers.SendMailAsync("127.0.0.1", "lab@example.com", "reader@example.com", "Report", "Body"));
            // A sender that is not a valid address also yields false.
            Assert.False(await Helpers.SendMailAsync("127.0.0.1", "not an address", "reader@example.com", "Report", "Body"));
        }

        private static async Task<string[]> Sections(TestEngine test, Session session)
        {
            // Passing true as the second argument and parsing the export, this helper returns the
            // names of every Section in document order, which the section test compares with
            // expected lists.
            var report = XDocument.Load(new MemoryStream(await test.Engine.GetReport(session, true, ExportCommand.ExportToXml)));
            return report.Descendants("Section").Select(x => x.Attribute("name").Value).ToArray();
        }

        /// <summary>
        /// Answers one SMTP client and returns the message that it sent.
        /// </summary>
        private static string Answer(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // SMTP lines end in CRLF, hence the NewLine setting. AutoFlush sends each reply at
                // once; without it, replies would sit in the buffer while the client waits for
                // them.
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var message = new StringBuilder();
                var inData = false;
                writer.WriteLine("220 localhost");
                // The loop ends on QUIT or when the client closes the stream.
                for (var line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
                {
                    // Inside DATA every line except the lone "." terminator is kept, so the
                    // returned message holds headers and body but not the dot.
                    if (inData && line != ".")
                    {
                        message.AppendLine(line);
                        continue;
                    }
                    // Every command gets 250, except DATA, which gets 354 so that the client sends
                    // its message. The "." that ends the data is also answered with 250.
                    writer.WriteLine(line.StartsWith("DATA") ? "354 Go ahead" : "250 OK");
                    // This is set after the reply, so the "." line also clears the data mode.
                    inData = line.StartsWith("DATA");
                }
                writer.WriteLine("221 Bye");
                return message.ToString();
            }
        }
    }
}
