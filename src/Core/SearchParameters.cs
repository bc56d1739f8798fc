/*
 * Search settings read from the settings file, with the defaults that AnaLibrarySearch logs when a
 * value is invalid, and the small types they are made of: fragmentation type, mass tolerance and
 * fragment ion types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MSAna.Utils;

namespace MSAna.Core
{
    public enum MStype
    {
        HCD,
        CID
    }

    /// <summary>
    /// Fragment ion types; the names are the ones used in the settings file and the result file.
    /// </summary>
    public enum Ion
    {
        y,
        b,
        a,
        z,
        c,
        x,
        @internal,
        precursor,
        other
    }

    public class SearchParameters
    {
        public string DecoyGeneration { get; set; } = "Random Sequence";
        public MStype FragmentationType { get; set; } = MStype.HCD;
        /// <summary>
        /// Number of most intense peaks kept in each 100 m/z window.
        /// </summary>
        public int PeakPickingDepth { get; set; } = 15;
        public Tolerance PrecursorMassTolerance { get; set; } = new Tolerance(10, "PPM");
        public Tolerance FragmentMassTolerance { get; set; } = new Tolerance(20, "PPM");
        public Ion[] ScoringIons { get; set; } = new Ion[] { Ion.b, Ion.y };

        /// <summary>
        /// Every setting that changes the built library (peak picking, annotation and decoys) in
        /// one string; it is hashed into the name of the library cache folder.
        /// </summary>
        public string StringCombine()
        {
            return string.Join("|", DecoyGeneration, FragmentationType, PeakPickingDepth, FragmentMassTolerance);
        }
    }

    /// <summary>
    /// A mass tolerance: unit "DA" is absolute, any other unit parts per million of the mass it is
    /// applied to.
    /// </summary>
    public class Tolerance
    {
        public double Value { get; }
        public string Unit { get; }

        public Tolerance(double value, string unit)
        {
            Value = value;
            Unit = unit;
        }

        /// <summary>
        /// The tolerance in Dalton around the given mass.
        /// </summary>
        public double GetAbsoluteTolerance(double mass)
        {
            return Unit == "DA" ? Value : mass * Value / 1e6;
        }

        public override string ToString()
        {
            return Value.ToString("R", CultureInfo.InvariantCulture) + " " + Unit;
        }
    }

    public static class IonMethods
    {
        /// <summary>
        /// The fragment ion types that each fragmentation type annotates and scores.
        /// </summary>
        public static Ion[] GetSupportedIons(MStype type)
        {
            return type == MStype.HCD ? new[] { Ion.y, Ion.b, Ion.a } : new[] { Ion.y, Ion.b };
        }

        /// <summary>
        /// Maps ion names, ignoring case, to the ions the fragmentation type supports; any other
        /// name is logged and skipped, and when none is left, b and y are returned.
        /// </summary>
        public static List<Ion> GetIonsFromList(List<string> names, MStype type)
        {
            var supported = GetSupportedIons(type);
            var ions = new List<Ion>();
            foreach (var name in names)
            {
                var ion = supported.Where(item => item.ToString().Equals(name, StringComparison.OrdinalIgnoreCase)).ToList();
                if (ion.Count == 0)
                {
                    Logger.GetLogger().Info("<scoring_ions> \"" + name + "\" is not supported for " + type + " and is skipped.");
                }
                else if (!ions.Contains(ion[0]))
                {
                    ions.Add(ion[0]);
                }
            }
            if (ions.Count == 0)
            {
                ions.AddRange(new[] { Ion.b, Ion.y });
            }
            return ions;
        }
    }
}
