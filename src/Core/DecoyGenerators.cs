/*
 * Decoy library generators: each fills the decoy accessor with one decoy spectrum, marked as decoy
 * and stored under its target's id, for every spectrum of the target accessor. The sequence
 * generators change the peptide and move its annotated fragment peaks; the swap generator keeps the
 * peaks and moves the precursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MSAna.Utils;

namespace MSAna.Core
{
    public interface IDecoyLibraryGenerator
    {
        void CreateDecoyLibrarySql(SQLiteSpectrumAccessor target, SQLiteSpectrumAccessor decoy, CancellationToken token);
    }

    public enum DecoyType
    {
        ShiftedSequence,
        RandomSequence,
        ReverseSequence
    }

    /// <summary>
    /// Keeps the C-terminal residue and reverses, shifts by one or shuffles (with a fixed seed) the
    /// residues before it; modifications move with their residues, a/b/c/x/y/z peaks move to the
    /// m/z of the same fragment of the decoy peptide, and the precursor stays.
    /// </summary>
    public class SequenceDecoyGenerator : IDecoyLibraryGenerator
    {
        private const int Seed = 1234;
        private static readonly Ion[] SequenceIons = { Ion.a, Ion.b, Ion.c, Ion.x, Ion.y, Ion.z };

        private readonly DecoyType decoyType;
        private readonly SearchParameters parameters;

        public SequenceDecoyGenerator(DecoyType decoyType, SearchParameters parameters)
        {
            this.decoyType = decoyType;
            this.parameters = parameters;
        }

        public void CreateDecoyLibrarySql(SQLiteSpectrumAccessor target, SQLiteSpectrumAccessor decoy, CancellationToken token)
        {
            var random = new Random(Seed);
            var decoys = new List<Spectrum>();
            foreach (var spectrum in target.GetAllSpectra())
            {
                token.ThrowIfCancellationRequested();
                decoys.Add(CreateDecoy(spectrum, random));
            }
            decoy.AddNewProcessedSpectra(decoys, parameters);
        }

        private Spectrum CreateDecoy(Spectrum spectrum, Random random)
        {
            var peptide = spectrum.Peptide;
            int residues = peptide.Length - 2;
            // Positions of the residues that change place: all but the C-terminal one.
            var order = Enumerable.Range(1, residues - 1).ToArray();
            switch (decoyType)
            {
                case DecoyType.ReverseSequence:
                    Array.Reverse(order);
                    break;
                case DecoyType.ShiftedSequence:
                    order = order.Skip(1).Concat(order.Take(1)).ToArray();
                    break;
                case DecoyType.RandomSequence:
                    for (int i = order.Length - 1; i > 0; i--)
                    {
                        int j = random.Next(i + 1);
                        (order[i], order[j]) = (order[j], order[i]);
                    }
                    break;
            }
            var decoy = spectrum.Clone();
            decoy.Peptide = new[] { peptide[0] }.Concat(order.Select(i => peptide[i]))
                .Concat(new[] { peptide[residues], peptide[residues + 1] }).ToArray();
            decoy.IsDecoy = true;
            foreach (var peak in decoy.Peaks.Where(peak => SequenceIons.Contains(peak.Ion)))
            {
                peak.Mz = SpectrumProcessingTools.FragmentMz(decoy.Peptide, peak.Ion, peak.IonIndex, peak.IonCharge);
            }
            decoy.Peaks = decoy.Peaks.OrderBy(peak => peak.Mz).ToList();
            return decoy;
        }
    }

    /// <summary>
    /// Each decoy keeps its target's peaks and takes the precursor m/z of the next target spectrum
    /// (the last one that of the first); with swapCharge it takes that spectrum's charge as well.
    /// </summary>
    public class SwapDecoyGenerator : IDecoyLibraryGenerator
    {
        private readonly bool swapCharge;

        public SwapDecoyGenerator(bool swapCharge)
        {
            this.swapCharge = swapCharge;
        }

        public void CreateDecoyLibrarySql(SQLiteSpectrumAccessor target, SQLiteSpectrumAccessor decoy, CancellationToken token)
        {
            var targets = target.GetAllSpectra();
            var decoys = new List<Spectrum>();
            for (int i = 0; i < targets.Count; i++)
            {
                token.ThrowIfCancellationRequested();
                var partner = targets[(i + 1) % targets.Count];
                var spectrum = targets[i].Clone();
                spectrum.PrecursorMz = partner.PrecursorMz;
                if (swapCharge)
                {
                    spectrum.Charge = partner.Charge;
                }
                spectrum.IsDecoy = true;
                decoys.Add(spectrum);
            }
            decoy.AddNewProcessedSpectra(decoys, null);
        }
    }
}
