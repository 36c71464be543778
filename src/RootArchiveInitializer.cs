using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>
/// Backs up the game's root archives: copies each .bhd5/.bdt pair from the game's data directory
/// into the workspace folder when the workspace does not hold both files yet, a chunk per frame,
/// reporting progress. Workspace mounts the archives from there once Complete is called.
/// </summary>
public class RootArchiveInitializer : WorkspaceInitializer
{
    private const int ChunkSize = 8 << 20;
    private static readonly string[] Extensions = { ".bhd5", ".bdt" };

    public override void Run()
    {
        StartCoroutine(CopyRootArchives());
    }

    private IEnumerator CopyRootArchives()
    {
        string workspacePath = UnitySingleton<Workspace>.Instance.WorkspacePath;
        string[] rootArchiveNames = UnitySingleton<Workspace>.Instance.RootArchiveNames;
        Directory.CreateDirectory(workspacePath);

        // Only pairs missing a file are copied; the total counts their bytes.
        long totalBytes = 0, copiedBytes = 0;
        foreach (string rootArchive in rootArchiveNames)
        {
            if (IsMissing(workspacePath, rootArchive))
            {
                foreach (string extension in Extensions)
                    totalBytes += new FileInfo(Path.Combine(Environment.Instance.DarkSoulsDataDir, rootArchive + extension)).Length;
            }
        }

        var buffer = new byte[ChunkSize];
        foreach (string rootArchive in rootArchiveNames)
        {
            if (!IsMissing(workspacePath, rootArchive))
                continue;

            foreach (string extension in Extensions)
            {
                string fileName = rootArchive + extension;
                Debug.Log(string.Format("Backing up {0}", fileName));
                ProgressText = string.Format(Localization.Get("Init_BackingUpFile"), fileName);
                using (var input = File.OpenRead(Path.Combine(Environment.Instance.DarkSoulsDataDir, fileName)))
                using (var output = File.Create(Path.Combine(workspacePath, fileName)))
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        copiedBytes += read;
                        ProgressPercent = string.Format("{0}%", copiedBytes * 100 / totalBytes);
                        yield return null;
                    }
                }
            }
        }

        ProgressPercent = "100%";
        ProgressText = Localization.Get("Feedback_Done");
        Complete();
    }

    private static bool IsMissing(string workspacePath, string rootArchive)
    {
        string path = Path.Combine(workspacePath, rootArchive);
        return !File.Exists(path + ".bhd5") || !File.Exists(path + ".bdt");
    }
}
