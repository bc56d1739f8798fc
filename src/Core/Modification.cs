/*
 * Modifications read from the Unimod file: one object per record and position, with the residues
 * it may sit on. AvailableModifications is the process-wide registry that SetupModifications fills
 * once and the MGF reader looks modification names up in.
 */
using System.Collections.Generic;
using System.Linq;

namespace MSAna.Core
{
    public class Modification
    {
        public enum ModPosition
        {
            Invalid,
            Anywhere,
            N_Terminal,
            C_Terminal
        }

        /// <summary>
        /// One site per residue letter, the peptide termini as Unimod names them, and Invalid for
        /// any other site.
        /// </summary>
        public enum ModSite
        {
            Invalid,
            A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
            N_term,
            C_term
        }

        public int Id { get; }
        public string Name { get; }
        public double Mass { get; }
        public ModPosition Position { get; }
        public HashSet<ModSite> Sites { get; }

        public Modification(int id, string title, double mass, ModPosition position, HashSet<ModSite> sites)
        {
            Id = id;
            Name = title;
            Mass = mass;
            Position = position;
            Sites = sites;
        }

        /// <summary>
        /// The site of a residue letter, e.g. 'S' or 's' gives ModSite.S; anything else is Invalid.
        /// </summary>
        public static ModSite SiteFromChar(char site)
        {
            site = char.ToUpperInvariant(site);
            return site >= 'A' && site <= 'Z' ? ModSite.A + (site - 'A') : ModSite.Invalid;
        }
    }

    public static class AvailableModifications
    {
        private static List<Modification> _fixedModifications;
        private static List<Modification> _variableModifications;

        public static bool IsInitialized()
        {
            return _fixedModifications != null;
        }

        public static void InitializeModifications(List<Modification> fixedModifications, List<Modification> variableModifications)
        {
            _fixedModifications = fixedModifications;
            _variableModifications = variableModifications;
        }

        /// <summary>
        /// The modification with this name for the position, or null if there is none.
        /// </summary>
        public static Modification GetModification(string name, Modification.ModPosition position)
        {
            return _fixedModifications.Concat(_variableModifications)
                .FirstOrDefault(mod => mod.Name == name && mod.Position == position);
        }
    }
}
