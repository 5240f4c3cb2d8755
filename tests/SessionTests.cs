/*
 * Exercises CreateSession and the related step count. Each test chooses a reader, sets engine
 * properties such as FilterPosition, Wavelength1, StepTypeId and OutputSessionPath, then creates a
 * session. Either the result's Message and Success are checked, or the written file is reloaded
 * with SessionExtensionMethods.GetSession and inspected. The last test builds a step tree by hand
 * to check CalculateProtocolStepAmount.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using Brimerel.MIP.Reader.Domain;
using Xunit;
using Helpers = Brimerel.MIP.AI.AIEngine.Helpers;

namespace Brimerel.MIP.AI.Engine.Tests
{
    public class SessionTests
    {
        private readonly string _folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "AIEngineTests", Guid.NewGuid().ToString())).FullName;

        [Fact]
        public async Task FilterSessionTakesTheWheelsFilterAndANewFileEachTime()
        {
            using (var test = new TestEngine())
            {
                // When two readers are chosen, the created session takes the first one's serial
                // number.
                await test.Choose("3020-00201", "3020-00202");
                var path = Path.Combine(_folder, "absorbance.json");
                test.Engine.FilterPosition = 2;
                test.Engine.OutputSessionPath = path;
                // On success the Message is the path that was written. OutputSessionPath is set
                // again before the second call.
                Assert.Equal(path, (await test.Engine.CreateSession()).Message);
                test.Engine.OutputSessionPath = path;
                var second = await test.Engine.CreateSession();

                // A second session aimed at the same path goes to absorbance_1.json rather than
                // overwriting the first file.
                Assert.Equal(Path.Combine(_folder, "absorbance_1.json"), second.Message);
                var session = SessionExtensionMethods.GetSession(path, true, true, true, true);
                var step = (PhotometricFilterMeasurementStep)session.Protocol.ProtocolSteps.Single();
                Assert.Equal("3020-00201", session.Instrument.SerialNumber);
                Assert.Equal("Absorbance", step.Name);
                // The step gets one filter, at the chosen position 2, with the wavelength the
                // reader's wheel holds there.
                Assert.Equal(new[] { Tuple.Create(2, 450) }, step.Filters.Select(x => Tuple.Create(x.FilterPosition, x.Wavelength)));
            }
        }

        [Fact]
        public async Task OneWellSessionHoldsABlankInThatWell()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("1510-00202");
                test.Engine.Wavelength1 = 450;
                test.Engine.OutputSessionPath = Path.Combine(_folder, "one.json");
                // False with index 17 asks for a one-well session in that well.
                Assert.True((await test.Engine.CreateSession(false, 17)).Success);

                var session = SessionExtensionMethods.GetSession(test.Engine.OutputSessionPath = Path.Combine(_folder, "one.json"), true, true, true, true);
                var plate = session.PlateLayout.Plates.Single();
                var well = plate.Wells.Single(x => x.Replicate.Sample != null);
                Assert.Equal("Plate 1", plate.Name);
                // Index 17 lands at X 4, Y 1. This fits a one-based index counted across rows of
                // 12: (17 - 1) % 12 = 4 and (17 - 1) / 12 = 1. The sample in that well is a Blank
                // named Blank1.
                Assert.Equal(Tuple.Create(4, 1, "Blank1", SampleType.Blank), Tuple.Create(well.WellLocationX, well.WellLocationY, well.Replicate.Sample.Name, well.Replicate.Sample.Type));
                Assert.Equal(450, ((PhotometricMultiWavelengthMeasurementStep)session.Protocol.ProtocolSteps.Single()).Wavelengths.Single().Wavelength);
            }
        }

        [Fact]
        public async Task CreateSessionRefusesWhatItCannotMake()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00203");
                // Without an OutputSessionPath, CreateSession refuses with a message instead of a
                // null result.
                Assert.Equal("No output file path defined. Use SetParameters() command.", (await test.Engine.CreateSession()).Message);

                test.Engine.StepTypeId = 4;
                test.Engine.FilterPosition = 9;
                test.Engine.OutputSessionPath = Path.Combine(_folder, "alpha.json");
                // Step type 4 with filter position 9 returns null rather than a failed result;
                // position 5 succeeds.
                Assert.Null(await test.Engine.CreateSession());
                test.Engine.FilterPosition = 5;
                test.Engine.OutputSessionPath = Path.Combine(_folder, "alpha.json");
                Assert.True((await test.Engine.CreateSession()).Success);

                test.Engine.StepTypeId = 1;
                test.Engine.FilterPosition = 1;
                test.Engine.OutputSessionPath = Path.Combine(_folder, "zero.json");
                // Well indexes are checked against the plate: 0 is rejected, and so is 97, which
                // is beyond a 96-well plate.
                Assert.Equal("Well index cannot be zero or negative.", (await test.Engine.CreateSession(false, 0)).Message);
                test.Engine.OutputSessionPath = Path.Combine(_folder, "big.json");
                Assert.Equal("Well index too big for this plate.", (await test.Engine.CreateSession(false, 97)).Message);

                await test.Choose("1510-00203");
                test.Engine.StepTypeId = 3;
                test.Engine.OutputSessionPath = Path.Combine(_folder, "luminescence.json");
                // Step type 3 on the 1510 reader also returns null.
                Assert.Null(await test.Engine.CreateSession());
            }
        }

        [Fact]
        public void StepAmountCountsAKineticLoopOnceAndSkipsOtherPlates()
        {
            var plate = new Plate { Name = "Plate 1", PlateNumber = 0 };
            var session = new Session();
            // The Read area and its kinetic loop are tied to one plate through their
            // WellLocations. The measurement added last has no parent and no plate.
            var area = Add(session, new ReadStep { WellLocations = { new WellLocation { Plate = plate } } }, StepType.Read, null, 0);
            var loop = Add(session, new KineticLoopStep { WellLocations = { new WellLocation { Plate = plate } } }, StepType.Read, area, 0);
            Add(session, new ProtocolStep(), StepType.AbsorbanceMeasurementStep, loop, 0);
            Add(session, new ProtocolStep(), StepType.AbsorbanceMeasurementStep, loop, 1);
            var filter = Add(session, new ProtocolStep(), StepType.Filter, area, 1);
            Add(session, new ProtocolStep(), StepType.AbsorbanceMeasurementStep, filter, 0);
            Add(session, new ProtocolStep(), StepType.AbsorbanceMeasurementStep, filter, 1);
            Add(session, new ProtocolStep(), StepType.AbsorbanceMeasurementStep, null, 1);

            // With 1, the count is the kinetic loop once (not its two children), plus the two
            // measurements under the filter, plus the top-level measurement: 1 + 2 + 1 = 4.
            Assert.Equal(4, Helpers.CalculateProtocolStepAmount(session, 1));
            // With 2, the area's plate does not match, so only the unparented top-level
            // measurement counts.
            Assert.Equal(1, Helpers.CalculateProtocolStepAmount(session, 2));
        }

        /// <summary>
        /// Fills in id, type, parent and order and appends the step to the flat ProtocolSteps list.
        /// The tree exists only through the Parent links.
        /// </summary>
        private static ProtocolStep Add(Session session, ProtocolStep step, StepType type, ProtocolStep parent, int orderNumber)
        {
            step.Id = Guid.NewGuid();
            step.Type = type;
            step.Parent = parent;
            step.OrderNumber = orderNumber;
            session.Protocol.ProtocolSteps.Add(step);
            return step;
        }
    }
}
