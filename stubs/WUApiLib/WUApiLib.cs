// Stand-in for the Windows Update Agent COM API (WUApiLib), which exists on Windows only. Only the
// members that the RAS service's OsUpdateManager calls. This machine has no Windows updates: a
// search finds none, and download and installation jobs complete with nothing to do. As with the
// real agent, every job completes on another thread and reports through its callback objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WUApiLib
{
    public enum OperationResultCode
    {
        orcNotStarted = 0,
        orcInProgress = 1,
        orcSucceeded = 2,
        orcSucceededWithErrors = 3,
        orcFailed = 4,
        orcAborted = 5,
    }

    public enum DownloadPriority
    {
        dpLow = 1,
        dpNormal = 2,
        dpHigh = 3,
        dpExtraHigh = 4,
    }

    public interface IUpdateIdentity
    {
        string UpdateID { get; }
    }

    public interface IUpdate
    {
        string Title { get; }
        IUpdateIdentity Identity { get; }
        bool EulaAccepted { get; }
        bool IsDownloaded { get; }
        void AcceptEula();
    }

    public class UpdateCollection : IEnumerable
    {
        private readonly List<IUpdate> _updates = new List<IUpdate>();

        public int Count => _updates.Count;

        public int Add(IUpdate update)
        {
            _updates.Add(update);
            return _updates.Count - 1;
        }

        public IEnumerator GetEnumerator() => _updates.GetEnumerator();
    }

    public interface ISearchJob { object AsyncState { get; } bool IsCompleted { get; } }
    public interface ISearchCompletedCallbackArgs { }
    public interface ISearchCompletedCallback { void Invoke(ISearchJob searchJob, ISearchCompletedCallbackArgs callbackArgs); }

    public interface IDownloadJob { object AsyncState { get; } bool IsCompleted { get; } }
    public interface IDownloadProgress { decimal TotalBytesDownloaded { get; } decimal TotalBytesToDownload { get; } }
    public interface IDownloadProgressChangedCallbackArgs { IDownloadProgress Progress { get; } }
    public interface IDownloadCompletedCallbackArgs { }
    public interface IDownloadProgressChangedCallback { void Invoke(IDownloadJob downloadJob, IDownloadProgressChangedCallbackArgs callbackArgs); }
    public interface IDownloadCompletedCallback { void Invoke(IDownloadJob downloadJob, IDownloadCompletedCallbackArgs callbackArgs); }

    public interface IInstallationJob { object AsyncState { get; } bool IsCompleted { get; } }
    public interface IInstallationProgress { int PercentComplete { get; } }
    public interface IInstallationProgressChangedCallbackArgs { IInstallationProgress Progress { get; } }
    public interface IInstallationCompletedCallbackArgs { }
    public interface IInstallationProgressChangedCallback { void Invoke(IInstallationJob installationJob, IInstallationProgressChangedCallbackArgs callbackArgs); }
    public interface IInstallationCompletedCallback { void Invoke(IInstallationJob installationJob, IInstallationCompletedCallbackArgs callbackArgs); }

    public class UpdateSession
    {
        public UpdateSearcher CreateUpdateSearcher() => new UpdateSearcher();
        public UpdateDownloader CreateUpdateDownloader() => new UpdateDownloader();
        public UpdateInstaller CreateUpdateInstaller() => new UpdateInstaller();
    }

    public class SearchResult
    {
        public OperationResultCode ResultCode { get; internal set; }
        public UpdateCollection Updates { get; internal set; }
    }

    public class UpdateSearcher
    {
        public bool Online { get; set; }

        /// <summary>
        /// Searches on another thread, then calls onCompleted (an ISearchCompletedCallback). No
        /// update is pending here, whatever the criteria.
        /// </summary>
        public ISearchJob BeginSearch(string criteria, object onCompleted, object state)
        {
            if (criteria == null)
                throw new ArgumentNullException(nameof(criteria));
            var job = new Job(state);
            Task.Run(() =>
            {
                job.Complete();
                (onCompleted as ISearchCompletedCallback)?.Invoke(job, job);
            });
            return job;
        }

        public SearchResult EndSearch(ISearchJob searchJob)
        {
            if (!((Job)searchJob).IsCompleted)
                throw new InvalidOperationException("the search job has not completed");
            return new SearchResult { ResultCode = OperationResultCode.orcSucceeded, Updates = new UpdateCollection() };
        }
    }

    public class DownloadResult
    {
        public OperationResultCode ResultCode { get; internal set; }
        public int HResult { get; internal set; }
    }

    public class UpdateDownloader
    {
        public UpdateCollection Updates { get; set; }
        public DownloadPriority Priority { get; set; }
        public bool IsForced { get; set; }

        /// <summary>
        /// Nothing can be downloaded here: the job completes on another thread and EndDownload
        /// reports each given update as not downloaded.
        /// </summary>
        public IDownloadJob BeginDownload(object onProgressChanged, object onCompleted, object state)
        {
            if (Updates == null)
                throw new InvalidOperationException("no updates to download");
            var job = new Job(state);
            Task.Run(() =>
            {
                job.Complete();
                (onCompleted as IDownloadCompletedCallback)?.Invoke(job, job);
            });
            return job;
        }

        public DownloadResult EndDownload(IDownloadJob downloadJob)
        {
            if (!((Job)downloadJob).IsCompleted)
                throw new InvalidOperationException("the download job has not completed");
            return Updates.Count == 0
                ? new DownloadResult { ResultCode = OperationResultCode.orcSucceeded }
                : new DownloadResult { ResultCode = OperationResultCode.orcFailed, HResult = unchecked((int)0x80240024) };
        }
    }

    public class InstallationResult
    {
        public OperationResultCode ResultCode { get; internal set; }
        public int HResult { get; internal set; }
        public bool RebootRequired { get; internal set; }
    }

    public class UpdateInstaller
    {
        public UpdateCollection Updates { get; set; }
        public bool IsForced { get; set; }

        /// <summary>
        /// Nothing can be installed here: the job completes on another thread and EndInstall
        /// reports each given update as not installed.
        /// </summary>
        public IInstallationJob BeginInstall(object onProgressChanged, object onCompleted, object state)
        {
            if (Updates == null)
                throw new InvalidOperationException("no updates to install");
            var job = new Job(state);
            Task.Run(() =>
            {
                job.Complete();
                (onCompleted as IInstallationCompletedCallback)?.Invoke(job, job);
            });
            return job;
        }

        public InstallationResult EndInstall(IInstallationJob installationJob)
        {
            if (!((Job)installationJob).IsCompleted)
                throw new InvalidOperationException("the installation job has not completed");
            return Updates.Count == 0
                ? new InstallationResult { ResultCode = OperationResultCode.orcSucceeded }
                : new InstallationResult { ResultCode = OperationResultCode.orcFailed, HResult = unchecked((int)0x80240024) };
        }
    }

    /// <summary>
    /// One asynchronous job; it is also the (empty) argument passed to its completion callback.
    /// </summary>
    internal class Job : ISearchJob, IDownloadJob, IInstallationJob,
        ISearchCompletedCallbackArgs, IDownloadCompletedCallbackArgs, IInstallationCompletedCallbackArgs
    {
        private volatile bool _completed;

        public Job(object state) { AsyncState = state; }

        public object AsyncState { get; }
        public bool IsCompleted => _completed;

        public void Complete() { _completed = true; }
    }
}
