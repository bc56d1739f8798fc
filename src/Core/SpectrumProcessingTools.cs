/*
 * Peak picking, intensity scaling and fragment annotation of spectra, and the fragment m/z
 * calculation that annotation and the sequence decoys share. Masses are monoisotopic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MSAna.Utils;

namespace MSAna.Core
{
    public static class SpectrumProcessingTools
    {
        public const double Proton = 1.007276;
        public const double Hydrogen = 1.007825;
        public const double Water = 18.010565;
        public const double Ammonia = 17.026549;
        public const double CarbonMonoxide = 27.994915;

        private static readonly Dictionary<char, double> ResidueMasses = new Dictionary<char, double>
        {
            { 'G', 57.021464 }, { 'A', 71.037114 }, { 'S', 87.032028 }, { 'P', 97.052764 },
            { 'V', 99.068414 }, { 'T', 101.047679 }, { 'C', 103.009185 }, { 'L', 113.084064 },
            { 'I', 113.084064 }, { 'N', 114.042927 }, { 'D', 115.026943 }, { 'Q', 128.058578 },
            { 'K', 128.094963 }, { 'E', 129.042593 }, { 'M', 131.040485 }, { 'H', 137.058912 },
            { 'F', 147.068414 }, { 'R', 156.101111 }, { 'Y', 163.063329 }, { 'W', 186.079313 }
        };

        /// <summary>
        /// Keeps the PeakPickingDepth most intense peaks in each 100 m/z window, sorted by m/z,
        /// scales the base peak to 100 and, for a spectrum with a peptide, annotates every peak.
        /// Changes the spectrum and returns it.
        /// </summary>
        public static Spectrum preprocessSpectrum(Spectrum spectrum, SearchParameters parameters)
        {
            spectrum.Peaks = spectrum.Peaks
                .GroupBy(peak => Math.Floor(peak.Mz / 100))
                .SelectMany(window => window.OrderByDescending(peak => peak.Intensity).Take(parameters.PeakPickingDepth))
                .OrderBy(peak => peak.Mz)
                .ToList();
            double basePeak = spectrum.Peaks.Count > 0 ? spectrum.Peaks.Max(peak => peak.Intensity) : 0;
            foreach (var peak in spectrum.Peaks)
            {
                peak.Intensity = basePeak > 0 ? peak.Intensity * 100 / basePeak : 0;
            }
            if (spectrum.Peptide != null)
            {
                Annotate(spectrum, parameters);
            }
            return spectrum;
        }

        /// <summary>
        /// Gives each peak the first fragment, in the order ion type, index, charge, whose m/z lies
        /// within the fragment tolerance of the peak; charges run from 1 to one below the precursor
        /// charge (at least 1). A peak that no fragment explains becomes "other".
        /// </summary>
        private static void Annotate(Spectrum spectrum, SearchParameters parameters)
        {
            int maxCharge = Math.Max(1, spectrum.Charge - 1);
            int residues = spectrum.Peptide.Length - 2;
            var fragments = new List<Peak>();
            foreach (var ion in IonMethods.GetSupportedIons(parameters.FragmentationType))
            {
                for (int index = 1; index < residues; index++)
                {
                    for (int charge = 1; charge <= maxCharge; charge++)
                    {
                        fragments.Add(new Peak(FragmentMz(spectrum.Peptide, ion, index, charge), 0)
                        {
                            Ion = ion,
                            IonIndex = index,
                            IonCharge = charge
                        });
                    }
                }
            }
            foreach (var peak in spectrum.Peaks)
            {
                double tolerance = parameters.FragmentMassTolerance.GetAbsoluteTolerance(peak.Mz);
                var fragment = fragments.FirstOrDefault(item => Math.Abs(item.Mz - peak.Mz) <= tolerance);
                peak.Ion = fragment?.Ion ?? Ion.other;
                peak.IonIndex = fragment?.IonIndex ?? 0;
                peak.IonCharge = fragment?.IonCharge ?? 0;
            }
        }

        /// <summary>
        /// m/z of fragment ion (a, b, c from the N-terminus; x, y, z from the C-terminus) holding
        /// index residues, at the given charge; terminus modifications count with their end.
        /// </summary>
        public static double FragmentMz(PeptideAcid[] peptide, Ion ion, int index, int charge)
        {
            bool nTerminal = ion == Ion.a || ion == Ion.b || ion == Ion.c;
            var acids = nTerminal ? peptide.Take(index + 1) : peptide.Skip(peptide.Length - 1 - index);
            double mass = acids.Sum(acid => (acid.AminoCode == PeptideAcid.TerminusCode ? 0 : ResidueMasses[acid.AminoCode])
                + acid.Modifications.Sum(mod => mod.Mass));
            switch (ion)
            {
                case Ion.a:
                    mass -= CarbonMonoxide;
                    break;
                case Ion.c:
                    mass += Ammonia;
                    break;
                case Ion.x:
                    mass += Water + CarbonMonoxide - 2 * Hydrogen;
                    break;
                case Ion.y:
                    mass += Water;
                    break;
                case Ion.z:
                    mass += Water - Ammonia;
                    break;
            }
            return (mass + charge * Proton) / charge;
        }
    }
}
