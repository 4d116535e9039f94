using System;
using System.Threading;
using System.Threading.Tasks;
using DuckDB.NET.Data;

namespace BrabeVik
{
    /// <summary>
    /// Shared DuckDB setup that serialises extension installs.
    ///
    /// Installs of <c>httpfs</c> and <c>spatial</c> run behind a single static lock,
    /// and opening + installing happens off the calling (Rhino UI) thread. If
    /// cancellation fires, the DuckDB connection is interrupted once it has opened
    /// (or after a 5 second wait).
    /// </summary>
    internal static class ZDuckDbExtensions
    {
        private static readonly SemaphoreSlim InstallLock = new(1, 1);

        /// <summary>
        /// Open and set up a DuckDB connection with the given extra setup SQL, off the
        /// Rhino UI thread. Always installs and loads <c>httpfs</c> and <c>spatial</c>.
        /// </summary>
        public static async Task SetupAsync(DuckDBConnection conn, string extraSetupSql,
            CancellationToken ct)
        {
            // A cancelled wait throws before the try, so Release only runs when the lock was
            // actually taken.
            await InstallLock.WaitAsync(ct);
            try
            {
                bool opened = false;
                // Interrupting needs an open native connection, so this waits for Open to finish
                // (or 5 seconds) first. It runs on a pool thread so the thread that cancels is not
                // blocked while it waits.
                using var interruptReg = ct.Register(() => Task.Run(() =>
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    while (!opened && sw.ElapsedMilliseconds < 5000)
                        System.Threading.Thread.Sleep(5);
                    try { conn.NativeConnection.Interrupt(); } catch { }
                }));

                // If the token is already cancelled, the delegate never runs and the connection
                // stays closed.
                await Task.Run(() =>
                {
                    conn.Open();
                    opened = true;
                    // Covers a cancellation that fires during Open, which the waiting callback may
                    // not have acted on yet.
                    if (ct.IsCancellationRequested)
                    {
                        try { conn.NativeConnection.Interrupt(); } catch { }
                    }
                    using var cmd = conn.CreateCommand();
                    cmd.CommandText =
                        "INSTALL httpfs; LOAD httpfs; INSTALL spatial; LOAD spatial;" +
                        extraSetupSql;
                    cmd.ExecuteNonQuery();
                }, ct);
            }
            finally
            {
                InstallLock.Release();
            }
        }

        /// <summary>
        /// Open a fresh in-memory DuckDB connection and run the full setup. Off-thread
        /// and install-serialised; safe to call repeatedly.
        /// </summary>
        public static async Task<DuckDBConnection> OpenOvertureConnectionAsync(
            string extraSetupSql, CancellationToken ct)
        {
            var conn = new DuckDBConnection("Data Source=:memory:");
            await SetupAsync(conn, extraSetupSql, ct);
            return conn;
        }
    }
}
