/*
 * Solves the base class's problem in-process through the lp_solve native library. A static
 * constructor redirects the lpsolve55 import to the Debian install path when that file loads.
 * SolveLp then builds an NRows by NCols model, fills the objective as row 0, adds the matrix
 * entries and right-hand sides, and marks the binary columns. It solves within the base timeout
 * and copies out the objective and all column values before the model is freed.
 */
namespace Zenvibex.Charging.PowerManagement.Logic
{
    using System;
    using System.Runtime.InteropServices;

    internal class LpSolveSolver : Solver
    {
        /// <summary>
        /// Debian's lp-solve puts liblpsolve55.so in /usr/lib/lp_solve, off the loader path.
        /// </summary>
        private const string DebianLibraryPath = "/usr/lib/lp_solve/liblpsolve55.so";

        static LpSolveSolver()
        {
            // Returning IntPtr.Zero hands the lookup back to the runtime's default search, so
            // other libraries and hosts without that file are unaffected.
            NativeLibrary.SetDllImportResolver(typeof(LpSolveSolver).Assembly, (name, assembly, path) =>
                name == "lpsolve55" && NativeLibrary.TryLoad(DebianLibraryPath, out IntPtr handle) ? handle : IntPtr.Zero);
        }

        protected override Solution SolveLp()
        {
            IntPtr lp = make_lp(NRows, NCols);
            try
            {
                // 1 = CRITICAL: only critical messages.
                set_verbose(lp, 1);
                // CLong matches the native C long, whose width differs between Windows and 64-bit
                // Linux.
                set_timeout(lp, new CLong(TimeoutSeconds));
                foreach (Field f in ObjCoefs)
                {
                    // Row 0 of an lp_solve model holds the objective, and columns are one-based,
                    // hence ColIndex + 1.
                    set_mat(lp, 0, f.ColIndex + 1, f.Value);
                }
                foreach (Field f in Fields)
                {
                    set_mat(lp, f.RowIndex + 1, f.ColIndex + 1, f.Value);
                }
                foreach (Field f in RowBounds)
                {
                    // Only the right-hand side is set; each row keeps the constraint type lp_solve
                    // gave it on creation.
                    set_rh(lp, f.RowIndex + 1, f.Value);
                }
                foreach (int c in BinCols)
                {
                    set_binary(lp, c + 1, true);
                }
                solve(lp);

                var solution = new Solution { Objective = get_objective(lp), Columns = new double[NCols] };
                // get_variables fills the array in column order, so it must hold at least NCols
                // entries.
                get_variables(lp, solution.Columns);
                return solution;
            }
            finally
            {
                delete_lp(lp);
            }
        }

        [DllImport("lpsolve55", EntryPoint = "make_lp")]
        private static extern IntPtr make_lp(int rows, int columns);

        [DllImport("lpsolve55", EntryPoint = "delete_lp")]
        private static extern void delete_lp(IntPtr lp);

        [DllImport("lpsolve55", EntryPoint = "set_mat")]
        private static extern bool set_mat(IntPtr lp, int row, int column, double value);

        [DllImport("lpsolve55", EntryPoint = "set_rh")]
        private static extern bool set_rh(IntPtr lp, int row, double value);

        [DllImport("lpsolve55", EntryPoint = "set_binary")]
        private static extern bool set_binary(IntPtr lp, int column, bool mustBeBin);

        [DllImport("lpsolve55", EntryPoint = "set_verbose")]
        private static extern void set_verbose(IntPtr lp, int verbose);

        [DllImport("lpsolve55", EntryPoint = "set_timeout")]
        private static extern void set_timeout(IntPtr lp, CLong sectimeout);

        [DllImport("lpsolve55", EntryPoint = "solve")]
        private static extern int solve(IntPtr lp);

        /// <summary>
        /// Returns the objective value of the last solve (C: REAL get_objective(lprec *lp)).
        /// </summary>
        [DllImport("lpsolve55", EntryPoint = "get_objective")]
        private static extern double get_objective(IntPtr lp);

        [DllImport("lpsolve55", EntryPoint = "get_variables")]
        private static extern bool get_variables(IntPtr lp, double[] var);
    }
}
