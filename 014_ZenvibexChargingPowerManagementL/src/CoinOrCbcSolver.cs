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
