using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.AI.AIEngine 
{
    /// <summary>
    /// Common used functions
    /// </summary>
    public class Helpers 
    {
        #region Constants

        // PLC name is defined in the lexicon. Please search for the alias: PLC_ResultsAreConverted
        private const string PLCMEASUREMENTNAME = "900 & 975 nm";
        #endregion

        #region Fields

        private static List<ReportExportType> _stepsInOrderToExport;

        private static Session _session;

        private static List<ProtocolStep> _protocolStepsInOrder;
        #endregion

        #region Methods

        #region public

        /// <summary>
        /// Updated the action steps and plc.
        /// </summary>
        public static Session UpdateSessionSteps(Session session)
        {
            foreach (ProtocolStep step in session.Protocol.ProtocolSteps)
            {
              if (step.Type == StepType.PlcMeasurement)
                {
                    var name = Helpers.PLCMEASUREMENTNAME;      // the existing name can't be used because it can have already been localized. Instead we will use the default/base name
                    // Suffixes count up from 1 until the name is unused among all protocol steps.
                    // Names already given to earlier PLC steps count as taken, so the first
                    // becomes "900 & 975 nm 1" and the next "900 & 975 nm 2".
                    var suffix = GetSuffix(step.Type, name, session.Protocol.ProtocolSteps);
                    step.Name = FormatName(name, suffix);
                }
            }

            return session;
        }

        /// <summary>
        /// Initializes the protocol steps.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        public static List<Guid> InitializeProtocolSteps(Session session)
        {
            _session = session;
            // First get the steps in the order they were executed by using the Tree and sort their OrderNumber property
            var sortedOrderExecutedSteps = Flatten(CreateTree(_session.Protocol.ProtocolSteps).Roots)
                .Where(x => x.Childs.Count() == 0)
                .Select(x => x.Id)
                .ToList();
            // Now we need to find the order of the steps that have results to export, but we have to take into account that the results don't have an OrderNumber property so we need to
            // find with the step guid of the result which step is the one that has an orderNumber
            _protocolStepsInOrder = new List<ProtocolStep>();
            // Only leaves that CanHaveResults are kept, in leaf order, and the first matching Id
            // wins. The returned list still holds every leaf Id, whether or not it can have
            // results.
            foreach (var orderedStep in sortedOrderExecutedSteps)
                foreach (var step in _session.Protocol.ProtocolSteps)
                    if (orderedStep == step.Id && step.CanHaveResults())
                    {
                        _protocolStepsInOrder.Add(step);
                        break;
                    }
            return sortedOrderExecutedSteps;
        }

        /// <summary>
        /// Gets the result steps ordered in a specific flow, depending on where they were created and the parent's orderNumber
        /// </summary>
        /// <param name="session">The session.</param>
        /// <returns></returns>
        public static List<ReportExportType> OrderSteps(Session session)
        {
            // These static fields are overwritten on every call. A returned list reflects only the
            // session passed to the latest OrderSteps or InitializeProtocolSteps call.
            _session = session;
            var itemsWithoutParentToExport = new List<ResultStep>();
            _stepsInOrderToExport = new List<ReportExportType>();
            if (_session != null && _session.Protocol.ProtocolSteps.Count > 0)
            {
                InitializeProtocolSteps(_session);
                // Add all the protocols that have results
                foreach (var ps in _protocolStepsInOrder)
                {
                    var ps2 = new ProtocolStep { Name = ps.Name, Type = ps.Type, Id = ps.Id, Parent = ps.Parent == null ? null : new ProtocolStep { Id = ps.Parent.Id } };
                    AddExportResultItem(ps2, ps.Parent);
                }
                //Add the results now
                if (_session != null && _session.Protocol.ResultSteps.Count > 0)
                {
                    // Results go in by OrderNumber so lower-numbered siblings are inserted before
                    // higher ones. This keeps the offset used in AddExportResultItem within the
                    // entries already placed after the parent.
                    foreach (ResultStep resultStep in _session.Protocol.ResultSteps.OrderBy(x => x.OrderNumber))
                    {
                        var rStep = new ResultStep { Name = resultStep.Name, Type = resultStep.Type, Id = resultStep.Id, Parent = resultStep.Parent == null ? null : new ResultStep { Id = resultStep.Parent.Id } };
                        if (resultStep.Parent != null)
                        {
                            // Here, if it is a result step, break the chain of dependency and put it in the list of items without parent 
                            if (resultStep.Parent.IsResultStep() || !AddExportResultItem(rStep, resultStep.Parent))
                                itemsWithoutParentToExport.Add(rStep);
                        }
                        else
                            AddExportResultItem(rStep, resultStep.Parent);
                    }
                    // Try to order the steps one last time, now that the parentless steps are in a clean list
                    var orderedParentlessSteps = new List<ResultStep>();
                    var steps = 0;
                    var maxRepetitions = 100; var repetitions = maxRepetitions;
                    // Each pass retries the deferred items, and items placed in earlier passes are
                    // skipped. An item whose parent entry only appeared in this pass can go in on
                    // the next one. The method returns null on a pass that places nothing, or on
                    // the 101st pass. Callers must handle null as well as a list.
                    while (orderedParentlessSteps.Count != itemsWithoutParentToExport.Count)
                    {
                        // Will count how many items are being reordered
                        steps = 0;
                        foreach (ResultStep rStep in itemsWithoutParentToExport)
                            if (orderedParentlessSteps.FirstOrDefault(x => x.Id == rStep.Id) == null)
                                if (AddExportResultItem(rStep, rStep.Parent))
                                {
                                    orderedParentlessSteps.Add(rStep);
                                    steps++;
                                }
                        // Means that not even one item could be reordered because the missing link couldn't be found
                        if (steps == 0)
                            return null;
                        else if (repetitions == 0)
                            // Loop repeated the max number of repetitions, there is a problem with the sorting or a missing link
                            return null;
                        repetitions--;
                    }
                }
            }
            // Empty when the session is null or has no protocol steps. _session.Protocol is
            // assumed to be non-null.
            return _stepsInOrderToExport;
        }

        /// <summary>
        /// Converts the xml result to ANiML.
        /// </summary>
        public static string ConvertXMLResultToAniML(string xmlInput)
        {
            var result = string.Empty;
            using (var outputStream = new StringWriter())
            {
                using (var doc = XmlWriter.Create(outputStream))
                {
                    var xdoc = new XmlDocument();
                    if (!string.IsNullOrEmpty(xmlInput))
                    {
                        // Everything up to and including the first "?>" is dropped. For input
                        // starting with a declaration, parsing then begins at the root element.
                        // Without "?>" the whole string is kept.
                        var encodingIndex = xmlInput.Contains("?>") ? xmlInput.IndexOf("?>") + 2 : 0;
                        // remove encoding as documents are read to string
                        try
                        {
                            xdoc.LoadXml(xmlInput.Remove(0, encodingIndex));
                        }
                        catch (Exception x)
                        {
                            // On a parse failure the exception text is returned in place of AniML.
                            // Callers only get a string back either way.
                            return x.ToString();
                        }
                    }
                    doc.WriteStartDocument();

                    // Write base of xml
                    WriteAniMLBase(doc);

                    if (xdoc.DocumentElement != null)
                    {
                        // The path is absolute, so only a Sessions root with Session children is
                        // translated. Anything else yields just the AniML root with no sets.
                        var nodeList = xdoc.DocumentElement.SelectNodes("/Sessions/Session");

                        if (nodeList != null && nodeList.Count > 0)
                        {
                            // samples first, assemble list of samples and section
                            var samplesList = xdoc.GetElementsByTagName("Sample");

                            if (samplesList.Count > 0)
                            {
                                doc.WriteStartElement("SampleSet");

                                var insertedSamples = new List<XmlNode>();

                                foreach (XmlNode sample in samplesList)
                                {
                                    // Duplicates are detected by the name attribute with a
                                    // culture-sensitive comparison. Every Sample must carry a name
                                    // attribute.
                                    var sCount = insertedSamples.Where(x => x.Attributes["name"].Value.CompareTo(sample.Attributes["name"].Value) == 0).Count();
                                    if (sCount == 0)
                                    {
                                        // Write result to file
                                        doc.WriteStartElement("Sample");
                                        doc.WriteAttributeString("name", sample.Attributes["name"].Value);
                                        doc.WriteEndElement();

                                        insertedSamples.Add(sample);
                                    }
                                }
                                doc.WriteEndElement();
                            }

                            // steps (we only translate the first session's steps)
                            doc.WriteStartElement("ExperimentStepSet");

                            // Every child node of the first session is treated as a step. Each one
                            // must be an element with a name attribute.
                            foreach (XmlNode step in nodeList[0].ChildNodes)
                            {
                                // Write result to file
                                doc.WriteStartElement("ExperimentStep");
                                doc.WriteAttributeString("name", step.Attributes["name"].Value);
                                doc.WriteStartElement("Result");

                                doc.WriteStartElement("SeriesSet");
                                doc.WriteStartElement("Series");
                                // Using 'EmbeddedXML' to keep SkanIt XML format translated into a ANIML file.
                                doc.WriteAttributeString("seriesType", "EmbeddedXML");
                                doc.WriteStartElement("IndividualValueSet");
                                doc.WriteStartElement("EmbeddedXML");
                                // The step's inner XML is copied unescaped and unchecked, so the
                                // output's well-formedness depends on the input.
                                doc.WriteRaw(step.InnerXml);

                                // These six closes match, in order: EmbeddedXML,
                                // IndividualValueSet, Series, SeriesSet, Result and
                                // ExperimentStep.
                                doc.WriteEndElement();
                                doc.WriteEndElement();
                                doc.WriteEndElement();
                                doc.WriteEndElement();
                                doc.WriteEndElement();
                                doc.WriteEndElement();
                            }
                            doc.WriteEndElement();
                        }
                    }

                    // This closes the AniML root opened in WriteAniMLBase.
                    doc.WriteEndElement();
                    doc.WriteEndDocument();
                }

                result = outputStream.ToString();

                // A StringWriter reports UTF-16, so the written declaration would say utf-16.
                // Removing through the first "?>" leaves the result starting at the AniML element.
                var encodingIndex2 = result.IndexOf("?>") + 2;
                result = result.Remove(0, encodingIndex2);
            }
            return result;
        }

        /// <summary>
        /// Calculates the amount of protocol steps that will be the maximum ammount of steps that can be done.
        /// Conditions, Filters and kinetics will be counted as just one step, that's why there's a possible difference in the amount of steps done.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="plateIndex">Index of the plate.</param>
        /// <returns></returns>
        public static int CalculateProtocolStepAmount(Session session, int plateIndex)
        {
            var total = 0;
            // Roots here are steps whose ParentStep is null.
            var rootSteps = session.Protocol.ProtocolSteps.Where(x => x.ParentStep == null).OrderBy(x => x.OrderNumber);
            foreach (var step in rootSteps)
                total += CalculateProtocolSteps(session, step, plateIndex);
            return total;
        }

        /// <summary>
        /// Check if a file name contains placeholders, assign sthe actual values and returns the file name.
        /// Name placeholders have the form {PlaceholderName}, such as {Session}.
        /// </summary>
        /// <param name="session">The session from where placeholder values will be extracted</param>
        /// <param name="origFileName">The original file name to check for replaceable placeholders.</param>
        /// <returns></returns>
        public static string ExtractFileNamePlaceholders(Session session, string origFileName)
        {
            string keyword = origFileName;
            string placeHolderDef = String.Empty;
            int searchStart = 0;
            do
            {
                //find placeholders, extract names, check if valid,
                //If so, build new file name, if no replaceable text exists, return unchanged file name.
                int startTagPos = keyword.IndexOf("{", searchStart);
                int endTagPos = keyword.IndexOf("}", startTagPos + 1);
                string phText = String.Empty;
                if (startTagPos >= 0 && endTagPos > startTagPos)
                {
                    //find placeholder names, mark for replacement
                    placeHolderDef = keyword.Substring(startTagPos + 1, endTagPos - startTagPos - 1);
                    // The session's start time is used in local time, falling back to the current
                    // time.
                    DateTime exportDate;
                    if (session.ExecutionStart.HasValue)
                        exportDate = session.ExecutionStart.Value.ToLocalTime();
                    else
                        exportDate = DateTime.Now;

                    switch (placeHolderDef.ToLower())
                    {
                        case "timestamp":
                            // The "G" format depends on the current culture. Each character
                            // invalid in file names becomes '_', e.g. "10:05:30" becomes
                            // "10_05_30".
                            phText = String.Join("_", exportDate.ToString("G").Split(Path.GetInvalidFileNameChars()));
                            break;
                        case "year":
                            phText = exportDate.Year.ToString();
                            break;
                        case "month":
                            phText = exportDate.Month.ToString();
                            break;
                        case "day":
                            phText = exportDate.Day.ToString();
                            break;
                        case "hour":
                            phText = exportDate.Hour.ToString();
                            break;
                        case "minute":
                            phText = exportDate.Minute.ToString();
                            break;
                        case "second":
                            phText = exportDate.Second.ToString();
                            break;
                        case "platename":
                            // This takes the lowest-numbered plate and requires at least one
                            // plate.
                            phText = session.PlateLayout.Plates.OrderBy(x => x.PlateNumber).First().Name;
                            break;
                        case "sessionname":
                            phText = session.Name;
                            break;
                        case "username":
                            // This keeps the part after the last backslash, e.g. "A\b" gives "b".
                            // A backslash at position 0 leaves the name whole.
                            int pos = session.User.Name.LastIndexOf("\\");
                            if (pos > 0)
                                phText = session.User.Name.Substring(pos + 1);
                            else
                                phText = session.User.Name;
                            break;
                        default:
                            break;
                    }
                    if (!String.IsNullOrEmpty(phText))
                        keyword = keyword.Replace("{" + placeHolderDef + "}", phText);
                    // continue searching after the handled placeholder
                    searchStart = startTagPos + (String.IsNullOrEmpty(phText) ? placeHolderDef.Length + 2 : phText.Length);
                }
                else
                {
                    // placeholder name not found, break loop
                    phText = String.Empty;
                    break;
                }
            } while (!String.IsNullOrEmpty(placeHolderDef)); //evaluate until no placeholders can be found
            return keyword;
        }

        /// <summary>
        /// Saves a report. Supports both xml and binary data.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <param name="type">The export type.</param>
        /// <param name="data">The data.</param>
        /// <param name="saveOption">Save option, append if xml and file exists, else overwrite)</param>
        /// <returns>True if the report was successfully saved, false otherwise.</returns>
        public static bool SaveReport(string filename, ExportCommand type, byte[] data, SaveOptions saveOption = SaveOptions.Overwrite)
        {
            // For pdf and bitmap just write the data in the stream
            if (type == ExportCommand.ExportToPdf || type == ExportCommand.ExportToBitmap)
            {
                // PDF and bitmap always replace the file, whatever saveOption says.
                MemoryStream msExport = new MemoryStream(data);
                msExport.Position = 0;
                try
                {
                    FileStream fsExport = new FileStream(filename, FileMode.Create, FileAccess.Write);
                    msExport.WriteTo(fsExport);
                    fsExport.Close();
                    msExport.Close();
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else if (type == ExportCommand.ExportToXml)
            {
                // Overwrite is used unless Append is requested and the file exists. Write errors
                // on this path propagate instead of returning false.
                if (saveOption != SaveOptions.Append || !File.Exists(filename))
                {
                    // For xml just call appen or create the file for the first time
                    File.WriteAllBytes(filename, data);
                }
                else
                {
                    // Use merging for the output file
                    try
                    {
                        var mainDoc = XDocument.Load(filename);
                        var doc = XDocument.Load(new MemoryStream(data));
                        // Children of the incoming root are appended under the existing Sessions
                        // root. If the existing file has a different root, this is null and the
                        // method returns false.
                        var mainSession = mainDoc.Element("Sessions");
                        var xmlData = doc.Root.Elements();
                        foreach (XElement node in xmlData)
                            mainSession.Add(node);
                        mainDoc.Save(filename);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
            }
            else if (type == ExportCommand.ExportToMolecularDevicesJsonV1_0)
            {
                if (saveOption != SaveOptions.Append)
                {
                    // For json just call appen or create the file for the first time
                    File.WriteAllBytes(filename, data);
                }
                else
                {
                    if (File.Exists(filename))
                    {
                        var json = File.ReadAllText(filename);
                        StreamReader sr = new StreamReader(new MemoryStream(data));
                        // Appending JSON yields separate documents joined by a newline, not one
                        // merged document.
                        json = json + "\n" + sr.ReadToEnd();
                        File.WriteAllText(filename, json);
                    }
                    else
                    {
                        // If file does not exist append should still copy the data
                        File.WriteAllBytes(filename, data);
                    }
                }
            }
            else
                return false;
            return true;
        }

        /// <summary>
        /// Prints the export now a PDF document.
        /// </summary>
        /// <param name="reportData"></param>
        /// <returns></returns>
        public static bool PrintExportNow(byte[] reportData)
        {
            bool result = false;
            string timestamp = DateTime.Now.ToString("MMM ddd d yyyy HH-mm-ss-fffffff");
            // The ten-millionths fraction keeps the temporary file names of quick successive
            // prints distinct.
            string path = Path.GetTempPath() + "temporarySkanitExport " + timestamp + ".pdf";
            // save the data
            Helpers.SaveReport(path, ExportCommand.ExportToPdf, reportData, SaveOptions.Overwrite);

            //Create the PDF printing process settings
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = path;
            // Check if there's a printer. If there is none, an exception will be thrown
            if (info.Verbs.Where(x => x.CompareTo("Print") == 0).FirstOrDefault() != null)
            {
                info.Verb = "Print";
                info.CreateNoWindow = true;
                info.WindowStyle = ProcessWindowStyle.Hidden;
                Process p = new Process();
                p.StartInfo = info;
                var started = p.Start();

                // Poll up to 10s if the process is done with the printing (none is started where a running viewer takes the verb)
                if (started && !p.HasExited)
                    p.WaitForExit(10000);
                p.EnableRaisingEvents = true;
                // The process may already have exited or have no window. Errors from closing or
                // killing it are ignored.
                try
                {
                    if(!p.CloseMainWindow())
                        p.Kill();
                } catch(Exception)
                {}
                p.Close();
                // True means the print was handed to the viewer, not that it finished.
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Sends an email using the server, from emailSenderAddress to address, with a subject, body and attachment if needed.
        /// </summary>
        /// <param name="server">The server.</param>
        /// <param name="address">The address.</param>
        /// <param name="emailSenderAddress">The email sender address</param>
        /// <param name="subject">The subject.</param>
        /// <param name="body">The body.</param>
        /// <param name="attachment">The attachment.</param>
        /// <returns></returns>
        public async static Task<bool> SendMailAsync(string server, string address, string emailSenderAddress, string subject, string body, string attachment = "")
        {
            try
            {
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                msg.From = new System.Net.Mail.MailAddress(emailSenderAddress, "SkanIt");
                msg.To.Add(new System.Net.Mail.MailAddress(address));
                msg.Subject = subject;
                msg.Body = body;
                msg.IsBodyHtml = false;
                if (!string.IsNullOrEmpty(attachment))
                {
                    System.Net.Mail.Attachment data = new System.Net.Mail.Attachment(attachment);
                    msg.Attachments.Add(data);
                }

                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(server);
                await smtp.SendMailAsync(msg);
                // Attachments are disposed only after a successful send. Any exception, including
                // a missing attachment file, returns false.
                if(msg.Attachments.Count > 0)
                    msg.Attachments.Dispose();
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Functions that calculates the steps that will be done in the end. It will count children in case that the steps are of type group, filter or condition.
        /// </summary>
        /// <param name="step">The step.</param>
        /// <param name="plateIndex">Index of the plate.</param>
        /// <returns></returns>
        private static int CalculateProtocolSteps(Session session, ProtocolStep step, int plateIndex)
        {
            var val = 0;
            // plateIndex is one-based while PlateNumber is compared zero-based. A read step with
            // no wells on that plate counts 0, children included. Read steps must implement
            // IAreaStep.
            if ( step.Type==StepType.Read &&
                ((IAreaStep) step).WellLocations.Where(x => x.Plate.PlateNumber == plateIndex - 1).Count() == 0)
                return 0;

            // Read, Filter and Condition steps add their children's count, not one for themselves.
            // Such a step with no children adds 0.
            if (step.Type == StepType.Read || step.Type == StepType.Filter || step.Type == StepType.Condition)
            {
                foreach (var childStep in session.Protocol.ProtocolSteps.Where(x => x.ParentStep != null && x.ParentStep.Id == step.Id).OrderBy(x => x.OrderNumber).ToList())
                {
                    // kinetic loop step is always counted as only one step, finish execution
                    if (step is IKineticLoopStep)
                    {
                        val++;
                        break;
                    }
                    else
                        val += CalculateProtocolSteps(session, childStep, plateIndex);
                }
            }
            else
                val++;

            return val;
        }

        /// <summary>
        /// Creates the tree.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="nodes">The nodes.</param>
        /// <returns></returns>
        private static Tree<T> CreateTree<T>(List<T> nodes) where T : Entity, INode
        {
            var tree = new Tree<T>();
            // Parent links must form a tree. A node whose chain never reaches a null Parent is
            // left out, and a cycle below a root would recurse without end.
            foreach (var node in nodes.Where(f => f.Parent == null).OrderBy(x => x.OrderNumber))
            {
                var treeNode = new Node<T>(node, null);
                tree.Roots.Add(treeNode);
                GetChilds(treeNode, nodes, node);
            }

            return tree;
        }

        /// <summary>
        /// Gets the childs.
        /// </summary>
        /// <param name="node">The node.</param>
        /// <param name="nodes">The nodes.</param>
        /// <param name="current">The current.</param>
        private static bool GetChilds<T>(Node<T> node, IList<T> nodes, T current)
            where T : Entity, INode
        {
            foreach (var child in nodes.Where(f => f.Parent != null && f.Parent.Id == current.Id).OrderBy(c => c.OrderNumber))
            {
                var childNode = new Node<T>(child, node);
                node.Childs.Add(childNode);
                GetChilds(childNode, nodes, child);
            }
            // Always false. The return value is not used by callers.
            return false;
        }

        /// <summary>
        /// Flattens the specified e.
        /// </summary>
        /// <param name="e">The e.</param>
        /// <returns></returns>
        private static List<Node<ProtocolStep>> Flatten(IEnumerable<Node<ProtocolStep>> e)
        {
            var result = new List<Node<ProtocolStep>>();
            // Pre-order: each node comes before its whole subtree.
            foreach (var node in e)
            {
                result.Add(node);

                if (node.Childs.Count() > 0)
                {
                    var children = Flatten(node.Childs);
                    result.AddRange(children.ToList());
                }
            }
            return result;
        }

        private static bool AddExportResultItem(Step step, Step parentStep = null)
        {
            bool added = true;
            // Assign guid, name and list type
            var stepToExport = new ReportExportType
            {
                ResultGuid = step.Id,
                Type = ExportReportType.Result,
                ExportList = step.Type == StepType.AreaScan || step.Type == StepType.LineScan || step.Type == StepType.Scan,
                XmlData = string.Empty
            };

            // If the parent is not set, it has no dependency
            if (parentStep == null || parentStep.Type == StepType.Read
                                   || parentStep.Type == StepType.Filter
                                   || parentStep.Type == StepType.Condition)
            {
                _stepsInOrderToExport.Add(stepToExport);
                return added;
            }
            else
            {
                // Find the result step based on its guid
                var resultStep = _session.Protocol.GetResultStep(stepToExport.ResultGuid);
                // Find the guid of its parent
                Guid parentStepGuid = Guid.Empty;
                if (resultStep != null)
                    parentStepGuid = resultStep.Parent.Id;
                else
                {
                    resultStep = _session.Protocol.GetResultStep(stepToExport.ResultGuid);
                    if (resultStep != null)
                        parentStepGuid = resultStep.Parent.Id;
                }

                var itemsWithThisParent = _stepsInOrderToExport.Where(x => x.ResultGuid == parentStepGuid);
                // Only a single matching parent entry gives an anchor. With no match or with
                // duplicates the item is not placed, and false tells the caller to defer it.
                if (itemsWithThisParent.Count() == 1)
                    _stepsInOrderToExport.Insert(_stepsInOrderToExport.IndexOf(itemsWithThisParent.First()) + 1 + resultStep.OrderNumber, stepToExport);
                else
                    added = false;
            }
            return added;
        }

        /// <summary>
        /// Calculates the current suffix to add .
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="type">The type.</param>
        /// <param name="nameBody">The name body.</param>
        /// <param name="steps">The steps.</param>
        /// <returns></returns>
        private static string GetSuffix<T>(StepType type, string nameBody, IEnumerable<T> steps) where T : Step
        {
            var suffix = 0;

            string newName;
            do
            {
                suffix++;
                newName = FormatName(nameBody, suffix.ToString());
            } while (!IsValidName(newName, steps));

            return suffix.ToString();
        }
        /// <summary>
        /// Determines whether [is valid name] [the specified name].
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">The name.</param>
        /// <param name="steps">The steps.</param>
        /// <returns></returns>
        private static bool IsValidName<T>(string name, IEnumerable<T> steps) where T : Step
        {
            return !string.IsNullOrEmpty(name) && !IsTaken(name, steps);
        }

        /// <summary>
        /// Determines whether [is taken] [the specified name].
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">The name.</param>
        /// <param name="steps">The steps.</param>
        /// <returns></returns>
        private static bool IsTaken<T>(string name, IEnumerable<T> steps) where T : Step
        {
            return steps.Any(x => x.Name == name);
        }

        /// <summary>
        /// Formats the name.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <param name="suffix">The suffix.</param>
        /// <returns></returns>
        private static string FormatName(string body, string suffix)
        {
            // A single space separates body and suffix, e.g. "900 & 975 nm 2".
            return string.Format("{0} {1}", body, suffix);
        }

        /// <summary>
        /// Writes the anim l base.
        /// </summary>
        /// <param name="writer">The writer.</param>
        private static void WriteAniMLBase(XmlWriter writer)
        {
            writer.WriteStartElement("AniML", "urn:org:astm:animl:schema:core:draft:0.90");
            writer.WriteAttributeString("xmlns", "xsi", null, "http://www.w3.org/2001/XMLSchema-instance");
            writer.WriteAttributeString("xsi", "schemaLocation", null, "urn:org:astm:animl:schema:core:draft:0.90 http://animl.cvs.sourceforge.net/viewvc/animl/schema/animl");
            writer.WriteAttributeString("version", "0.90");
            writer.WriteAttributeString("xsi", "noNamespaceSchemaLocation", "http://www.w3.org/2001/XMLSchema-instance", "SkanItResultSchema.xsd");
        }
        #endregion

        #endregion
    }
}
