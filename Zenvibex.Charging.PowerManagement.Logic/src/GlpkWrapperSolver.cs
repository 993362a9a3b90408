/*
 * Solves the base class's problem by streaming it in binary to a separate glpk-wrapper process
 * over standard input and reading the answer from its standard output. The constructor starts the
 * process once. Each SolveLp call writes command word 1, a header of counts, then the matrix
 * entries, binary columns, objective coefficients and row bounds in that order, and blocks until
 * the objective and NCols column values come back. Dispose sends command word 0 and waits for the
 * process to exit.
 */
namespace Zenvibex.Charging.PowerManagement.Logic
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;

    internal class GlpkWrapperSolver : Solver
    {
        /// <summary>
        /// Scratch buffer for one 8-byte double, reused by every ReadDouble call, so reads must not
        /// run concurrently.
        /// </summary>
        private readonly byte[] _numberBuffer = new byte[8];

        private Process? _process = new();

        public GlpkWrapperSolver()
        {
            _process.StartInfo.CreateNoWindow = true;
            _process.StartInfo.UseShellExecute = false;
            _process.StartInfo.RedirectStandardInput = true;
            _process.StartInfo.RedirectStandardOutput = true;
            _process.StartInfo.FileName = "glpk-wrapper";
            _process.Start();
        }

        #region IDisposable Members

        protected override void Dispose(bool disposing)
        {
            if (_process == null)
            {
                return;
            }

            Write(_process.StandardInput.BaseStream, 0);
            _process.StandardInput.BaseStream.Flush();
            _process.WaitForExit();
            _process = null;
        }

        #endregion

        protected override Solution SolveLp()
        {
            Stream stream = _process.StandardInput.BaseStream;
            Write(stream, 1);
            Write(stream, NRows);
            Write(stream, NCols);
            Write(stream, Fields.Count);
            Write(stream, BinCols.Count);
            Write(stream, ObjCoefs.Count);
            Write(stream, RowBounds.Count);
            // The header order is fixed: command, NRows, NCols, the four list counts, then the
            // constant 5. The bodies that follow use the same list order.
            Write(stream, 5);

            // Indices are sent zero-based as stored; no one-based shift happens on this side.
            foreach (Field f in Fields)
            {
                Write(stream, f.RowIndex);
                Write(stream, f.ColIndex);
                Write(stream, f.Value);
            }

            foreach (int c in BinCols)
            {
                Write(stream, c);
            }

            foreach (Field f in ObjCoefs)
            {
                Write(stream, f.ColIndex);
                Write(stream, f.Value);
            }

            foreach (Field f in RowBounds)
            {
                Write(stream, f.RowIndex);
                Write(stream, f.Value);
            }

            // Flushing pushes the whole problem through the pipe before the call blocks on the
            // reply.
            stream.Flush();

            stream = _process.StandardOutput.BaseStream;
            Solution result = new Solution
            {
                Objective = ReadDouble(stream), Columns = new double[NCols]
            };

            for (int c = 0; c < NCols; ++c)
            {
                result.Columns[c] = ReadDouble(stream);
            }

            return result;
        }

        /// <summary>
        /// Both writers use BitConverter, so values go out in this machine's byte order: 4 bytes
        /// per int and 8 per double.
        /// </summary>
        private static void Write(Stream stream, int value)
        {
            byte[] raw = BitConverter.GetBytes(value);
            stream.Write(raw, 0, sizeof(int));
        }

        private static void Write(Stream stream, double value)
        {
            byte[] raw = BitConverter.GetBytes(value);
            stream.Write(raw, 0, sizeof(double));
        }

        private double ReadDouble(Stream stream)
        {
            // Keeps reading until all 8 bytes arrive; a short read from the pipe would otherwise
            // misalign every later value.
            int read = 0;
            while (read < 8)
            {
                int n = stream.Read(_numberBuffer, read, 8 - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }

                read += n;
            }
            return BitConverter.ToDouble(_numberBuffer, 0);
        }
    }
}
