namespace Lanrora.Streaming
{
    using Lanrora.Model;

    /// <summary>
    /// The aggregate of the jobs noted between StartBatchUpdate and EndBatchUpdate, published at
    /// EndBatchUpdate so that a UI can bind the state's GlobalProgress.
    /// </summary>
    public class OverallRadeProgress : ObservableBase
    {
        private int batchInProgress;
        private int batchInError;
        private double batchSoFar;
        private double batchJobSize;

        public int JobsInProgress { get; private set; }

        public int JobsInError { get; private set; }

        /// <summary>
        /// The percentage over the SoFar and JobSize of the jobs noted; 0 when they have no size.
        /// </summary>
        public double Percentage { get; private set; }

        public void StartBatchUpdate()
        {
            batchInProgress = 0;
            batchInError = 0;
            batchSoFar = 0;
            batchJobSize = 0;
        }

        public void NoteJob(IProgressInfo job)
        {
            if (job.InProgress)
            {
                batchInProgress++;
            }
            if (job.HasError)
            {
                batchInError++;
            }
            batchSoFar += job.SoFar;
            batchJobSize += job.JobSize;
        }

        public void EndBatchUpdate()
        {
            double percentage = batchJobSize > 0 ? 100 * batchSoFar / batchJobSize : 0;
            if (JobsInProgress != batchInProgress)
            {
                JobsInProgress = batchInProgress;
                NotifyPropertyChanged("JobsInProgress");
            }
            if (JobsInError != batchInError)
            {
                JobsInError = batchInError;
                NotifyPropertyChanged("JobsInError");
            }
            if (Percentage != percentage)
            {
                Percentage = percentage;
                NotifyPropertyChanged("Percentage");
            }
        }
    }
}
