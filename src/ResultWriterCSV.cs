/*
 * Writes search results as a semicolon-separated file. The constructor creates or overwrites the
 * file and writes the header at once, WriteResult appends rows, and Dispose closes the writer so
 * buffered rows reach disk. Each row holds one query spectrum with one library hit, and
 * multi-valued cells such as proteins use commas so the semicolon columns stay aligned. The header
 * and GetResultRow must list the columns in the same order, and both use the same ion type list
 * with four columns per type.
 */
using MSAna.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MSAna.CommandLine
{
    public class ResultWriterCSV : IDisposable
    {
        private static readonly char Separator = ';';
        private static readonly char SubSeparator = ',';

        public string OutputPath;
        private StreamWriter Writer;

        /// <summary>
        /// Maps QueryFileID to the file name written in the second column; every ID in the results
        /// needs an entry, or the dictionary indexer throws.
        /// </summary>
        public Dictionary<int, string> InputDictionary { get; set; } = new Dictionary<int, string>();
        public Dictionary<int, string> OutputDictionary { get; set; } = new Dictionary<int, string>();

        /// <summary>
        /// Counts distinct score levels written per query, not rows, because tied hits share a
        /// rank.
        /// </summary>
        public int MaximumRank { get; set; } = 5;

        public ResultWriterCSV(string outputPath)
        {
            OutputPath = outputPath;
            Writer = new StreamWriter(outputPath);
            WriteHeader();
        }

        /// <summary>
        /// CleanUp after operation.
        /// </summary>
        public void Dispose()
        {
            Writer.Close();
        }

        public void WriteHeader()
        {
            var sb = new StringBuilder();

            sb.Append("FileID").Append(Separator);
            sb.Append("FileName").Append(Separator);
            sb.Append("SpectrumID").Append(Separator);
            sb.Append("SpectrumScan").Append(Separator);
            sb.Append("Precursor").Append(Separator);
            sb.Append("Charge").Append(Separator);
            sb.Append("Rank").Append(Separator);
            sb.Append("Decoy").Append(Separator);
            sb.Append("Sequence").Append(Separator);
            sb.Append("Modification").Append(Separator);
            sb.Append("Protein").Append(Separator);
            sb.Append("LibraryID").Append(Separator);
            sb.Append("LibraryScan").Append(Separator);
            sb.Append("AnaScore").Append(Separator);
            sb.Append("pMatch").Append(Separator);
            sb.Append("pRanks_relative").Append(Separator);
            sb.Append("pRanks_total").Append(Separator);
            sb.Append("qIntensity").Append(Separator);
            sb.Append("MatchedPeaks").Append(Separator);
            sb.Append("QueryPeaks").Append(Separator);
            sb.Append("LibraryPeaks").Append(Separator);
            sb.Append("MatchedIntensityQuery").Append(Separator);
            sb.Append("MatchedIntensityLib").Append(Separator);

            // 23 fixed columns, plus 11 ion types times four, plus SearchSpace give 68 header
            // columns.
            var ionTypes = new string[] { "score", "total", "y", "b", "a", "z", "c", "x", "internal", "precursor", "other" };
            foreach (var ion in ionTypes)
            {
                sb.Append(ion).Append("IonIntensity").Append(Separator);
                sb.Append(ion).Append("IonIntensityMatched").Append(Separator);
                sb.Append(ion).Append("IonNumber").Append(Separator);
                sb.Append(ion).Append("IonNumberMatched").Append(Separator);
            }

            sb.Append("SearchSpace");

            Writer.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Queries are written in ascending key order of the sorted dictionary. Score keys are
        /// walked in reverse of their stored order, so with ascending keys the best score gets rank
        /// 1, and all hits sharing one score get the same rank.
        /// </summary>
        public void WriteResult(SortedDictionary<int, Result> results)
        {
            foreach (var result in results.Values)
            {
                int rank = 1;
                foreach (var score in result.Scores.Keys.Reverse())
                {
                    foreach (var hit in result.Scores[score])
                    {
                        Writer.WriteLine(GetResultRow(result, hit, score, rank));
                    }
                    // With MaximumRank 5, scores 0.9 (two hits) and 0.8 (one hit) give two rank-1
                    // rows and one rank-2 row; after the fifth score level rank becomes 6 and the
                    // loop stops.
                    rank++;
                    if (rank > MaximumRank)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// hit indexes the per-hit collections of the result, and each of them, including both
        /// annotation dictionaries, must have an entry at that index.
        /// </summary>
        private string GetResultRow(Result result, int hit, double score, int rank)
        {
            var sb = new StringBuilder();
            sb.Append(result.QueryFileID).Append(Separator);
            sb.Append(InputDictionary[result.QueryFileID]).Append(Separator);
            sb.Append(result.QuerySpectrumID).Append(Separator);
            sb.Append(result.QuerySpectrumScan).Append(Separator);
            // "0.####" keeps up to four decimals and drops trailing zeros, so 512.30001 becomes
            // 512.3; the "0.##" formats below keep up to two.
            sb.Append(result.PrecursorMZ.ToString("0.####")).Append(Separator);
            sb.Append(result.Charge).Append(Separator);
            sb.Append(rank).Append(Separator);
            sb.Append(result.IsDecoyHit[hit] ? 1 : 0).Append(Separator);
            sb.Append(ChemicalUtils.FormatPeptideSequence(result.Peptides[hit])).Append(Separator);
            sb.Append(EncodeModifications(result.Peptides[hit])).Append(Separator);
            sb.AppendJoin(SubSeparator, result.Proteins[hit]).Append(Separator);
            sb.AppendJoin(SubSeparator, result.LibFiles[hit]).Append(Separator);
            sb.AppendJoin(SubSeparator, result.LibScans[hit]).Append(Separator);
            sb.Append(score.ToString("0.##")).Append(Separator);
            sb.Append(result.pA[hit].ToString("0.##")).Append(Separator);
            sb.Append(result.pKT[hit].ToString("0.##")).Append(Separator);
            sb.Append(result.pLOT[hit].ToString("0.##")).Append(Separator);
            sb.Append(result.rInt[hit].ToString("0.####")).Append(Separator);
            sb.Append(result.MatchedPeaks[hit]).Append(Separator);
            sb.Append(result.QueryPeaks[hit]).Append(Separator);
            sb.Append(result.LibraryPeaks[hit]).Append(Separator);
            sb.Append(result.MatchedQueryIntensity[hit].ToString("0.##")).Append(Separator);
            sb.Append(result.MatchedLibraryIntensity[hit].ToString("0.##")).Append(Separator);

            var ionTypes = new string[] { "score", "total", "y", "b", "a", "z", "c", "x", "internal", "precursor", "other" };
            foreach (var ion in ionTypes)
            {
                // Each ion type needs both a plain key and a "_match" key in both annotation
                // dictionaries, read in the same order as the header.
                sb.Append(result.AnnoScoresRatios[hit][ion].ToString("0.##")).Append(Separator);
                sb.Append(result.AnnoScoresRatios[hit][ion + "_match"].ToString("0.##")).Append(Separator);
                sb.Append(result.AnnoScoresNumbers[hit][ion]).Append(Separator);
                sb.Append(result.AnnoScoresNumbers[hit][ion + "_match"]).Append(Separator);
            }

            sb.Append(result.SearchSpace);
            return sb.ToString();
        }

        /// <summary>
        /// For all modified peptides, encode the modifications as one string.
        /// E.g. 3/4,C,Carbamidomethyl/9,K,Label:13C(6)15N(2)
        /// </summary>
        public static string EncodeModifications(PeptideAcid[] sequence)
        {
            var sb = new StringBuilder();
            var mods = 0;
            for (int i = 0; i < sequence.Length; i++)
            {
                if (sequence[i].HasModification())
                {
                    // Element 0 and the last element are folded onto their neighbours: a
                    // modification on element 0 is reported at position 0 with the code of element
                    // 1, one on the last element at the position and code of the element before
                    // it, and one on inner element i at position i-1 with element i's code; e.g. a
                    // single modification on element 5 gives "/4,<code of element 5>,<name>".
                    int index = 0;
                    if (i == 0)
                    {
                        index = 0;
                    }
                    else if (i == sequence.Length - 1)
                    {
                        index = i - 2;
                    }
                    else
                    {
                        index = i - 1;
                    }
                    foreach (var mod in sequence[i].Modifications)
                    {
                        sb.Append("/");
                        sb.Append(index);
                        sb.Append(",");
                        sb.Append(sequence[index + 1].AminoCode);
                        sb.Append(",");
                        sb.Append(mod.Name);
                        mods++;
                    }
                }
            }
            if (mods < 1)
            {
                return "0";
            }
            // The entry count goes in front, so two entries give "2/..."; with none the method
            // returned "0" above instead.
            sb.Insert(0, mods);
            return sb.ToString();
        }
    }
}
