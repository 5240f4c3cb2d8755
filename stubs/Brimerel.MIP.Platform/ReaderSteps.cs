// Stand-in of the Brimerel MIP readers' domain: measurement steps, their filters and wavelengths, and reader reports.
using System;
using System.Collections.Generic;
using System.Linq;
using Brimerel.MIP.Platform.Domain;

namespace Brimerel.MIP.Reader.Domain
{
    public enum ReportType
    {
        FilterWheel,
        FinnishMeasurement
    }

    public class GetReportsProcedure : InstrumentProcedure
    {
        public GetReportsProcedure(List<ReportType> reports) : base(InstrumentAsyncProcedures.GetReports)
        {
            Reports = reports;
        }

        public List<ReportType> Reports { get; }
    }

    public class MeasurementFilter
    {
        public Guid Id { get; set; }

        public int FilterPosition { get; set; }

        public string Name { get; set; }

        public int Wavelength { get; set; }

        public int Bandwidth { get; set; }

        /// <summary>
        /// Whether an instrument's filter stands at this filter's position with its wavelength.
        /// </summary>
        public bool IsCorresponding(Filter instrumentFilter) =>
            instrumentFilter.Position == FilterPosition && instrumentFilter.Wavelength == Wavelength;
    }

    public class PhotometricFilter : MeasurementFilter
    {
    }

    public class AlphaFilter : MeasurementFilter
    {
    }

    public class PhotometricWavelength
    {
        public Guid Id { get; set; }

        public int Wavelength { get; set; }
    }

    public class FluorometricWavelengthPair
    {
        public Guid Id { get; set; }

        public int ExcitationWavelength { get; set; }

        public int EmissionWavelength { get; set; }
    }

    public class TRFFilterPair
    {
        public MeasurementFilter EmissionFilter { get; set; }
    }

    /// <summary>
    /// A step that measures the wells; it keeps the readings of its last run.
    /// </summary>
    public abstract class MeasurementStep : ProtocolStep
    {
        public List<WellReading> Readings { get; set; } = new List<WellReading>();

        public override bool CanHaveResults() => true;

        /// <summary>
        /// The wavelength that the reader measures at, 0 where it takes none.
        /// </summary>
        internal abstract int MeasuredWavelength();
    }

    public class PhotometricFilterMeasurementStep : MeasurementStep
    {
        public List<PhotometricFilter> Filters { get; set; } = new List<PhotometricFilter>();

        internal override int MeasuredWavelength() => Filters.Select(f => f.Wavelength).FirstOrDefault();
    }

    public class PhotometricMultiWavelengthMeasurementStep : MeasurementStep
    {
        public List<PhotometricWavelength> Wavelengths { get; set; } = new List<PhotometricWavelength>();

        internal override int MeasuredWavelength() => Wavelengths.Select(w => w.Wavelength).FirstOrDefault();
    }

    public class FluorometricMultiWLMeasurementStep : MeasurementStep
    {
        public List<FluorometricWavelengthPair> Wavelengths { get; set; } = new List<FluorometricWavelengthPair>();

        internal override int MeasuredWavelength() => Wavelengths.Select(w => Math.Max(w.ExcitationWavelength, w.EmissionWavelength)).FirstOrDefault();
    }

    public class LuminometricMeasurementStep : MeasurementStep
    {
        public List<MeasurementFilter> Filters { get; set; } = new List<MeasurementFilter>();

        internal override int MeasuredWavelength() => Filters.Select(f => f.Wavelength).FirstOrDefault();
    }

    public class AlphaFilterMeasurementStep : MeasurementStep
    {
        public List<AlphaFilter> Filters { get; set; } = new List<AlphaFilter>();

        internal override int MeasuredWavelength() => Filters.Select(f => f.Wavelength).FirstOrDefault();
    }

    public class TRFFilterMeasurementStep : MeasurementStep
    {
        public List<TRFFilterPair> Filters { get; set; } = new List<TRFFilterPair>();

        internal override int MeasuredWavelength() => Filters.Select(f => f.EmissionFilter.Wavelength).FirstOrDefault();
    }
}
