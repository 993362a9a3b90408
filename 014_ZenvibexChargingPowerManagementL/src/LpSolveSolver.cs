namespace Zenvibex.Charging.PowerManagement.Logic
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Binds the lp_solve 5.5 native library via P/Invoke.
    /// </summary>
    internal class LpSolveSolver : Solver
    {
        [DllImport("lpsolve55", EntryPoint = "make_lp")]
        private static extern IntPtr make_lp(int rows, int columns);

        [DllImport("lpsolve55", EntryPoint = "delete_lp")]
        private static extern void delete_lp(IntPtr lp);

        /// <summary>
        /// lp_solve numbers rows and columns from 1, with row 0 holding the objective.
        /// </summary>
        [DllImport("lpsolve55", EntryPoint = "set_mat")]
        private static extern bool set_mat(IntPtr lp, int row, int column, double value);

        [DllImport("lpsolve55", EntryPoint = "set_rh")]
        private static extern bool set_rh(IntPtr lp, int row, double value);

        [DllImport("lpsolve55", EntryPoint = "set_binary")]
        private static extern bool set_binary(IntPtr lp, int column, bool mustBeBin);

        [DllImport("lpsolve55", EntryPoint = "set_verbose")]
        private static extern int set_verbose(IntPtr lp, int verbose);

        [DllImport("lpsolve55", EntryPoint = "set_timeout")]
        private static extern int set_timeout(IntPtr lp, long sectimeout);

        [DllImport("lpsolve55", EntryPoint = "solve")]
        private static extern int solve(IntPtr lp);

        /// <summary>
        /// The objective is written back through the reference parameter.
        /// </summary>
        [DllImport("lpsolve55", EntryPoint = "get_objective")]
        private static extern void get_objective(IntPtr lp, ref double objective);

        /// <summary>
        /// The array must be allocated with at least one slot per column before the call.
        /// </summary>
        [DllImport("lpsolve55", EntryPoint = "get_variables")]
        private static extern bool get_variables(IntPtr lp, double[] var);
    }
}
