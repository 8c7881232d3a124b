// Stand-in for STATCONNECTORSRVLib, the Windows-only R (D)COM connector: it drives a real R
// process ("R --vanilla --slave" from the PATH) through its stdin and stdout. Only the members
// that MLearning calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;

namespace STATCONNECTORSRVLib
{
    public class StatConnector
    {
        private Process m_process;
        private readonly List<string> m_out = new List<string>();
        private readonly StringBuilder m_err = new StringBuilder();
        private bool m_outClosed;
        private readonly string m_token = Guid.NewGuid().ToString("N");

        /// <summary>Starts R; the server name is not used.</summary>
        public void Init(string serverName)
        {
            ProcessStartInfo psi = new ProcessStartInfo("R", "--vanilla --slave");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardInputEncoding = new UTF8Encoding(false);
            m_process = Process.Start(psi);
            m_process.OutputDataReceived += (sender, e) =>
            {
                lock (m_out)
                {
                    if (e.Data == null)
                        m_outClosed = true;
                    else
                        m_out.Add(e.Data);
                    Monitor.PulseAll(m_out);
                }
            };
            m_process.ErrorDataReceived += (sender, e) =>
            {
                if (e.Data != null)
                    lock (m_err) m_err.AppendLine(e.Data);
            };
            m_process.BeginOutputReadLine();
            m_process.BeginErrorReadLine();
        }

        /// <summary>Evaluates expr in R's global environment; an R error throws with R's message.</summary>
        public void EvaluateNoReturn(string expr)
        {
            run(expr);
        }

        /// <summary>A numeric R variable: a boxed double for length 1, otherwise a double[].</summary>
        public object GetSymbol(string name)
        {
            string valMark = "<VAL" + m_token + ">";
            string output = run("cat(\"" + valMark + "\", paste(sprintf('%.17g', as.numeric(" + name + ")), collapse = ' '), \"\\n\")");
            int at = output.LastIndexOf(valMark, StringComparison.Ordinal);
            string[] parts = output.Substring(at + valMark.Length).Split(new char[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            double[] vals = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                vals[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
            if (vals.Length == 1)
                return vals[0];
            return vals;
        }

        public void Close()
        {
            if (m_process == null)
                return;
            try
            {
                m_process.StandardInput.WriteLine("q(save = \"no\")");
                m_process.StandardInput.Close();
            }
            catch (Exception)
            {
                // R has already ended.
            }
            if (!m_process.WaitForExit(10000))
                m_process.Kill();
            m_process.Dispose();
            m_process = null;
        }

        private static string escape(string s)
        {
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        /// <summary>Sends one wrapped expression and returns the text R printed before the end marker.</summary>
        private string run(string expr)
        {
            if (m_process == null)
                throw new InvalidOperationException("R is not started: call Init first");
            string errMark = "<ERR" + m_token + ">";
            string endMark = "<END" + m_token + ">";
            string wrapped = "local({ok <- tryCatch({v <- withVisible(eval(parse(text = \"" + escape(expr) +
                "\"), envir = globalenv())); if (v$visible) print(v$value); TRUE}, error = function(e) {cat(\"" +
                errMark + "\", conditionMessage(e), \"\\n\"); FALSE}); cat(\"" + endMark +
                "\", if (ok) \"OK\" else \"FAIL\", \"\\n\"); flush(stdout())})";
            StringBuilder output = new StringBuilder();
            lock (m_out)
            {
                m_out.Clear();
                m_process.StandardInput.WriteLine(wrapped);
                m_process.StandardInput.Flush();
                while (true)
                {
                    while (m_out.Count == 0)
                    {
                        if (m_outClosed)
                            throw new Exception("R ended while evaluating: " + expr + "\n" + stderrText());
                        Monitor.Wait(m_out);
                    }
                    string line = m_out[0];
                    m_out.RemoveAt(0);
                    int end = line.IndexOf(endMark, StringComparison.Ordinal);
                    if (end < 0)
                    {
                        output.AppendLine(line);
                        continue;
                    }
                    output.Append(line.Substring(0, end));
                    if (line.Substring(end + endMark.Length).Trim() == "OK")
                        return output.ToString();
                    string text = output.ToString();
                    int err = text.IndexOf(errMark, StringComparison.Ordinal);
                    string message = err < 0 ? text : text.Substring(err + errMark.Length).Trim();
                    throw new Exception("Error in R evaluating '" + expr + "': " + message);
                }
            }
        }

        private string stderrText()
        {
            lock (m_err) return m_err.ToString();
        }
    }

    public class StatConnectorClass : StatConnector
    {
    }
}
