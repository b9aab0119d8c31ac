/*
 * Defines the job and error vocabulary shared by resources, downloaders and a bound UI, and
 * IProgressInfo, the view of one resource's job. NullProgressInfo stands for a resource with no
 * job: complete, idle and error free, with actions that do nothing.
 */
namespace Lanrora.Model
{
    /// <summary>
    /// Initial is a Download and Upgrade an Update: one value under two names.
    /// </summary>
    public enum JobType
    {
        None,
        Download,
        Update,
        /// <summary>
        /// Aliases: Initial equals Download (1) and Upgrade equals Update (2), so a switch can't
        /// have cases for both names.
        /// </summary>
        Initial = Download,
        Upgrade = Update
    }

    public enum ProgressErrorType
    {
        None,
        NetworkUnavailable,
        RadeInternal,
        FailedToDeploy,
        NoBestFitPackage
    }

    public static class ProgressErrorTypeExtensions
    {
        public static bool IsError(this ProgressErrorType errorType)
        {
            // Every value but None counts as an error.
            return errorType != ProgressErrorType.None;
        }
    }

    public enum PackageStatus
    {
        None,
        Registered,
        InProgress,
        Available,
        Failed
    }

    public enum RefreshMode
    {
        AppEnum,
        DetectUpgrades
    }

    /// <summary>
    /// A resource's job, as a bound UI and the downloaders see it.
    /// </summary>
    public interface IProgressInfo
    {
        IResource Resource { get; }

        string Rid { get; }

        JobType Job { get; }

        double Percentage { get; }

        double SoFar { get; }

        double JobSize { get; }

        ProgressErrorType ErrorType { get; }

        bool HasError { get; }

        bool Complete { get; }

        bool InProgress { get; }

        void Retry();

        void Cancel();

        void CancelAllErrors();

        void CancelAllErrorsStatusOnly();
    }

    /// <summary>
    /// No job: complete, nothing in progress, no error.
    /// </summary>
    public class NullProgressInfo : IProgressInfo
    {
        public IResource Resource => null;

        public string Rid => null;

        public JobType Job => JobType.None;

        public double Percentage => 0;

        public double SoFar => 0;

        public double JobSize => 0;

        public ProgressErrorType ErrorType => ProgressErrorType.None;

        public bool HasError => false;

        /// <summary>
        /// Complete with nothing in progress, so a loop waiting on InProgress stops at once for it.
        /// </summary>
        public bool Complete => true;

        public bool InProgress => false;

        public void Retry()
        {
        }

        public void Cancel()
        {
        }

        public void CancelAllErrors()
        {
        }

        public void CancelAllErrorsStatusOnly()
        {
        }
    }

    /// <summary>
    /// Adds nothing and behaves exactly as NullProgressInfo.
    /// </summary>
    public class DummyProgressInfo : NullProgressInfo
    {
    }
}
