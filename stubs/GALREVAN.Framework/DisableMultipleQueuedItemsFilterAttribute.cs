// Stand-in for the maker's GALREVAN.Framework (not to be had): a Hangfire job filter written from
// its one caller, TransactionControlImportExport.HandleValidateExcel.
using System.Security.Cryptography;
using System.Text;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;

namespace GALREVAN.Framework.Hangfire
{
    /// <summary>
    /// Refuses to create a job while a job of the same method with the same arguments is still
    /// queued or running; the job's fingerprint is forgotten once it succeeds, fails for good or is
    /// deleted.
    /// </summary>
    public class DisableMultipleQueuedItemsFilterAttribute : JobFilterAttribute, IClientFilter, IApplyStateFilter
    {
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Cancels the creation when the fingerprint is already held, else records it.
        /// </summary>
        public void OnCreating(CreatingContext context)
        {
            string fingerprint = GetFingerprintKey(context.Job);
            using (context.Connection.AcquireDistributedLock(fingerprint + ":lock", LockTimeout))
            {
                if (context.Connection.GetAllEntriesFromHash(fingerprint) != null)
                {
                    context.Canceled = true;
                    return;
                }

                context.Connection.SetRangeInHash(fingerprint, new Dictionary<string, string> { ["CreatedAt"] = DateTime.UtcNow.ToString("o") });
            }
        }

        /// <summary>
        /// Nothing to do once the job is created.
        /// </summary>
        public void OnCreated(CreatedContext context)
        {
        }

        /// <summary>
        /// Forgets the fingerprint when the job has ended.
        /// </summary>
        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            if (context.NewState is SucceededState || context.NewState is FailedState || context.NewState is DeletedState)
            {
                transaction.RemoveHash(GetFingerprintKey(context.BackgroundJob.Job));
            }
        }

        /// <summary>
        /// Nothing to do when a state is left.
        /// </summary>
        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }

        private static string GetFingerprintKey(Job job)
        {
            string signature = job.Type.FullName + "." + job.Method.Name + "(" + string.Join(",", job.Args.Select(SerializationHelper.Serialize)) + ")";
            return "fingerprint:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(signature)));
        }
    }
}
