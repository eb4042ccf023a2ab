/*
 * Runs OCR over every document of a process, choosing between two paths. When the whole process
 * has fewer than four pages and only OCR is configured, each page is recognised in turn on one
 * engine, optionally with field zones blanked. Otherwise a dedicated thread splits single-PDF
 * documents into page files, builds an engine pool sized to the page count, and lets worker
 * threads pull pages from a shared image source until all finish. It then merges the split
 * documents back and deletes the page files. Initialize must precede PerformRecog and Deinitialize
 * must follow it, and RunThreads turns the first worker exception into a cancellation and a thrown
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ABBYY.Caching.FREngine.ClientCache;

using FREngine;
using System.Threading;
using CEActRouting;
using System.Drawing;
using CEActRecognition.Engines;
using System.IO;
using ImageMagick;
using CECommon;
using CEActImageCleanup;
using CECommon.Settings;
using CECommon.Structures;
using CECommon.Utils;
using CECommon.Extensions;
using CECommon.Interfaces;

namespace CEActRecognition
{
    public class EnginePoolProcessor : IActivity, IDisposable
    {
     
        /// <summary>
        /// Also reaches every worker through Trace, so Report can be called from several threads at
        /// once.
        /// </summary>
        public IProgress<CECommon.Structures.ProgressMessage> progress;
        private CancellationToken ct;
        private int processId;
        /// <summary>
        /// Created by Initialize and disposed by Deinitialize; shared by all worker threads while
        /// PerformRecog runs.
        /// </summary>
        private EnginesPool enginesPool;
        /// <summary>
        /// Rebuilt on each PerformRecog call from that call's documents.
        /// </summary>
        private EnginePoolImageSource imageSource;
        /// <summary>
        /// Non-null only while RunThreads is in progress; CancelProcessing relies on it being set.
        /// </summary>
        private WorkerThread[] workerThreads;
        private object traceLock;

        /// <summary>
        /// Run after recognition on each document that was split here, unless that document is in
        /// the Error state.
        /// </summary>
        private Action<WorkflowDocument> ActionMerge { get; set; }
        /// <summary>
        /// Invoked on a document whose single media is a PDF; a document left with no media
        /// afterwards is excluded from merging and file cleanup.
        /// </summary>
        private Action<WorkflowDocument> ActionSep { get; set; }

        public EnginePoolProcessor(IProgress<CECommon.Structures.ProgressMessage> progress, int processId, CancellationToken ct,
            Action<WorkflowDocument> actionSep, Action<WorkflowDocument> actionMerge)
        {
            this.progress = progress;
            this.processId = processId;
            this.ct = ct;
            this.ActionSep = actionSep;
            this.ActionMerge = actionMerge;

        }

        /// <summary>
        /// Returns true whenever it finishes; failures surface as exceptions, including those
        /// raised on the batch thread, which are captured there and rethrown after Join.
        /// </summary>
        public bool Execute(IDocumentProcess docProcess, SettingsProfile baseSettings, IFieldPopulator pop)
        {
            // A profile of another type yields null here, and the first settings access below then
            // throws.
            Settings.RecognitionSettings settings = baseSettings as Settings.RecognitionSettings;

            Exception exThread = null;
            // Zone-removal colour; stays 0 when zone removal is off and is passed to the engine
            // either way.
            int removalColor = 0;

            // With only a few pages and plain OCR use single threaded OCR
            if (docProcess.CurrentExportDocuments.Sum(p => p.Media.Count()) < 4 && !settings.OcrSettings.IsDefault && settings.PdfExportSettings.IsDefault
                && settings.ImageCleanupAdvancedSettings.IsDefault && settings.BarcodeSettings.IsDefault)
            {
                // Reached when the total page count is below four and only the OCR settings differ
                // from defaults; e.g. documents with 1 and 2 pages (3) qualify, while 2 and 2 (4)
                // take the pooled path.
                var ocrEngine = new OcrEngineAbbyy(progress, processId, ct);
                foreach (var doc in docProcess.CurrentExportDocuments)
                {
                    List<OcrLine> removalZones = null;
                    // A null or default zone-removal profile leaves removalZones null, so no zones are
                    // blanked for this document.
                    if (settings.ZoneRemovalSettings != null && !settings.ZoneRemovalSettings.IsDefault)
                    {
                        CEActZoneRemoval.Settings.ZoneRemovalSettings zoneRemovalSettings = settings.ZoneRemovalSettings as CEActZoneRemoval.Settings.ZoneRemovalSettings;
                        removalZones = new List<OcrLine>();
                        removalColor = zoneRemovalSettings.AbbyyRemovalColor;

                        // Only fields with at least one extracted alternative can contribute
                        // zones.
                        foreach (IExtractionResult field in doc.ExtractionResults.Results
                            .Where(p => p.Alternatives.Any()))
                        {
                            // A field qualifies if a configured field of the same name, compared
                            // case-insensitively, is flagged IsRemoveZones, or if its own name
                            // starts with wl_ in any letter case.
                            if (zoneRemovalSettings.DocumentFields.FirstOrDefault(p => p.Name.Equals(field.ExtractionField.Name, StringComparison.InvariantCultureIgnoreCase) && p.IsRemoveZones) != null ||
                                field.ExtractionField.Name.ToLower().StartsWith("wl_"))
                            {
                                // Alternatives without a line, or whose line spans 0 to 100 on
                                // both axes, are skipped, so a box covering that whole range is
                                // never blanked.
                                foreach (var alt in field.Alternatives.Where(p => p.Line != null && !(p.Line.Left == 0 && p.Line.Right == 100 && p.Line.Top == 0 && p.Line.Bottom == 100)))
                                {
                                    removalZones.Add(alt.Line);
                                }
                            }
                        }
                    }

                    foreach (var media in doc.Media)
                    {
                        progress.Report(new ProgressMessage("Performing ocr (" + settings.OcrSettings.Name + "): " + Path.GetFileName(media.FileName), processId, ProgressTypes.DebugAndTraining));

                        // Each page is recognised on its own with the OCR settings' region and
                        // this document's zone list; the results are appended to any already on
                        // the media before duplicates are removed.
                        media.OcrResults.AddRange(ocrEngine.PerformRecogZoneRemoval(new List<string>{media.FileName}, settings.OcrSettings as Settings.OcrSettings, (settings.OcrSettings as Settings.OcrSettings).Region, null, docProcess, doc, removalZones, removalColor));

                        //Avoid duplicate OCR results on same doc
                        media.OcrResults = media.OcrResults.Distinct().ToList();
                    }

                }
            }
            else
            {
                //Thread to prevent App Dispose from causing access violation in unmanaged pool shutdown
                Thread t = new Thread(() =>
                {
                    try
                    {


                        // Documents split in this run, kept so that only they are merged back
                        // after recognition.
                        List<WorkflowDocument> splitDocs = new List<WorkflowDocument>();
                        // Page files created by splitting, deleted once merging is done.
                        List<string> paths = new List<string>();
                        var ocrEngine = new OcrEngineAbbyy(progress, processId, ct);

                        //Check if we need to process sep
                        progress.Report(new ProgressMessage("Performing batch processing on all assigned documents", processId, ProgressTypes.DebugAndTraining));

                        // Splitting is skipped entirely when the Abbyy engine settings ask for an
                        // FR document export; missing OCR or engine settings count as not asking.
                        if (((settings.OcrSettings as Settings.OcrSettings)?.OcrEngineSettings as Settings.OcrEngineAbbyySettings)?.IsExportFrDocument != true)
                        {
                            foreach (var doc in docProcess.CurrentExportDocuments)
                            {
                                //Split doc
                                if (doc.Media.Count == 1 && Path.GetExtension(doc.Media[0].FileName).Equals(".pdf", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    // Only a document whose sole media has a .pdf extension, in
                                    // any case, is split; e.g. a document with two TIFF pages
                                    // passes through unchanged.
                                    try
                                    {
                                        //Split doc
                                        ActionSep.Invoke(doc);
                                        //Remove merged doc
                                        if (doc.Media.Count > 0)
                                        {
                                            // Only documents that still have media after splitting
                                            // are merged and cleaned up later.
                                            splitDocs.Add(doc);
                                            paths.AddRange(doc.Media.Select(p => p.FileName));
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed split marks just that document as Error and the
                                        // batch continues with the rest.
                                        doc.DocumentState.State = CECommon.Structures.DocumentState.DocumentStates.Error;
                                        doc.DocumentState.Note = ex.Message;
                                        progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName +
                                                     ". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Error));
                                    }
                                }

                            }
                        }

                        try
                        {
                            // Called after splitting so the pool is sized by pages, not by original
                            // files; e.g. one 6-page PDF counts as 6.
                            Initialize(docProcess.CurrentExportDocuments.Sum(p => p.Media.Count()));
                            // Recognises every current export document, split or not, in one pooled
                            // run.
                            PerformRecog(docProcess.CurrentExportDocuments, settings, docProcess);

                            foreach (var doc in splitDocs)
                            {
                                try
                                {
                                    // A document that went to Error during recognition is not merged.
                                    if (doc.DocumentState.State != CECommon.Structures.DocumentState.DocumentStates.Error)
                                    {
                                        ActionMerge.Invoke(doc);
                                    }
                                }
                                catch(Exception ex)
                                {
                                    // With IgnoreErrorDocuments on, a merge failure marks only that
                                    // document; otherwise it aborts the batch through the outer catch.
                                    if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments)
                                    {
                                        doc.DocumentState.State = CECommon.Structures.DocumentState.DocumentStates.Error;
                                        doc.DocumentState.Note = ex.Message;
                                        progress.Report(new ProgressMessage("Error processing file: " + doc.Media[0].FileName +
                                                    ". File will be ignored from further processing. Message: " + ex.Message, docProcess.ProcessId, ProgressTypes.Error));
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // Deletes every recorded page file that still exists, whether or not its
                            // document merged, and also when the run failed.
                            foreach (var path in paths)
                            {
                                if (File.Exists(path))
                                {
                                    File.Delete(path);
                                }
                            }

                            Deinitialize();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Captured so Execute can rethrow it on the calling thread after Join.
                        exThread = ex;
                    }
                });
                // The batch runs on an MTA thread, and Join blocks Execute until that thread ends.
                t.TrySetApartmentState(ApartmentState.MTA);
                t.Start();
                t.Join();
                if (exThread != null)
                {
                    throw exThread;
                }
            }
            return true;
        }

        /// <summary>
        /// Holds the first worker exception seen by RunThreads; once set, RunThreads' finally
        /// throws a wrapping exception.
        /// </summary>
        private Exception Exception { get; set; }

        public void Initialize(int fileCount)
        {
            try
            {
                progress.Report(new ProgressMessage("Initializing engines pool...", processId, ProgressTypes.Status));
                // Pool size is the smaller of CPU count and page count; e.g. 8 CPUs and 3 pages
                // give 3 engines.
                enginesPool = new EnginesPool(Math.Min(Environment.ProcessorCount, fileCount), AbbyyEngine.GetCustomerProjectId(), 120000)
                {
                    AutoRecycleUsageCount = 100
                };
                // Cleared so Deinitialize does not try to cancel workers before any have run.
                workerThreads = null;
                traceLock = new object();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void Deinitialize()
        {
            try
            {
                // RunThreads clears the workers in its finally, so cancellation here happens only
                // if they are still set.
                if (workerThreads != null)
                {
                progress.Report(new ProgressMessage("Cancelling engines pool...", processId, ProgressTypes.Status));
                CancelProcessing();
                };
                progress.Report(new ProgressMessage("Deinitializing engines pool...", processId, ProgressTypes.Status));
                if (enginesPool != null)
                {
                    // Nulled after disposal so a repeated Deinitialize skips it.
                    enginesPool.Dispose();
                    enginesPool = null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void PerformRecog(List<CECommon.Structures.WorkflowDocument> docs, Settings.RecognitionSettings activitySettings, IDocumentProcess docProcess)
        {
            try
            {
                // The image source flattens all pages of docs into one queue shared by the
                // workers.
                imageSource = new EnginePoolImageSource(docs);
                // Worker count is the smallest of configured threads, CPU count and page count;
                // e.g. 16, 8 and 5 give 5.
                var cnt = RunThreads(Math.Min(Math.Min(activitySettings.ThreadCount, Environment.ProcessorCount), docs.Sum(p => p.Media.Count())), imageSource, activitySettings, docProcess.ISelectedWorkflow.IgnoreErrorDocuments);
                // The advanced and page tallies gathered by the workers are reported to the
                // process once all threads have finished.
                docProcess.UpdateAnonLicense(cnt.iCntAdvanced, cnt.iCntPages);

                // Fails the run when IgnoreErrorDocuments is set and the process has no export
                // documents left.
                if (docProcess.ISelectedWorkflow.IgnoreErrorDocuments && !docProcess.AllExportDocuments.Any())
                {
                    throw new Exception("IgnoreErrorDocuments was enabled but all documents went to error.");
                }

                progress.Report(new ProgressMessage("Finished PerformRecog", processId, ProgressTypes.DebugAndTraining));
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Polls the workers every half second until none report running, then returns the advanced
        /// and page counts accumulated in the image source.
        /// </summary>
        private (int iCntAdvanced, int iCntPages) RunThreads(int numberOfThreads, EnginePoolImageSource imageSource, Settings.RecognitionSettings activitySettings, bool ignoreErrorDocuments)
        {
            this.workerThreads = new WorkerThread[numberOfThreads];
            try
            {
                Dictionary<int, bool> threadsRunning = new Dictionary<int, bool>();

                progress.Report(new ProgressMessage("Running " + numberOfThreads.ToString() + " threads...", processId, ProgressTypes.DebugAndTraining));
                //Create worker threads
                for (int i = 0; i < numberOfThreads; i++)
                {
                    // Each worker gets its index, the shared pool and image source, Trace for
                    // logging, and the error-handling flag.
                    workerThreads[i] = new WorkerThread(i, enginesPool, imageSource,
                        new WorkerThread.TraceHandler(this.Trace), activitySettings, ignoreErrorDocuments);

                    threadsRunning.Add(i, false);
                }

                var lastLog = DateTime.Now;
                bool stillRunning = true;
                while (stillRunning)
                {
                    stillRunning = false;
                    int j = 0;
                    foreach (WorkerThread workerThread in this.workerThreads)
                    {
                        // stillRunning ends true if any worker is running, so the loop exits only
                        // when all have stopped.
                        threadsRunning[j] = workerThread.IsRunning();
                        stillRunning |= threadsRunning[j];
                        j++;

                        // Only the first worker exception is kept, because later ones are ignored
                        // once this.Exception is set.
                        var ex = this.workerThreads.FirstOrDefault(p => p.Exception != null)?.Exception;
                        if (this.Exception == null && ex != null)
                        {
                            this.Exception = ex;
                            //Cancel engine pool processing if there is exception
                            //to avoid hang of the tread which is in state GetAvailableEngine() ;
                            progress.Report(new ProgressMessage("Cancelling engines pool processing...", processId, ProgressTypes.Status));
                            CancelProcessing();
                        }
                    }

                    //while threads are running log at each 60 s
                    if (DateTime.Now.Subtract(lastLog).TotalSeconds > 60)
                    {
                        // Lists the indices of workers still running, e.g. "Threads running: 0,
                        // 2", about once a minute.
                        progress.Report(new ProgressMessage("Threads running: " + string.Join(", ", threadsRunning.Where(p => p.Value).Select(p => p.Key)), processId, ProgressTypes.DebugAndTraining));
                        lastLog = DateTime.Now;    
                    }

                    // Cancellation is checked once per poll, so it is noticed within about half a
                    // second.
                    ct.ThrowIfCancellationRequested();
                    Thread.Sleep(500);
                }
                // The image source's (cntAdv, cntPage) tuple converts positionally to
                // (iCntAdvanced, iCntPages).
                return imageSource.GetLicenseCount();
            }
            catch (OperationCanceledException)
            {
                progress.Report(new ProgressMessage("Cancelling engines pool processing...", processId, ProgressTypes.Status));
                // Workers are stopped before rethrowing, while workerThreads is still set.
                CancelProcessing();
                throw;
            }
            finally
            {
                // Cleared in every case, so a later Deinitialize does not cancel workers again.
                this.workerThreads = null;
                if (this.Exception != null)
                {
                    // Throwing from finally replaces any exception already in flight, including a
                    // cancellation, with this wrapped one.
                    throw new Exception("Error processing enginespool: " + this.Exception.Message);
                }
            }
        }

        /// <summary>
        /// Signals all workers first, then joins each, so they wind down together rather than one
        /// after another; requires workerThreads to be set.
        /// </summary>
        private void CancelProcessing()
        {
            foreach (WorkerThread workerThread in this.workerThreads)
            {
                workerThread.Cancel();
            }
            foreach (WorkerThread workerThread in this.workerThreads)
            {
                workerThread.Join();
            }
        }

        /// <summary>
        /// Called from worker threads through the TraceHandler delegate and reported at debug
        /// level.
        /// </summary>
        private void Trace(String message)
        {
            progress.Report(new ProgressMessage(message, processId, ProgressTypes.DebugAndTraining));
        }

        public void Dispose()
        {
        }
    }
}
