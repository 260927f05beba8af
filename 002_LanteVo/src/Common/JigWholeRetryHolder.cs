/*
 * Tracks one pending whole-run retry and counts requests. UpdateRetry marks a retry once until
 * Retried clears it, and CanRetry allows it while the count is at most RetryMax. With RetryMax 1,
 * the first request can retry and the second cannot until Finished resets.
 */
namespace LanteVo.Common
{
    public class JigWholeRetryHolder
    {
        private const int RetryMax = 1;

        private bool IsRetry { get; set; }
        private int RetryCount { get; set; }

        public void UpdateRetry()
        {
            if (!IsRetry)
            {
                IsRetry = true;
                ++RetryCount;
            }
        }

        public bool CanRetry()
        {
            if (RetryCount > RetryMax)
            {
                return false;
            }

            return IsRetry;
        }

        public void Retried()
        {
            if (IsRetry)
            {
                JigLogManager.Instance.SetInfoAsync("Executing All Retry. RetryCount : " + RetryCount);
                IsRetry = false;
            }
        }

        public void Finished()
        {
            IsRetry = false;
            RetryCount = 0;
        }
    }
}
