/*
 * Solves the linear program collected in the Solver base class with the native CBC library. The
 * inherited Fields, ObjCoefs, RowBounds and BinCols are turned into the arrays CBC expects, loaded
 * into a new native model, and solved with logging off and a time limit of TimeoutSeconds. The
 * column values are then copied into a managed Solution. The model is deleted in a finally block,
 * so it is released even when loading or solving throws.
 */
using System.Runtime.InteropServices;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.PowerManagement.BE;

namespace Zenvibex.Charging.PowerManagement.Logic
{
    /// <summary>
    /// P/Invoke bindings to the CBC C interface; handles are native pointers and each model from
    /// Cbc_newModel needs a matching Cbc_deleteModel.
    /// </summary>
    internal class CoinOrCbcSolver : Solver
    {
        protected override Solution SolveLp()
        {
            // Column-major sparse matrix: count entries per column, then place them.
            var start = new int[NCols + 1];
            foreach (Field f in Fields)
            {
                // Counts are stored one slot ahead, so after the prefix sum start[j] is the first
                // entry of column j; e.g. column counts 2 and 1 give start 0, 2, 3.
                start[f.ColIndex + 1]++;
            }
            for (int j = 0; j < NCols; j++)
            {
                start[j + 1] += start[j];
            }
            var index = new int[Fields.Count];
            var value = new double[Fields.Count];
            // next is a write cursor per column; it is a clone so that start keeps the column
            // offsets that Cbc_loadProblem needs.
            var next = (int[])start.Clone();
            foreach (Field f in Fields)
            {
                index[next[f.ColIndex]] = f.RowIndex;
                // Entries of one column keep the order they have in Fields.
                value[next[f.ColIndex]++] = f.Value;
            }

            var obj = new double[NCols];
            foreach (Field f in ObjCoefs)
            {
                // Columns without an objective entry keep coefficient 0, and a column listed twice
                // takes the last value.
                obj[f.ColIndex] = f.Value;
            }
            var rowlb = new double[NRows];
            var rowub = new double[NRows];
            for (int i = 0; i < NRows; i++)
            {
                // Each row starts unbounded on both sides, and only rows in RowBounds get an upper
                // bound. No lower bound is ever set, so every constraint reads row <= value or is
                // free.
                rowlb[i] = double.NegativeInfinity;
                rowub[i] = double.PositiveInfinity;
            }
            foreach (Field f in RowBounds)
            {
                rowub[f.RowIndex] = f.Value;
            }

            nint model = Cbc_newModel();
            try
            {
                Cbc_setParameter(model, "logLevel", "0");
                Cbc_setParameter(model, "seconds", TimeoutSeconds.ToString());
                // Null column bounds give 0 <= x < infinity.
                Cbc_loadProblem(model, NCols, NRows, start, index, value, null, null, obj, rowlb, rowub);
                foreach (int c in BinCols)
                {
                    // A binary column is an integer column with upper bound 1; its lower bound 0
                    // comes from the null collb.
                    Cbc_setInteger(model, c);
                    Cbc_setColUpper(model, c, 1);
                }
                Cbc_solve(model);

                var solution = new Solution { Objective = Cbc_getObjValue(model), Columns = new double[NCols] };
                Marshal.Copy(Cbc_getColSolution(model), solution.Columns, 0, NCols);
                return solution;
            }
            finally
            {
                Cbc_deleteModel(model);
            }
        }

        [DllImport("CbcSolver")]
        private static extern nint Cbc_newModel();
        
        [DllImport("CbcSolver")]
        private static extern void Cbc_deleteModel(nint model);

        [DllImport("CbcSolver")]
        private static extern void Cbc_setParameter(nint model, string name, string value);

        /// <summary>
        /// Constraint matrix in column-major sparse form: start holds column offsets into index and
        /// value.
        /// </summary>
        [DllImport("CbcSolver")]
        private static extern void Cbc_loadProblem(nint model, int numcols, int numrows,
                                                   [In] int[] start, [In] int[] index, [In] double[] value,
                                                   [In] double[] collb, [In] double[] colub, [In] double[] obj,
                                                   [In] double[] rowlb, [In] double[] rowub);

        [DllImport("CbcSolver")]
        private static extern void Cbc_setColUpper(nint model, int index, double value);

        [DllImport("CbcSolver")]
        private static extern void Cbc_setInteger(nint model, int iColumn);

        [DllImport("CbcSolver")]
        private static extern int Cbc_solve(nint model);

        [DllImport("CbcSolver")]
        private static extern double Cbc_getObjValue(nint model);

        /// <summary>
        /// Returns a native pointer to the column solution, to be copied out before the model is
        /// deleted.
        /// </summary>
        [DllImport("CbcSolver")]
        private static extern nint Cbc_getColSolution(nint model);
    }
}
