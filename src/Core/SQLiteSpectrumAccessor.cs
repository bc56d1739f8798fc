/*
 * Stores spectra in one SQLite table and reads them back: the query input, each search batch, and
 * the cached target and decoy libraries. A path names a database file; "" gives a temporary
 * database that SQLite removes when the connection closes. One connection is shared by all
 * threads, so every call takes the accessor's lock. Values always go in as parameters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace MSAna.Core
{
    public class SQLiteSpectrumAccessor
    {
        private const string Columns = "id, file_number, scan, title, precursor_mz, charge, peptide, proteins, is_decoy, peaks";

        private readonly TextSpectrumContainer container;
        private readonly string path;
        private readonly SqliteConnection connection;
        private readonly object connectionLock = new object();

        public SQLiteSpectrumAccessor(TextSpectrumContainer container, string path)
        {
            this.container = container;
            this.path = path;
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE IF NOT EXISTS spectra (id INTEGER PRIMARY KEY, file_number INTEGER, scan TEXT, " +
                "title TEXT, precursor_mz REAL, charge INTEGER, peptide TEXT, proteins TEXT, is_decoy INTEGER, peaks TEXT)";
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads a spectrum file through the container and stores its spectra under the file
        /// number; library spectra, which carry a peptide, are preprocessed and annotated first.
        /// </summary>
        public void AddSpectrumSource(int fileNumber, string path, SearchParameters parameters)
        {
            var spectra = container.ReadSpectra(path).Select(spectrum =>
            {
                spectrum.FileNumber = fileNumber;
                return spectrum.Peptide != null ? SpectrumProcessingTools.preprocessSpectrum(spectrum, parameters) : spectrum;
            });
            Insert(spectra, false);
        }

        /// <summary>
        /// Stores already preprocessed spectra, each under its own id.
        /// </summary>
        public void AddNewProcessedSpectra(IEnumerable<Spectrum> spectra, SearchParameters parameters)
        {
            Insert(spectra, true);
        }

        /// <summary>
        /// Adds (id, spectrum) for every row, in id order, to the queue; blocks while it is full.
        /// </summary>
        public void StreamAllSpectra(BlockingCollection<Tuple<long, Spectrum>> queue, CancellationToken token)
        {
            lock (connectionLock)
            {
                foreach (var spectrum in Read("", null))
                {
                    queue.Add(Tuple.Create(spectrum.Id, spectrum), token);
                }
            }
        }

        public List<Spectrum> GetAllSpectra()
        {
            lock (connectionLock)
            {
                return Read("", null).ToList();
            }
        }

        /// <summary>
        /// The candidates of a query: spectra of the same charge whose precursor m/z lies within
        /// minMz..maxMz.
        /// </summary>
        public List<Spectrum> GetCandidates(int charge, double minMz, double maxMz)
        {
            lock (connectionLock)
            {
                return Read(" WHERE charge = $charge AND precursor_mz BETWEEN $min AND $max", command =>
                {
                    command.Parameters.AddWithValue("$charge", charge);
                    command.Parameters.AddWithValue("$min", minMz);
                    command.Parameters.AddWithValue("$max", maxMz);
                }).ToList();
            }
        }

        public void CreateIndex()
        {
            lock (connectionLock)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "CREATE INDEX IF NOT EXISTS spectra_precursor ON spectra (charge, precursor_mz)";
                command.ExecuteNonQuery();
            }
        }

        public int GetNumberOfEntries()
        {
            lock (connectionLock)
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SELECT COUNT(*) FROM spectra";
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        /// <summary>
        /// Closes the connection and keeps the file.
        /// </summary>
        public void CloseConnection()
        {
            lock (connectionLock)
            {
                connection.Close();
            }
        }

        /// <summary>
        /// Closes the connection and deletes the database file; safe to call more than once.
        /// </summary>
        public void TerminateDatabase()
        {
            CloseConnection();
            if (path.Length > 0 && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        private void Insert(IEnumerable<Spectrum> spectra, bool keepId)
        {
            lock (connectionLock)
            {
                using var transaction = connection.BeginTransaction();
                using var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO spectra (" + Columns + ") VALUES " +
                    "($id, $file, $scan, $title, $mz, $charge, $peptide, $proteins, $decoy, $peaks)";
                foreach (var spectrum in spectra)
                {
                    command.Parameters.Clear();
                    command.Parameters.AddWithValue("$id", keepId ? (object)spectrum.Id : DBNull.Value);
                    command.Parameters.AddWithValue("$file", spectrum.FileNumber);
                    command.Parameters.AddWithValue("$scan", (object)spectrum.Scan ?? DBNull.Value);
                    command.Parameters.AddWithValue("$title", (object)spectrum.Title ?? DBNull.Value);
                    command.Parameters.AddWithValue("$mz", spectrum.PrecursorMz);
                    command.Parameters.AddWithValue("$charge", spectrum.Charge);
                    command.Parameters.AddWithValue("$peptide", spectrum.Peptide != null ? (object)TextSpectrumContainer.FormatPeptide(spectrum.Peptide) : DBNull.Value);
                    command.Parameters.AddWithValue("$proteins", string.Join("\t", spectrum.Proteins));
                    command.Parameters.AddWithValue("$decoy", spectrum.IsDecoy ? 1 : 0);
                    command.Parameters.AddWithValue("$peaks", string.Join(";", spectrum.Peaks.Select(peak => string.Join(" ",
                        peak.Mz.ToString("R", CultureInfo.InvariantCulture), peak.Intensity.ToString("R", CultureInfo.InvariantCulture),
                        (int)peak.Ion, peak.IonIndex, peak.IonCharge))));
                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// The spectra of the rows that the condition selects, in id order; the caller holds the
        /// lock.
        /// </summary>
        private IEnumerable<Spectrum> Read(string condition, Action<SqliteCommand> bind)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT " + Columns + " FROM spectra" + condition + " ORDER BY id";
            bind?.Invoke(command);
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var spectrum = new Spectrum
                {
                    Id = reader.GetInt64(0),
                    FileNumber = reader.GetInt32(1),
                    Scan = reader.IsDBNull(2) ? null : reader.GetString(2),
                    Title = reader.IsDBNull(3) ? null : reader.GetString(3),
                    PrecursorMz = reader.GetDouble(4),
                    Charge = reader.GetInt32(5),
                    Peptide = reader.IsDBNull(6) ? null : TextSpectrumContainer.ParsePeptide(reader.GetString(6)),
                    IsDecoy = reader.GetInt32(8) == 1
                };
                var proteins = reader.GetString(7);
                if (proteins.Length > 0)
                {
                    spectrum.Proteins.AddRange(proteins.Split('\t'));
                }
                foreach (var item in reader.GetString(9).Split(';', StringSplitOptions.RemoveEmptyEntries))
                {
                    var values = item.Split(' ');
                    spectrum.Peaks.Add(new Peak(double.Parse(values[0], CultureInfo.InvariantCulture), double.Parse(values[1], CultureInfo.InvariantCulture))
                    {
                        Ion = (Ion)int.Parse(values[2], CultureInfo.InvariantCulture),
                        IonIndex = int.Parse(values[3], CultureInfo.InvariantCulture),
                        IonCharge = int.Parse(values[4], CultureInfo.InvariantCulture)
                    });
                }
                yield return spectrum;
            }
        }
    }
}
