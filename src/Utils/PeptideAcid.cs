/*
 * Peptide elements and their formatting. A peptide is an array [N-terminus, residue 1..n,
 * C-terminus]; a modification of a terminus sits on the first or last element, a modification of a
 * residue on that residue's element.
 */
using System.Collections.Generic;
using System.Linq;
using MSAna.Core;

namespace MSAna.Utils
{
    public class PeptideAcid
    {
        /// <summary>
        /// Character used as the code of the two terminus elements.
        /// </summary>
        public const char TerminusCode = '-';

        public char AminoCode { get; set; }
        public List<Modification> Modifications { get; set; } = new List<Modification>();

        public PeptideAcid(char aminoCode)
        {
            AminoCode = aminoCode;
        }

        public bool HasModification()
        {
            return Modifications.Count > 0;
        }
    }

    public static class ChemicalUtils
    {
        /// <summary>
        /// The residue letters without the terminus elements, e.g. "PEPTIDEK".
        /// </summary>
        public static string FormatPeptideSequence(PeptideAcid[] peptide)
        {
            return new string(peptide.Skip(1).Take(peptide.Length - 2).Select(acid => acid.AminoCode).ToArray());
        }
    }
}
