/*
 * One query spectrum and all of its library hits. The per-hit lists are indexed by hit; Scores maps
 * each AnaScore to the hits that reached it, and the writer walks it from the best score down.
 */
using System.Collections.Generic;
using System.Linq;

namespace MSAna.Utils
{
    public class Result
    {
        public int QueryFileID;
        public string QuerySpectrumID;
        public string QuerySpectrumScan;
        public double PrecursorMZ;
        public int Charge;
        /// <summary>
        /// Number of library candidates the query was scored against.
        /// </summary>
        public int SearchSpace;

        public SortedDictionary<double, List<int>> Scores = new SortedDictionary<double, List<int>>();

        public List<bool> IsDecoyHit = new List<bool>();
        public List<PeptideAcid[]> Peptides = new List<PeptideAcid[]>();
        public List<List<string>> Proteins = new List<List<string>>();
        public List<List<string>> LibFiles = new List<List<string>>();
        public List<List<string>> LibScans = new List<List<string>>();
        public List<double> pA = new List<double>();
        public List<double> pKT = new List<double>();
        public List<double> pLOT = new List<double>();
        public List<double> rInt = new List<double>();
        public List<int> MatchedPeaks = new List<int>();
        public List<int> QueryPeaks = new List<int>();
        public List<int> LibraryPeaks = new List<int>();
        public List<double> MatchedQueryIntensity = new List<double>();
        public List<double> MatchedLibraryIntensity = new List<double>();
        public List<Dictionary<string, double>> AnnoScoresRatios = new List<Dictionary<string, double>>();
        public List<Dictionary<string, int>> AnnoScoresNumbers = new List<Dictionary<string, int>>();

        /// <summary>
        /// One result with the hits of the target result followed by those of the decoy result;
        /// decoy hit indexes are shifted by the number of target hits and both score maps merged.
        /// </summary>
        public static Result MergeResult(Result target, Result decoy)
        {
            var merged = new Result
            {
                QueryFileID = target.QueryFileID,
                QuerySpectrumID = target.QuerySpectrumID,
                QuerySpectrumScan = target.QuerySpectrumScan,
                PrecursorMZ = target.PrecursorMZ,
                Charge = target.Charge,
                SearchSpace = target.SearchSpace + decoy.SearchSpace
            };
            int shift = target.IsDecoyHit.Count;
            foreach (var part in new[] { target, decoy })
            {
                int offset = part == target ? 0 : shift;
                foreach (var score in part.Scores)
                {
                    if (!merged.Scores.TryGetValue(score.Key, out List<int> hits))
                    {
                        hits = new List<int>();
                        merged.Scores.Add(score.Key, hits);
                    }
                    hits.AddRange(score.Value.Select(hit => hit + offset));
                }
                merged.IsDecoyHit.AddRange(part.IsDecoyHit);
                merged.Peptides.AddRange(part.Peptides);
                merged.Proteins.AddRange(part.Proteins);
                merged.LibFiles.AddRange(part.LibFiles);
                merged.LibScans.AddRange(part.LibScans);
                merged.pA.AddRange(part.pA);
                merged.pKT.AddRange(part.pKT);
                merged.pLOT.AddRange(part.pLOT);
                merged.rInt.AddRange(part.rInt);
                merged.MatchedPeaks.AddRange(part.MatchedPeaks);
                merged.QueryPeaks.AddRange(part.QueryPeaks);
                merged.LibraryPeaks.AddRange(part.LibraryPeaks);
                merged.MatchedQueryIntensity.AddRange(part.MatchedQueryIntensity);
                merged.MatchedLibraryIntensity.AddRange(part.MatchedLibraryIntensity);
                merged.AnnoScoresRatios.AddRange(part.AnnoScoresRatios);
                merged.AnnoScoresNumbers.AddRange(part.AnnoScoresNumbers);
            }
            return merged;
        }
    }
}
