// Stand-in for Microsoft's sync runtime (Microsoft.Synchronization; not project code). Each leg of
// a session sends what changed on the source since the last sync (DbSyncProvider.SelectChanges),
// and the destination updates the rows it has, inserts the others and deletes the deleted keys. A
// second leg leaves out the rows that the first wrote, so a row changed on both sides ends as the
// first leg's source has it. It works through the connections and commands it is handed.
using System;
using Microsoft.Synchronization.Data;

namespace Microsoft.Synchronization
{
    public enum SyncDirectionOrder { Upload, Download, UploadAndDownload, DownloadAndUpload }

    public enum SyncProviderPosition { Unknown, Local, Remote }

    public enum SyncOrchestratorState { Ready, Uploading, Downloading, UploadingAndDownloading, DownloadingAndUploading }

    public abstract class SyncProvider
    {
    }

    public class SyncOperationStatistics
    {
        public int UploadChangesApplied { get; internal set; }
        public int UploadChangesFailed { get; internal set; }
        public int DownloadChangesApplied { get; internal set; }
        public int DownloadChangesFailed { get; internal set; }
    }

    public class SyncStagedProgressEventArgs : EventArgs
    {
        internal SyncStagedProgressEventArgs(uint completedWork, uint totalWork)
        {
            CompletedWork = completedWork;
            TotalWork = totalWork;
        }

        public uint CompletedWork { get; }
        public uint TotalWork { get; }
    }

    public class SyncOrchestratorStateChangedEventArgs : EventArgs
    {
        internal SyncOrchestratorStateChangedEventArgs(SyncOrchestratorState newState) { NewState = newState; }

        public SyncOrchestratorState NewState { get; }
    }

    public class SyncOrchestrator
    {
        public SyncProvider LocalProvider { get; set; }
        public SyncProvider RemoteProvider { get; set; }
        public SyncDirectionOrder Direction { get; set; } = SyncDirectionOrder.Upload;

        public event EventHandler<SyncStagedProgressEventArgs> SessionProgress;
        public event EventHandler<SyncOrchestratorStateChangedEventArgs> StateChanged;

        public SyncOperationStatistics Synchronize()
        {
            var local = (DbSyncProvider)LocalProvider;
            var remote = (DbSyncProvider)RemoteProvider;
            var statistics = new SyncOperationStatistics();
            // Each leg is true for an upload (local to remote) and false for a download.
            bool[] legs;
            switch (Direction)
            {
                case SyncDirectionOrder.Upload: legs = new[] { true }; break;
                case SyncDirectionOrder.Download: legs = new[] { false }; break;
                case SyncDirectionOrder.UploadAndDownload: legs = new[] { true, false }; break;
                default: legs = new[] { false, true }; break;
            }

            // The states follow the order of SyncDirectionOrder: Upload gives Uploading, and so on.
            StateChanged?.Invoke(this, new SyncOrchestratorStateChangedEventArgs((SyncOrchestratorState)((int)Direction + 1)));
            try
            {
                local.BeginSession();
                remote.BeginSession();
                uint total = 0, completed = 0;
                foreach (bool upload in legs) total += (uint)(upload ? local : remote).SyncAdapters.Count;
                foreach (bool upload in legs)
                {
                    DbSyncProvider source = upload ? local : remote, destination = upload ? remote : local;
                    foreach (DbSyncAdapter adapter in source.SyncAdapters)
                    {
                        DbSyncAdapter target = destination.Match(adapter);
                        if (target != null)
                        {
                            DbSyncTableProgress progress = destination.ApplyChanges(target, source.SelectChanges(adapter));
                            if (upload)
                            {
                                statistics.UploadChangesApplied += progress.ChangesApplied;
                                statistics.UploadChangesFailed += progress.ChangesFailed;
                            }
                            else
                            {
                                statistics.DownloadChangesApplied += progress.ChangesApplied;
                                statistics.DownloadChangesFailed += progress.ChangesFailed;
                            }
                        }
                        completed++;
                        SessionProgress?.Invoke(this, new SyncStagedProgressEventArgs(completed, total));
                    }
                }
                local.KeepTables();
                remote.KeepTables();
            }
            finally
            {
                local.EndSession();
                remote.EndSession();
                StateChanged?.Invoke(this, new SyncOrchestratorStateChangedEventArgs(SyncOrchestratorState.Ready));
            }
            return statistics;
        }
    }
}
