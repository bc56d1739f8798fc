/*
 * Scores every query spectrum of a query accessor against the library spectra of the same charge
 * whose precursor m/z lies within the MS1 tolerance. Library peaks are matched to the closest
 * query peak within the MS2 tolerance; over the library peaks of the scoring ions three
 * probabilities are turned into -10 log10 scores: pA (binomial chance of at least that many
 * matches at random), pKT (one-sided p of Kendall's tau between matched library and query
 * intensities) and pLOT (one-sided Mann-Whitney p that matched query peaks are more intense than
 * the unmatched ones). Their sum, rounded to two decimals, is the AnaScore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MathNet.Numerics.Distributions;
using MSAna.Utils;

namespace MSAna.Core
{
    public class MSAna
    {
        /// <summary>
        /// Starting value plus the number of query spectra that had at least one candidate.
        /// </summary>
        public int hitCounter;

        private static readonly string[] AnnotationKeys = { "score", "total", "y", "b", "a", "z", "c", "x", "internal", "precursor", "other" };

        private readonly SQLiteSpectrumAccessor queryAccessor;
        private readonly SQLiteSpectrumAccessor libraryAccessor;
        private readonly SearchParameters parameters;
        private readonly CancellationToken token;
        private readonly int threads;

        public MSAna(SQLiteSpectrumAccessor queryAccessor, SQLiteSpectrumAccessor libraryAccessor, SearchParameters parameters,
            CancellationToken token, double coreShare)
        {
            this.queryAccessor = queryAccessor;
            this.libraryAccessor = libraryAccessor;
            this.parameters = parameters;
            this.token = token;
            threads = Math.Max(1, (int)(Environment.ProcessorCount * coreShare));
        }

        /// <summary>
        /// One result for every query spectrum, in query id order; a query without candidates
        /// gets a result without hits.
        /// </summary>
        public IEnumerable<Result> Search()
        {
            var results = new ConcurrentBag<Result>();
            var options = new ParallelOptions { CancellationToken = token, MaxDegreeOfParallelism = threads };
            Parallel.ForEach(queryAccessor.GetAllSpectra(), options, query => results.Add(SearchSpectrum(query)));
            return results.OrderBy(result => long.Parse(result.QuerySpectrumID)).ToList();
        }

        private Result SearchSpectrum(Spectrum query)
        {
            double tolerance = parameters.PrecursorMassTolerance.GetAbsoluteTolerance(query.PrecursorMz);
            var candidates = libraryAccessor.GetCandidates(query.Charge, query.PrecursorMz - tolerance, query.PrecursorMz + tolerance);
            var result = new Result
            {
                QueryFileID = query.FileNumber,
                QuerySpectrumID = query.Id.ToString(),
                QuerySpectrumScan = query.Scan,
                PrecursorMZ = query.PrecursorMz,
                Charge = query.Charge,
                SearchSpace = candidates.Count
            };
            if (candidates.Count > 0)
            {
                Interlocked.Increment(ref hitCounter);
            }
            foreach (var candidate in candidates)
            {
                ScoreCandidate(query, candidate, result);
            }
            return result;
        }

        /// <summary>
        /// Scores one library spectrum against the query and adds it to the result as a new hit.
        /// </summary>
        private void ScoreCandidate(Spectrum query, Spectrum library, Result result)
        {
            var queryPeaks = query.Peaks;
            var libraryPeaks = library.Peaks;
            // Index of the query peak that each library peak matches, or -1.
            var match = libraryPeaks.Select(peak => ClosestPeak(queryPeaks, peak.Mz)).ToArray();
            var scoring = Enumerable.Range(0, libraryPeaks.Count).Where(i => parameters.ScoringIons.Contains(libraryPeaks[i].Ion)).ToList();
            var scoringMatched = scoring.Where(i => match[i] >= 0).ToList();

            double pA = PhredScore(RandomMatchProbability(queryPeaks, scoring.Count, scoringMatched.Count));
            double pKT = PhredScore(KendallProbability(scoringMatched.Select(i => libraryPeaks[i].Intensity).ToList(),
                scoringMatched.Select(i => queryPeaks[match[i]].Intensity).ToList()));
            double pLOT = PhredScore(RankProbability(queryPeaks, new HashSet<int>(scoringMatched.Select(i => match[i]))));
            double score = Math.Round(pA + pKT + pLOT, 2);

            var matchedQuery = new HashSet<int>(match.Where(index => index >= 0));
            double matchedQueryIntensity = matchedQuery.Sum(index => queryPeaks[index].Intensity);
            double queryIntensity = queryPeaks.Sum(peak => peak.Intensity);

            int hit = result.IsDecoyHit.Count;
            if (!result.Scores.TryGetValue(score, out List<int> hits))
            {
                hits = new List<int>();
                result.Scores.Add(score, hits);
            }
            hits.Add(hit);
            result.IsDecoyHit.Add(library.IsDecoy);
            result.Peptides.Add(library.Peptide);
            result.Proteins.Add(library.Proteins);
            result.LibFiles.Add(new List<string> { library.FileNumber.ToString() });
            result.LibScans.Add(new List<string> { library.Scan });
            result.pA.Add(pA);
            result.pKT.Add(pKT);
            result.pLOT.Add(pLOT);
            result.rInt.Add(queryIntensity > 0 ? matchedQueryIntensity / queryIntensity : 0);
            result.MatchedPeaks.Add(match.Count(index => index >= 0));
            result.QueryPeaks.Add(queryPeaks.Count);
            result.LibraryPeaks.Add(libraryPeaks.Count);
            result.MatchedQueryIntensity.Add(matchedQueryIntensity);
            result.MatchedLibraryIntensity.Add(Enumerable.Range(0, libraryPeaks.Count).Where(i => match[i] >= 0).Sum(i => libraryPeaks[i].Intensity));

            // Per ion type: share of the library intensity and number of peaks, all and matched;
            // "score" covers the scoring ions and "total" every peak.
            double libraryIntensity = libraryPeaks.Sum(peak => peak.Intensity);
            var ratios = new Dictionary<string, double>();
            var numbers = new Dictionary<string, int>();
            foreach (var key in AnnotationKeys)
            {
                var peaks = Enumerable.Range(0, libraryPeaks.Count).Where(i => key == "total"
                    || (key == "score" ? scoring.Contains(i) : libraryPeaks[i].Ion.ToString() == key)).ToList();
                var matched = peaks.Where(i => match[i] >= 0).ToList();
                ratios[key] = libraryIntensity > 0 ? peaks.Sum(i => libraryPeaks[i].Intensity) / libraryIntensity : 0;
                ratios[key + "_match"] = libraryIntensity > 0 ? matched.Sum(i => libraryPeaks[i].Intensity) / libraryIntensity : 0;
                numbers[key] = peaks.Count;
                numbers[key + "_match"] = matched.Count;
            }
            result.AnnoScoresRatios.Add(ratios);
            result.AnnoScoresNumbers.Add(numbers);
        }

        /// <summary>
        /// Index of the query peak closest to mz within the MS2 tolerance, or -1.
        /// </summary>
        private int ClosestPeak(List<Peak> peaks, double mz)
        {
            double tolerance = parameters.FragmentMassTolerance.GetAbsoluteTolerance(mz);
            int best = -1;
            for (int i = 0; i < peaks.Count; i++)
            {
                double difference = Math.Abs(peaks[i].Mz - mz);
                if (difference <= tolerance)
                {
                    best = best < 0 || difference < Math.Abs(peaks[best].Mz - mz) ? i : best;
                }
            }
            return best;
        }

        /// <summary>
        /// Binomial chance of at least matched of total library peaks matching at random, where one
        /// peak matches with the share of the query's m/z range that its peaks' tolerance windows
        /// cover.
        /// </summary>
        private double RandomMatchProbability(List<Peak> queryPeaks, int total, int matched)
        {
            if (matched == 0 || queryPeaks.Count < 2)
            {
                return 1;
            }
            double range = queryPeaks.Last().Mz - queryPeaks.First().Mz;
            double covered = queryPeaks.Sum(peak => 2 * parameters.FragmentMassTolerance.GetAbsoluteTolerance(peak.Mz));
            double chance = range > 0 ? Math.Min(1, covered / range) : 1;
            double probability = 0;
            for (int k = matched; k <= total; k++)
            {
                probability += Binomial.PMF(chance, total, k);
            }
            return Math.Min(1, probability);
        }

        /// <summary>
        /// One-sided p of Kendall's tau between the paired intensities (normal approximation); 1
        /// for fewer than two pairs.
        /// </summary>
        private static double KendallProbability(List<double> library, List<double> query)
        {
            int n = library.Count;
            if (n < 2)
            {
                return 1;
            }
            double balance = 0;
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    balance += Math.Sign(library[i] - library[j]) * Math.Sign(query[i] - query[j]);
                }
            }
            double tau = balance / (n * (n - 1) / 2.0);
            double z = 3 * tau * Math.Sqrt(n * (n - 1.0)) / Math.Sqrt(2 * (2 * n + 5.0));
            return Normal.CDF(0, 1, -z);
        }

        /// <summary>
        /// One-sided Mann-Whitney p (normal approximation) that the matched query peaks are more
        /// intense than the unmatched ones; 1 when either group is empty.
        /// </summary>
        private static double RankProbability(List<Peak> queryPeaks, HashSet<int> matched)
        {
            int n1 = matched.Count;
            int n2 = queryPeaks.Count - n1;
            if (n1 == 0 || n2 == 0)
            {
                return 1;
            }
            double u = 0;
            foreach (int i in matched)
            {
                for (int j = 0; j < queryPeaks.Count; j++)
                {
                    if (!matched.Contains(j))
                    {
                        u += queryPeaks[i].Intensity > queryPeaks[j].Intensity ? 1 : queryPeaks[i].Intensity == queryPeaks[j].Intensity ? 0.5 : 0;
                    }
                }
            }
            double z = (u - n1 * n2 / 2.0) / Math.Sqrt(n1 * n2 * (n1 + n2 + 1) / 12.0);
            return Normal.CDF(0, 1, -z);
        }

        private static double PhredScore(double probability)
        {
            return 10 * Math.Log10(1 / probability);
        }
    }
}
