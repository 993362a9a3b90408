/*
 * Solves the base class's linear or mixed 0/1 problem by calling the GLPK native library
 * in-process. SolveLp creates a GLPK problem and copies in the zero-based rows, columns, matrix
 * entries, objective coefficients, row upper bounds and binary columns, shifted to GLPK's
 * one-based indices. It then runs the branch-and-cut solver and reads the MIP objective and column
 * values back. The problem handle lives for one call only and is freed in a finally block, so
 * nothing carries over between solves.
 */
namespace Zenvibex.Charging.PowerManagement.Logic
{
    using System;
    using System.Runtime.InteropServices;

    internal class GlpkSolver : Solver
    {
        /// <summary>
        /// Values are passed straight to glp_set_col_kind, so they must keep GLPK's numbering:
        /// continuous 1, integer 2, binary 3.
        /// </summary>
        private enum VarKind
        {
            Continuous = 1,
            Integer,
            Binary
        }

        /// <summary>
        /// Passed as the type argument of GLPK's bound setters, so the numbering from 1 to 5 has to
        /// match GLPK's bound-type constants.
        /// </summary>
        private enum BoundType
        {
            Free = 1,
            Lower,
            Upper,
            Double,
            Fixed
        }

        /// <summary>
        /// Mirrors GLPK's native integer-optimizer control block. glp_init_iocp and glp_intopt read
        /// and write it by position, so field order and types must not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct GlpIocp
        {
            public int MsgLev;
            public int BrTech;
            public int BtTech;
            public double TolInt;
            public double TolObj;
            public int TmLim;
            public int OutFrq;
            public int OutDly;
            public IntPtr CbFunc;
            public IntPtr CbInfo;
            public int CbSize;
            public int PpTech;
            public double MipGap;
            public int MirCuts;
            public int GmiCuts;
            public int CovCuts;
            public int ClqCuts;
            public int Presolve;
            public int Binarize;
            public int FpHeur;
            public int PsHeur;
            public int PsTmLim;
            public int SrHeur;
            public int UseSol;
            public IntPtr SaveSol;
            public int Alien;
            public int Flip;

            /// <summary>
            /// Trailing reserved block that gives the managed struct the full size of the native
            /// one, so glp_init_iocp has room to write all of it.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 23)]
            public double[] FooBar;
        }

        protected override Solution SolveLp()
        {
            IntPtr p = glp_create_prob();
            try
            {
                // A zero row count is skipped because GLPK does not accept adding zero rows; rows
                // that get no bound below stay free.
                if (NRows > 0)
                {
                    glp_add_rows(p, NRows);
                }
                glp_add_cols(p, NCols);
                // New GLPK columns are fixed at 0; every column is x >= 0.
                for (int j = 1; j <= NCols; j++)
                {
                    glp_set_col_bnds(p, j, BoundType.Lower, 0, 0);
                }
                foreach (Field f in ObjCoefs)
                {
                    glp_set_obj_coef(p, f.ColIndex + 1, f.Value);
                }
                foreach (Field f in RowBounds)
                {
                    // Each bounded row becomes sum of its entries <= Value; GLPK ignores the
                    // lower-bound argument for this bound type.
                    glp_set_row_bnds(p, f.RowIndex + 1, BoundType.Upper, 0, f.Value);
                }
                // GLPK reads the triplets from index 1, so slot 0 of each array stays unused and
                // each array is one longer than Fields.
                int[] ia = new int[Fields.Count + 1];
                int[] ja = new int[Fields.Count + 1];
                double[] ar = new double[Fields.Count + 1];
                for (int k = 0; k < Fields.Count; k++)
                {
                    ia[k + 1] = Fields[k].RowIndex + 1;
                    ja[k + 1] = Fields[k].ColIndex + 1;
                    ar[k + 1] = Fields[k].Value;
                }
                glp_load_matrix(p, Fields.Count, ia, ja, ar);
                foreach (int c in BinCols)
                {
                    glp_set_col_kind(p, c + 1, VarKind.Binary);
                }

                // glp_init_iocp fills in GLPK's defaults first; the assignments after it override
                // only those three fields.
                var parm = new GlpIocp();
                glp_init_iocp(ref parm);
                // Only glp_intopt is bound, so its presolver solves the LP relaxation too.
                parm.Presolve = 1;
                parm.MsgLev = 1;
                // GLPK takes the limit in milliseconds, so 30 seconds becomes 30000.
                parm.TmLim = TimeoutSeconds * 1000;
                glp_intopt(p, ref parm);

                // The glp_mip_* calls are used because glp_intopt stores its result as the MIP
                // solution.
                var solution = new Solution { Objective = glp_mip_obj_val(p), Columns = new double[NCols] };
                for (int j = 0; j < NCols; j++)
                {
                    solution.Columns[j] = glp_mip_col_val(p, j + 1);
                }
                return solution;
            }
            finally
            {
                glp_delete_prob(p);
            }
        }

        [DllImport("glpk", EntryPoint = "glp_create_prob")]
        private static extern IntPtr glp_create_prob();

        [DllImport("glpk", EntryPoint = "glp_delete_prob")]
        private static extern void glp_delete_prob(IntPtr p);

        [DllImport("glpk", EntryPoint = "glp_add_rows")]
        private static extern int glp_add_rows(IntPtr p, int nrs);

        [DllImport("glpk", EntryPoint = "glp_add_cols")]
        private static extern int glp_add_cols(IntPtr p, int ncs);

        [DllImport("glpk", EntryPoint = "glp_set_row_bnds")]
        private static extern void glp_set_row_bnds(IntPtr p, int i, BoundType type, double lb, double ub);

        [DllImport("glpk", EntryPoint = "glp_set_col_bnds")]
        private static extern void glp_set_col_bnds(IntPtr p, int j, BoundType type, double lb, double ub);

        [DllImport("glpk", EntryPoint = "glp_set_obj_coef")]
        private static extern void glp_set_obj_coef(IntPtr p, int j, double coef);

        [DllImport("glpk", EntryPoint = "glp_load_matrix")]
        private static extern void glp_load_matrix(IntPtr p, int ne, int[] ia, int[] ja, double[] ar);

        [DllImport("glpk", EntryPoint = "glp_set_col_kind")]
        private static extern void glp_set_col_kind(IntPtr p, int j, VarKind kind);

        [DllImport("glpk", EntryPoint = "glp_init_iocp")]
        private static extern void glp_init_iocp([In, Out] ref GlpIocp parm);

        [DllImport("glpk", EntryPoint = "glp_intopt")]
        private static extern int glp_intopt(IntPtr p, [In, Out] ref GlpIocp parm);

        [DllImport("glpk", EntryPoint = "glp_mip_obj_val")]
        private static extern double glp_mip_obj_val(IntPtr p);

        [DllImport("glpk", EntryPoint = "glp_mip_col_val")]
        private static extern double glp_mip_col_val(IntPtr p, int j);
    }
}
