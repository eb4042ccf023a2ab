/*
 * Runs recognition in separate CEActRecognitionExe.exe processes and turns their console output
 * into progress reports. Recognize serializes the settings beside the source file, starts a
 * process with the file, settings path, process id, action and page numbers as arguments, and
 * keeps it in processList. Output handlers map prefixed lines to progress messages, and a nonzero
 * exit code cancels every process. WaitAllProcesses polls until all processes have exited, then
 * disposes them and clears the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CECommon.Interfaces;
using System.Threading;
using CEActImageCleanup;
using CECommon.Structures;
using System.Xml.Serialization;
using CECommon;
using System.Diagnostics;
using CECommon.Settings;
using CEActRecognition.Settings;
using CEActZoneRemoval.Settings.ZoneDefinition;

namespace CEActRecognition
{
    public class ProcessInitializer
    {
        /// <summary>
        /// Holds every started process so CancelAllProcesses and WaitAllProcesses can reach it; the
        /// list is cleared only once all of them have exited.
        /// </summary>
        private List<Process> processList = new List<Process>();
        private IProgress<ProgressMessage> progress;
        private int processId;
        private CancellationToken ct;

        public ProcessInitializer(IProgress<ProgressMessage> progress, int processId, CancellationToken ct)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
        }

        /// <summary>
        /// Returns true as soon as the process has started, without waiting for it. The processId
        /// argument goes to the child process, while progress messages use the id given to the
        /// constructor.
        /// </summary>
        public bool Recognize(string srcFile, int iCnt, int processId, BaseRecognitionSettings settings, List<int> iAddedPages)
        {
            settings.LoadProfilesToObject();
            // The action defaults to GetBarcode, and an OcrSettings instance switches it to
            // GetOcr. The settings XML is written only for these two types.
            Actions a = Actions.GetBarcode;

            if (settings is BarcodeSettings)
            {
                CECommon.ObjectXmlSerializer.SerializeObjectToFile((settings as BarcodeSettings), srcFile + ".xml");
                a = Actions.GetBarcode;
            }
            if (settings is OcrSettings)
            {
                CECommon.ObjectXmlSerializer.SerializeObjectToFile((settings as OcrSettings), srcFile + ".xml");
                a = Actions.GetOcr;
            }

            Process p = new Process();

            p.StartInfo.FileName = "CEActRecognitionExe.exe"; 
            p.StartInfo.ArgumentList.Add(srcFile);
            p.StartInfo.ArgumentList.Add(srcFile + ".xml");
            p.StartInfo.ArgumentList.Add(processId.ToString());
            p.StartInfo.ArgumentList.Add(((int)a).ToString());
            // Added page numbers are joined with a pipe, so 2 and 5 become "2|5". The argument is
            // left out when the list is empty, so the child sees either five or six arguments.
            string addedPages = String.Join("|", iAddedPages);
            if (addedPages.Length > 0)
            {
                p.StartInfo.ArgumentList.Add(addedPages);
            }
            p.StartInfo.ArgumentList.Add(iCnt.ToString());

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            p.OutputDataReceived += process_OutputDataReceived;
            p.ErrorDataReceived += process_ErrorDataReceived;
            p.Exited += Process_Exited;

            // The process is registered before Start so a cancellation can kill it, and
            // asynchronous reads begin only after Start, as Process requires.
            processList.Add(p);
            p.Start();

            p.BeginErrorReadLine();
            p.BeginOutputReadLine();

            return true;
        }

        private void Process_Exited(object sender, EventArgs e)
        {
            (sender as Process).OutputDataReceived -= process_OutputDataReceived;
            (sender as Process).ErrorDataReceived -= process_ErrorDataReceived;

            // A failing child kills all the others. The exception is thrown on the thread that
            // raises Exited, not to the caller of Recognize.
            if ((sender as Process).ExitCode != 0)
            {
                this.CancelAllProcesses();
                throw new Exception("An error occurred in an external process");
            }

        }

        private void process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // RESULT: lines are not expected on this channel. Other lines are dispatched by
                // prefix, with the prefix stripped from the message; lines without a known prefix
                // are ignored.
                if (e.Data.StartsWith("RESULT:"))
                {
                    throw new Exception("should not occur");
                }

                if (e.Data.StartsWith("ERR:"))
                {
                    progress.Report(new ProgressMessage(e.Data.Replace("ERR:", ""), new Exception(e.Data.Replace("ERR:", "")), false, processId));
                }
                if (e.Data.StartsWith("BLOCK:"))
                {
                    progress.Report(new ProgressMessage(e.Data.Replace("BLOCK:", ""), processId, ProgressTypes.BlockingError));
                }
                if (e.Data.StartsWith("MSG:"))
                {
                    progress.Report(new ProgressMessage(e.Data.Replace("MSG:", ""), processId));
                }
                if (e.Data.StartsWith("INF:"))
                {
                    progress.Report(new ProgressMessage(e.Data.Replace("INF:", ""), processId, ProgressTypes.Information));
                }
            }
        }

        private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Every non-empty standard error line is reported as an error.
                progress.Report(new ProgressMessage(e.Data, new Exception(e.Data), false, processId));
            }
        }

        internal void CancelAllProcesses()
        {
            foreach (var p in processList)
            {
                try
                {
                    // Exited is detached first so killing a process does not trigger the failure
                    // handling. Kill throws on a process that has already exited, and that
                    // exception is ignored.
                    p.Exited -= Process_Exited;
                    p.Kill();
                }
                catch (Exception)
                {
                    // dont worry
                }
            }
        }

        internal void WaitAllProcesses()
        {
            while (true)
            {
                // Cancellation kills the processes, but the loop keeps polling until each one
                // reports HasExited.
                if (ct.IsCancellationRequested)
                {
                    this.CancelAllProcesses();
                }

                bool allExited = true;
                foreach (var p in processList)
                {
                    if (!p.HasExited)
                    {
                        allExited = false;
                    }
                }
                if (allExited)
                {
                    processList.ForEach(p => p.Dispose());
                    processList.Clear();
                    break;
                }
                // Polls once per second.
                Thread.Sleep(1000);
            }
        }
    }
}
