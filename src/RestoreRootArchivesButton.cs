/*
 * Copies the backed-up root archives, one .bhd5 and one .bdt per name, from the workspace into the
 * game data directory on a BackgroundWorker. Update, on the main thread, mirrors progress into the
 * shared ProgressBar. The two sides communicate through plain fields: the worker's handlers write
 * percent, text, error message and _isWorking, and Update reads them. The run ends when the
 * completion count reaches two per archive, or at the first error. Update then hides the bar and
 * shows any error once.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using com.ootii.Messages;
using ICSharpCode.SharpZipLib.Zip;

public class RestoreRootArchivesButton : MonoBehaviour
{
    /// <summary>
    /// _wasWorking holds the previous frame's _isWorking, so the hide-and-report branch runs only
    /// on the frame after work stops.
    /// </summary>
    bool _wasWorking, _isWorking;
    float _progressPercent, _totalFiles;
    string _progressText;
    /// <summary>
    /// Keys are bare file names, which the progress and completion handlers rebuild with
    /// Path.GetFileName.
    /// </summary>
    Dictionary<string, long> _fileSizes = new Dictionary<string, long>();
    List<string> _finishedFiles = new List<string>();
    string _errorMessage;

    /// <summary>
    /// Sum of the .bdt lengths only, although both file kinds are recorded in _fileSizes.
    /// </summary>
    float _totalBytes;
    string _prevfile;

    public void Update()
    {
        if (_isWorking)
        {
            // _progressPercent is on a 0–100 scale and the bar takes 0–1.
            UnitySingleton<ProgressBar>.Instance.MyProgressBar.value = _progressPercent / 100f;
            UnitySingleton<ProgressBar>.Instance.ProgressLabel.text = _progressText;
        }
        else if (_wasWorking)
        {
            UnitySingleton<ProgressBar>.Instance.Hide();
            if (!string.IsNullOrEmpty(_errorMessage))
                Messages.SendFeedback(_errorMessage);
        }

        _wasWorking = _isWorking;
    }

    internal void RestoreRootArchives()
    {
        // Only one restore may run at a time; a second call while working logs an error and
        // returns.
        if (_isWorking)
        {
            Debug.LogError("RestoreRootArchivesButton is already working!");
            return;
        }

        Debug.Log("Restoring Dark Souls");

        _progressText = Localization.Get("Progress_RestoringDarkSouls");
        UnitySingleton<ProgressBar>.Instance.Show(_progressText);
        _isWorking = _wasWorking = true;
        _errorMessage = null;
        System.ComponentModel.BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += new DoWorkEventHandler(DoWork);
        // Packed in a fixed order that DoWork reads back: workspace path, install directory,
        // archive names.
        worker.RunWorkerAsync(
            new object[] { UnitySingleton<Workspace>.Instance.WorkspacePath,
                           Environment.Instance.DarkSoulsDataDir,
                           UnitySingleton<Workspace>.Instance.RootArchiveNames});
    }

    /// <summary>
    /// Runs on the worker thread: it checks both directories, records file sizes, then starts a
    /// bhd5 copy and a bdt copy per archive. Every failure path goes through ErrorHandler, which
    /// ends the run.
    /// </summary>
    void DoWork(object sender, DoWorkEventArgs e)
    {
        System.ComponentModel.BackgroundWorker worker = sender as BackgroundWorker;
        try
        {
            // These fields persist between runs, so they are reset before sizes and completions
            // are gathered again.
            _finishedFiles.Clear();
            _totalBytes = 0;
            _fileSizes.Clear();

            object[] args = e.Argument as object[];
            string workspacePath = (string)args[0];
            string dsinstallDir = (string)args[1];
            string[] rootArchiveNames = (string[])args[2];

            if (!Directory.Exists(workspacePath))
            {
                // Ends the run with the error, as a failed copy does.
                ErrorHandler(new DirectoryNotFoundException(string.Format("DSMODT Working Directory not found at {0}", workspacePath)));
                return;
            }

            if (!Directory.Exists(dsinstallDir))
            {
                ErrorHandler(new DirectoryNotFoundException(string.Format("Dark Souls Install Directory not found at {0}", dsinstallDir)));
                return;
            }

            // calc total bytes
            foreach (var rootArchive in rootArchiveNames)
            {
                var bhd5_filename = rootArchive + ".bhd5";
                var bhd5_sourceFilepath = Path.Combine(workspacePath, bhd5_filename);
                var bhd5_fileinfo = new FileInfo(bhd5_sourceFilepath);

                _fileSizes[bhd5_filename] = bhd5_fileinfo.Length;


                var bdt_filename = rootArchive + ".bdt";
                var bdt_sourceFilepath = Path.Combine(workspacePath, bdt_filename);
                var bdt_fileinfo = new FileInfo(bdt_sourceFilepath);

                _fileSizes[bdt_filename] = bdt_fileinfo.Length;

                _totalBytes += bdt_fileinfo.Length;
            }


            // copy each root archive over
            _totalFiles = rootArchiveNames.Length * 2; // 2: one for each file
            foreach (var rootArchive in rootArchiveNames)
            {
                var bhd5_filename = rootArchive + ".bhd5";
                var bdt_filename = rootArchive + ".bdt";

                // copy bhd5
                var bhd5_sourceFilepath = Path.Combine(workspacePath, bhd5_filename);
                var bhd5_destFilepath = Path.Combine(dsinstallDir, bhd5_filename);
                XCopy.Copy(bhd5_sourceFilepath, bhd5_destFilepath, true, false, ProgressChangedHandler, CompletedHandler, ErrorHandler);

                // copy bdt
                var bdt_sourceFilepath = Path.Combine(workspacePath, bdt_filename);
                var bdt_destFilepath = Path.Combine(dsinstallDir, bdt_filename);
                XCopy.Copy(bdt_sourceFilepath, bdt_destFilepath, true, true, ProgressChangedHandler, CompletedHandler, ErrorHandler);
            }
        }
        catch (Exception ex)
        {
            if (worker != null)
                ErrorHandler(ex);
        }
    }

    /// <summary>
    /// Turns one file's percent into an overall percent by bytes. Example: total 1000, finished
    /// files 400, current file 200 at 50% gives 400 + 100 = 500, so 50%.
    /// </summary>
    private void ProgressChangedHandler(object sender, ProgressChangedEventArgs e)
    {
        var file = Path.GetFileName(e.UserState as string);
        if (file != _prevfile)
        {
            Debug.Log(string.Format("Restoring {0}", file));
            _prevfile = file;
        }

        long finishedBytes = 0;
        for (int j = 0; j < _finishedFiles.Count; j++)
        {
            finishedBytes += _fileSizes[_finishedFiles[j]];
        }
        // Multiplying before dividing keeps integer precision: 200 * 50 / 100 = 100, whereas 200 *
        // (50 / 100) would give 0.
        finishedBytes += (_fileSizes[file] * e.ProgressPercentage) / 100;

        // Dividing a long by the float _totalBytes gives a fractional ratio, which is scaled and
        // truncated to an int.
        int totalPercent = (int)((finishedBytes / _totalBytes) * 100);

        var message = Localization.Get("Restore_FileRestore");
        string progress = string.Format(message, file);

        _progressPercent = totalPercent;

        // report progress
        _progressText = progress;
    }
    private void CompletedHandler(object sender, EventArgs e)
    {
        // The copier's source file name identifies which file finished.
        var file = Path.GetFileName((sender as XCopy).Source);
        _finishedFiles.Add(file);

        if (_finishedFiles.Count == _totalFiles)
        {
            Finished();
        }
    }

    /// <summary>
    /// Ends the run at once; Finished then sets the bar to 100 with the done text, and Update shows
    /// _errorMessage after hiding the bar.
    /// </summary>
    private void ErrorHandler(Exception ex)
    {
        _progressPercent = 0;

        Debug.LogError(ex.Message);

        _errorMessage = Localization.Get("Feedback_Error_CannotAccessFile");
        Finished();
    }

    private void Finished()
    {
        Debug.Log("Restore Done");
        _progressPercent = 100;
        _progressText = Localization.Get("Feedback_Done");
        // Clearing this flag is what lets Update hide the bar on its next frame.
        _isWorking = false;
    }

}
