/*
 * A mass spectrum as read from an MGF file and stored in the SQLite accessors. Query spectra carry
 * no peptide; library spectra carry their peptide and proteins, and their peaks are annotated with
 * the fragment ion they explain.
 */
using System.Collections.Generic;
using System.Linq;
using MSAna.Utils;

namespace MSAna.Core
{
    public class Peak
    {
        public double Mz { get; set; }
        public double Intensity { get; set; }
        /// <summary>
        /// Annotation: the fragment ion type, its index (residues counted from its terminus) and
        /// charge; Ion.other with index and charge 0 for a peak that no fragment explains.
        /// </summary>
        public Ion Ion { get; set; } = Ion.other;
        public int IonIndex { get; set; }
        public int IonCharge { get; set; }

        public Peak(double mz, double intensity)
        {
            Mz = mz;
            Intensity = intensity;
        }
    }

    public class Spectrum
    {
        /// <summary>
        /// Row id in the accessor the spectrum was read from; kept when it is stored again.
        /// </summary>
        public long Id { get; set; }
        public int FileNumber { get; set; }
        public string Scan { get; set; }
        public string Title { get; set; }
        public double PrecursorMz { get; set; }
        public int Charge { get; set; }
        public List<Peak> Peaks { get; set; } = new List<Peak>();
        public PeptideAcid[] Peptide { get; set; }
        public List<string> Proteins { get; set; } = new List<string>();
        public bool IsDecoy { get; set; }

        /// <summary>
        /// A copy with its own peak list, so the copy's peaks can change without touching these.
        /// </summary>
        public Spectrum Clone()
        {
            var copy = (Spectrum)MemberwiseClone();
            copy.Peaks = Peaks.Select(peak => new Peak(peak.Mz, peak.Intensity)
            {
                Ion = peak.Ion,
                IonIndex = peak.IonIndex,
                IonCharge = peak.IonCharge
            }).ToList();
            return copy;
        }
    }
}
