/*
 * Reads spectra from MGF text files: BEGIN IONS / END IONS blocks with TITLE, PEPMASS, CHARGE, SCANS,
 * SEQ and PROTEIN lines, and one "m/z intensity" line per peak. Also converts peptides between
 * the SEQ notation and PeptideAcid arrays: "[Acetyl]-PEPM[Oxidation]TIDEK-[Amidated]" puts a
 * modification in brackets after its residue, before "-" for the N-terminus and after "-" for the
 * C-terminus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MSAna.Utils;

namespace MSAna.Core
{
    public class TextSpectrumContainer
    {
        /// <summary>
        /// Separators for peak lines and PEPMASS values; with RemoveEmptyEntries, a run of spaces
        /// or tabs counts as a single break.
        /// </summary>
        private static readonly char[] Whitespace = new[] { ' ', '\t' };

        /// <summary>
        /// Every spectrum of the MGF file in file order; numbers are read in invariant culture.
        /// </summary>
        public IEnumerable<Spectrum> ReadSpectra(string path)
        {
            // Null outside a BEGIN IONS … END IONS block; the else-if branch below skips any
            // non-empty line while it is null, so text between blocks is ignored.
            Spectrum spectrum = null;
            // As an iterator, the method opens the file only when enumeration starts and reads it
            // line by line as the caller takes spectra, so a parse error surfaces at the spectrum
            // being read, not at the call.
            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line == "BEGIN IONS")
                {
                    spectrum = new Spectrum();
                }
                else if (line == "END IONS")
                {
                    // Without a SCANS line the title is used as the scan, so a block titled
                    // query_3 reports scan query_3; a SCANS line anywhere in the block wins, since
                    // ??= assigns only to null.
                    spectrum.Scan ??= spectrum.Title;
                    yield return spectrum;
                    spectrum = null;
                }
                else if (spectrum != null)
                {
                    // Only an '=' after the first character marks a field; the value is everything
                    // after the first '=', and the key is upper-cased, so "title=" reads like
                    // "TITLE=".
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        ReadField(spectrum, line.Substring(0, separator).ToUpperInvariant(), line.Substring(separator + 1).Trim());
                    }
                    else
                    {
                        // The first two tokens are m/z and intensity, and any later tokens are
                        // ignored; a line with one token throws IndexOutOfRangeException and a
                        // non-number throws FormatException.
                        var values = line.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries);
                        spectrum.Peaks.Add(new Peak(double.Parse(values[0], CultureInfo.InvariantCulture),
                            double.Parse(values[1], CultureInfo.InvariantCulture)));
                    }
                }
            }
        }

        private static void ReadField(Spectrum spectrum, string key, string value)
        {
            // Keys not listed here fall through and are ignored.
            switch (key)
            {
                case "TITLE":
                    spectrum.Title = value;
                    break;
                case "PEPMASS":
                    // PEPMASS may carry the precursor intensity after the m/z; only the first
                    // token is kept, so "450.23 12000" gives 450.23.
                    spectrum.PrecursorMz = double.Parse(value.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries)[0], CultureInfo.InvariantCulture);
                    break;
                case "CHARGE":
                    // A trailing sign is stripped, so "2+" gives 2, and "2-" also gives 2.
                    spectrum.Charge = int.Parse(value.TrimEnd('+', '-'), CultureInfo.InvariantCulture);
                    break;
                case "SCANS":
                    spectrum.Scan = value;
                    break;
                case "SEQ":
                    // An unknown modification name throws out of ReadSpectra while this block is
                    // being read.
                    spectrum.Peptide = ParsePeptide(value);
                    break;
                case "PROTEIN":
                    // Each PROTEIN line adds one entry, so repeated lines build up the list.
                    spectrum.Proteins.Add(value);
                    break;
            }
        }

        /// <summary>
        /// Builds [N-terminus, residues, C-terminus] from the SEQ notation; a modification name that
        /// AvailableModifications lacks for that position throws.
        /// </summary>
        public static PeptideAcid[] ParsePeptide(string sequence)
        {
            var nTerminus = new PeptideAcid(PeptideAcid.TerminusCode);
            var cTerminus = new PeptideAcid(PeptideAcid.TerminusCode);
            var acids = new List<PeptideAcid> { nTerminus };
            int start = 0;
            int end = sequence.Length;
            if (sequence.StartsWith("["))
            {
                // For "[Acetyl]-PEP" the "]-" sits at index 7, so residues start at 9 and the name
                // is Substring(1, 6), "Acetyl".
                start = sequence.IndexOf("]-", StringComparison.Ordinal) + 2;
                nTerminus.Modifications.Add(FindModification(sequence.Substring(1, start - 3), Modification.ModPosition.N_Terminal, sequence));
            }
            int cStart = sequence.LastIndexOf("-[", StringComparison.Ordinal);
            // LastIndexOf gives -1 for a sequence that ends in a residue modification, such as
            // "PEPM[Oxidation]", and the check against start sends that case to the residue loop
            // instead; for "PEPTIDEK-[Amidated]" cStart is 8, so residues end there and the name
            // is the 8 characters from index 10.
            if (sequence.EndsWith("]") && cStart >= start)
            {
                end = cStart;
                cTerminus.Modifications.Add(FindModification(sequence.Substring(cStart + 2, sequence.Length - cStart - 3), Modification.ModPosition.C_Terminal, sequence));
            }
            for (int i = start; i < end; i++)
            {
                if (sequence[i] == '[')
                {
                    int close = sequence.IndexOf(']', i);
                    // A bracket belongs to the element added last, so consecutive brackets stack
                    // on the same residue.
                    acids.Last().Modifications.Add(FindModification(sequence.Substring(i + 1, close - i - 1), Modification.ModPosition.Anywhere, sequence));
                    // Jumps to the ']' so that the loop's i++ resumes just after it.
                    i = close;
                }
                else
                {
                    // Letters are not checked here; the residue mass lookup in FragmentMz throws
                    // on a letter it lacks.
                    acids.Add(new PeptideAcid(sequence[i]));
                }
            }
            acids.Add(cTerminus);
            return acids.ToArray();
        }

        private static Modification FindModification(string name, Modification.ModPosition position, string sequence)
        {
            // This message text is what the unknown-modification search test expects to find in
            // the log.
            return AvailableModifications.GetModification(name, position)
                ?? throw new InvalidDataException("Unknown modification '" + name + "' in peptide " + sequence);
        }

        /// <summary>
        /// The SEQ notation of a peptide, the reverse of ParsePeptide.
        /// </summary>
        public static string FormatPeptide(PeptideAcid[] peptide)
        {
            var sb = new StringBuilder();
            // The N-terminus has no letter of its own, only its modifications, each followed by
            // "-" so that ParsePeptide finds the "]-" it looks for.
            foreach (var mod in peptide[0].Modifications)
            {
                sb.Append('[').Append(mod.Name).Append("]-");
            }
            for (int i = 1; i < peptide.Length - 1; i++)
            {
                sb.Append(peptide[i].AminoCode);
                foreach (var mod in peptide[i].Modifications)
                {
                    sb.Append('[').Append(mod.Name).Append(']');
                }
            }
            foreach (var mod in peptide[peptide.Length - 1].Modifications)
            {
                // Written as "-[name]", the form ParsePeptide locates with LastIndexOf("-[").
                sb.Append("-[").Append(mod.Name).Append(']');
            }
            return sb.ToString();
        }
    }
}
