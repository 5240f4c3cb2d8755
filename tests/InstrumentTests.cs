/*
 * Tests of the engine's instrument calls against simulated readers. Each test wraps a fresh
 * TestEngine in a using block, so the engine is closed even when an assertion fails. Each one
 * connects readers through Choose and then checks return values and the events that TestEngine
 * recorded. Each test uses serial numbers that no other test in the class uses.
 */
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;
using Xunit;

namespace Brimerel.MIP.AI.Engine.Tests
{
    public class InstrumentTests
    {
        [Fact]
        public async Task SimulatorConnectsOnlySupportedProducts()
        {
            using (var test = new TestEngine())
            {
                // A 3020 serial connects, while a 9999 product and a serial with nothing after a
                // hyphen are both refused.
                Assert.True(await test.Engine.ConnectToSimulator("3020-00101"));
                Assert.False(await test.Engine.ConnectToSimulator("9999-00101"));
                Assert.False(await test.Engine.ConnectToSimulator("3020"));
            }
        }

        [Fact]
        public async Task ChoosingAnInstrumentListsTheReadersOfItsProduct()
        {
            using (var test = new TestEngine())
            {
                // The connection counts as not ok until Choose has connected a reader and chosen
                // it.
                Assert.False(test.Engine.IsInstrumentConnectionOk);
                var instruments = await test.Choose("3020-00102", "3020-00103", "1510-00102");

                // Three readers are connected, but only the two 3020 readers are listed for the
                // chosen 3020-00102, while the 1510 reader still counts as a valid serial below.
                Assert.Contains(instruments, x => x.SerialNumber == "3020-00102");
                Assert.Contains(instruments, x => x.SerialNumber == "3020-00103");
                Assert.All(instruments, x => Assert.Equal(3020, x.InstrumentProductId));
                Assert.Equal("2.01.12", instruments.First(x => x.SerialNumber == "3020-00102").FirmwareVersion);
                Assert.True(test.Engine.IsInstrumentSerialNumberValid("1510-00102"));
                Assert.False(test.Engine.IsInstrumentSerialNumberValid("1510-99999"));
                Assert.True(test.Engine.IsInstrumentConnectionOk);
                Assert.True(test.Engine.IsConnectionAvailable);
                // An unknown serial gives an empty list rather than an exception.
                Assert.Empty(await test.Engine.GetConnectedInstrumentsAsync("3020-09999"));
            }
        }

        [Fact]
        public async Task StatusTimerRaisesInstrumentInfoUpdates()
        {
            using (var test = new TestEngine())
            {
                test.Engine.InitializeStatusEventTimer(100);
                test.Engine.InstrumentConnectionReady();
                // This is checked right away, so it only shows that the call itself raises no
                // update before any reader is chosen.
                Assert.Empty(test.Of("InstrumentInfoUpdate"));

                await test.Choose("3020-00104", "3020-00105");
                test.Engine.InstrumentConnectionReady();
                // Waits for three updates from the timer; all of them name 3020-00104, the first
                // serial given to Choose, and not 3020-00105.
                await test.Until(() => test.Of("InstrumentInfoUpdate").Count >= 3);
                Assert.All(test.Of("InstrumentInfoUpdate"), x => Assert.Equal("3020-00104", x));
            }
        }

        [Fact]
        public async Task DoorOpensAndCloses()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("1510-00105");
                // Subscribed after Choose, so no procedure that Choose ran is recorded under Door.
                test.Engine.InstrumentFacade.InstrumentProcedure += (s, e) => test.Add("Door", e.Procedure);
                await test.Engine.OpenDoor("1510-00105");
                await test.Engine.CloseDoor("1510-00105");
                await test.Engine.OpenDoor("1510-99999");
                // The call with the unknown serial adds nothing, and neither door call raises the
                // engine's InstrumentProcedureUpdated.
                Assert.Equal(new object[] { InstrumentAsyncProcedures.OpenDoor, InstrumentAsyncProcedures.CloseDoor }, test.Of("Door"));
                Assert.Empty(test.Of("InstrumentProcedureUpdated"));
            }
        }

        [Fact]
        public async Task TemperatureIsReadFromTheChosenReader()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("1510-00106", "3020-00106");
                // Clearing here leaves only events from the temperature calls, so exactly one
                // InstrumentChanged is expected for the set and the get together.
                test.Events.Clear();
                Assert.True(await test.Engine.SetTemperature(37.5));
                var temperature = await test.Engine.GetTemperature();
                // Values come back as strings: the set point 37.5 reads back as "37.5" for both
                // incubator keys, and the cuvette reads "25" on this 1510 reader.
                Assert.Equal("37.5", temperature["IncubatorTemperature"]);
                Assert.Equal("37.5", temperature["IncubatorSetTemperature"]);
                Assert.Equal("25", temperature["CuvetteTemperature"]);
                Assert.Single(test.Of("InstrumentChanged"));

                await test.Engine.GetConnectedInstrumentsAsync("3020-00106");
                // After querying 3020-00106 the temperatures are expected to come from that
                // reader, which has no cuvette key.
                Assert.False((await test.Engine.GetTemperature()).ContainsKey("CuvetteTemperature"));
            }
        }

        [Fact]
        public async Task GasLevelsKeepTheOtherLevelOnA3020()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00107");
                Assert.True(await test.Engine.SetO2GasAtmosphere(5));
                Assert.True(await test.Engine.SetCO2GasAtmosphere(5.5));
                var atmosphere = await test.Engine.GetAtmosphere();
                Assert.Equal("5", atmosphere["OxygenLevel"]);
                Assert.Equal("5.5", atmosphere["CarbonDioxideLevel"]);

                // Setting both gases to 18 and 2.5 and then only oxygen to 19 must leave carbon
                // dioxide at 2.5, so a single-gas setter keeps the other level.
                Assert.True(await test.Engine.SetGasAtmospheres(18, 2.5));
                Assert.True(await test.Engine.SetO2GasAtmosphere(19));
                atmosphere = await test.Engine.GetAtmosphere();
                Assert.Equal("19", atmosphere["OxygenLevel"]);
                Assert.Equal("2.5", atmosphere["CarbonDioxideLevel"]);
            }
        }

        [Fact]
        public async Task GasIsIgnoredWithoutGasControl()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("1510-00108");
                test.Events.Clear();
                // On 1510-00108 the gas setters still return true, but the atmosphere stays empty
                // and no InstrumentChanged is raised.
                Assert.True(await test.Engine.SetGasAtmospheres(5, 5));
                Assert.True(await test.Engine.SetCO2GasAtmosphere(5));
                Assert.Empty(await test.Engine.GetAtmosphere());
                Assert.Empty(test.Of("InstrumentChanged"));
            }
        }

        [Fact]
        public async Task ErrorsAreAnsweredWithTheFilterWheelStatus()
        {
            using (var test = new TestEngine())
            {
                await test.Choose("3020-00109");
                await test.Engine.GetErrors();
                // Events are not cleared after Choose, so this equality also requires that Choose
                // raises no InstrumentProcedureUpdated and that GetErrors raises exactly one, for
                // the filter wheel status.
                Assert.Equal(new object[] { InstrumentAsyncProcedures.GetFilterWheelStatus }, test.Of("InstrumentProcedureUpdated"));
            }
        }
    }
}
