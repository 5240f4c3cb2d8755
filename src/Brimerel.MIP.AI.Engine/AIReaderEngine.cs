/*
 * Drives one reader instrument through an instrument facade: door commands, incubator temperature
 * and O2/CO2 gas levels go out as procedures, and readings come back as string dictionaries.
 * Setters scale values by ten to integers before sending, and the temperature and single-gas
 * setters also write the unscaled value into the cached _instrumentInfo. Gas calls act only for
 * product id 3020 with gas control installed and otherwise return true or an empty dictionary. The
 * getters replace _instrumentInfo with the connected instrument's current record, so later calls
 * use that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.AI.AIEngine
{
    public class AIReaderEngine : AIMipEngine
    {
        public AIReaderEngine(String assemblyName, System.Version assemblyVersion)
            : base(assemblyName, assemblyVersion)
        {
        }

        /// <summary>
        /// CloseDoor.
        /// </summary>
        /// <param name="serial">Instrument Serial Number.</param>
        public async Task CloseDoor(string serial)
        {
            // Unlike the other methods, the door commands target the serial passed in, not the
            // cached instrument, and take a facade from _factory on each call.
            IInstrumentFacade instrumentFacade = _factory.GetInstrumentFacade();
            InstrumentProcedure procedure = new InstrumentProcedure(InstrumentAsyncProcedures.CloseDoor);
            await instrumentFacade.ExecuteInstrumentProcedure(serial, procedure);
        }

        /// <summary>
        /// OpenDoor.
        /// </summary>
        /// <param name="serial">Instrument Serial Number.</param>
        public async Task OpenDoor(string serial)
        {
            IInstrumentFacade instrumentFacade = _factory.GetInstrumentFacade();
            InstrumentProcedure procedure = new InstrumentProcedure(InstrumentAsyncProcedures.OpenDoor);
            await instrumentFacade.ExecuteInstrumentProcedure(serial, procedure);
        }

        /// <summary>
        /// SetTemperature.
        /// </summary>
        /// <param name="temperature">Temperature to set (double).</param>
        public async Task<Boolean> SetTemperature(double temperature)
        {
            // The cache is written before the procedure runs, so it keeps the new value even if
            // the procedure returns false. The device takes tenths: 37.5 is sent as 375, and 37.25
            // gives 372.5, which Convert.ToInt32 rounds to the even 372.
            _instrumentInfo.IncubatorTemperature = temperature;
            return await _instrumentFacade.ExecuteInstrumentProcedure
                (_instrumentInfo.SerialNumber, new ExtraDataUpdateProcedure(Convert.ToInt32(temperature * 10)));
        }

        /// <summary>
        /// GetTemperature.
        /// </summary>
        /// <returns>Temperature (Dictionary).</returns>
        public async Task<Dictionary<string, string>> GetTemperature()
        {
            var connectedInstruments = await _instrumentFacade.GetConnectedInstruments();
            // Unreachable instruments are filtered out, so a known but unreachable instrument
            // yields an empty dictionary.
            IEnumerable<InstrumentInfo> instrumentInfo = from x in connectedInstruments where x.SerialNumber == _instrumentInfo.SerialNumber && x.State != InstrumentState.Unreachable select x;
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            // Get temperature only if Instrument is connected.
            var instrument = await _instrumentFacade.GetInstrument(_instrumentInfo.SerialNumber);
            if (instrumentInfo.FirstOrDefault() != null)
            {
                _instrumentInfo = instrumentInfo.First();
                dictionary.Add("IncubatorTemperature", FixDoubleSeparator(_instrumentInfo.IncubatorTemperature));
                // The set-point is stored in tenths, so 375 is reported as "37.5".
                dictionary.Add("IncubatorSetTemperature", FixDoubleSeparator(instrument.IncubatorSetTemperature / 10.0));

                // Only product id 1510 reports a cuvette temperature.
                if (_instrumentInfo.InstType.ProductId == 1510)
                {
                    dictionary.Add("CuvetteTemperature", FixDoubleSeparator(_instrumentInfo.CuvetteTemperature));
                }
            }
            return dictionary;
        }

        /// <summary>
        /// SetGasAtmosphere.
        /// </summary>
        /// <param name="o2GasAtmosphere">o2GasAtmosphere to set (double).</param>
        public async Task<Boolean> SetO2GasAtmosphere(double o2GasAtmosphere)
        {
            var instrument = await _instrumentFacade.GetInstrument(_instrumentInfo.SerialNumber);
            if (_instrumentInfo.InstType.ProductId == 3020
                && instrument.IsGasControlInstalled())
            {
                // CO2Level is read from settings
                var extraInstrumentSettings = instrument.GetExtraSettings();
                // Int32.MinValue marks an unset CO2 level and is sent as 0. Otherwise the stored
                // level is scaled like the O2 value, so 5 becomes 50. A procedure carries both
                // gases, so the other one must be resent.
                int co2GasAtmosphere = extraInstrumentSettings.GasControlCarbonDioxideLevel != Int32.MinValue
                    ? Convert.ToInt32(Convert.ToDouble(extraInstrumentSettings.GasControlCarbonDioxideLevel) * 10.0f)
                    : 0;
                // The cache keeps the unscaled value, e.g. 20.5, while 205 is sent.
                _instrumentInfo.OxygenLevel = Convert.ToDecimal(o2GasAtmosphere);

                return await _instrumentFacade.ExecuteInstrumentProcedure(
                    _instrumentInfo.SerialNumber, new ExtraDataUpdateProcedure(Convert.ToInt32(o2GasAtmosphere * 10.0f), co2GasAtmosphere));
            }
            // Returns true with nothing sent when the instrument has no gas control or is not
            // product 3020.
            return true;
        }

        /// <summary>
        /// SetGasAtmosphere.
        /// </summary>
        /// <param name="co2GasAtmosphere">co2GasAtmosphere to set (double).</param>
        public async Task<Boolean> SetCO2GasAtmosphere(double co2GasAtmosphere)
        {
            var instrument = await _instrumentFacade.GetInstrument(_instrumentInfo.SerialNumber);
            if (_instrumentInfo.InstType.ProductId == 3020
                && instrument.IsGasControlInstalled())
            {
                // O2 Level is read from settings
                var extraInstrumentSettings = instrument.GetExtraSettings();
                // Mirrors SetO2GasAtmosphere: the stored O2 level, or 0 when it is Int32.MinValue,
                // is resent with the new CO2 level.
                int o2GasAtmosphere = extraInstrumentSettings.GasControlOxygenLevel != Int32.MinValue 
                    ? Convert.ToInt32(Convert.ToDouble(extraInstrumentSettings.GasControlOxygenLevel) * 10.0f) 
                    : 0;
                _instrumentInfo.CarbonDioxideLevel = Convert.ToDecimal(co2GasAtmosphere);

                return await _instrumentFacade.ExecuteInstrumentProcedure(
                    _instrumentInfo.SerialNumber, new ExtraDataUpdateProcedure(o2GasAtmosphere, Convert.ToInt32(co2GasAtmosphere * 10.0f)));
            }
            return true;
        }

        /// <summary>
        /// SetGasAtmosphere.
        /// </summary>
        /// <param name="o2GasAtmosphere">o2GasAtmosphere to set (double).</param>
        /// <param name="co2GasAtmosphere">co2GasAtmosphere to set (double).</param>
        public async Task<Boolean> SetGasAtmospheres(double o2GasAtmosphere, double co2GasAtmosphere)
        {
            var instrument = await _instrumentFacade.GetInstrument(_instrumentInfo.SerialNumber);
            // Short-circuit evaluation returns true without sending for unsupported instruments.
            // Otherwise it returns the procedure result. Unlike the single-gas setters, this
            // method leaves the cached levels unchanged.
            return _instrumentInfo.InstType.ProductId != 3020
                || !instrument.IsGasControlInstalled()
                || await _instrumentFacade.ExecuteInstrumentProcedure(
                    _instrumentInfo.SerialNumber,
                    new ExtraDataUpdateProcedure(Convert.ToInt32(o2GasAtmosphere * 10.0f), Convert.ToInt32(co2GasAtmosphere * 10.0f)));
        }

        /// <summary>
        /// GetAtmosphere.
        /// </summary>
        /// <returns>o2GasAtmosphere and co2GasAtmosphere Levels (Dictionary).</returns>
        public async Task<Dictionary<string, string>> GetAtmosphere()
        {
            // Unlike GetTemperature, this query does not exclude unreachable instruments.
            var instrumentInfo = (await _instrumentFacade.GetConnectedInstruments()).Where(x => x.SerialNumber == _instrumentInfo.SerialNumber);
            var instrument = await _instrumentFacade.GetInstrument(_instrumentInfo.SerialNumber);
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            //Get gas levels only if Instrument is connected
            if ((_instrumentInfo.InstType.ProductId == 3020)
            && instrumentInfo.FirstOrDefault() != null
            && instrument.IsGasControlInstalled())
            {
                _instrumentInfo = instrumentInfo.First();
                // The cached levels are decimals and are converted to double for formatting.
                dictionary.Add("OxygenLevel", FixDoubleSeparator(Convert.ToDouble(_instrumentInfo.OxygenLevel)));
                dictionary.Add("CarbonDioxideLevel", FixDoubleSeparator(Convert.ToDouble(_instrumentInfo.CarbonDioxideLevel)));
            }
            return dictionary;
        }

        /// <summary>
        /// ToString uses the current culture, so its decimal separator is replaced with a dot.
        /// Under a comma culture, "37,5" becomes "37.5".
        /// </summary>
        private string FixDoubleSeparator(double value) => value.ToString().Replace(System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, ".");
    }
}
