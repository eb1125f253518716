using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BrivaVio.ExcelLinking
{
    /// <summary>
    /// Helper class for clipboard operations with retry logic
    /// </summary>
    internal static class ClipboardHelper
    {
        /// <summary>
        /// Waits for clipboard to be ready with retry logic
        /// </summary>
        /// <param name="maxWaitMs">Maximum time to wait in milliseconds</param>
        /// <param name="retryIntervalMs">Time between retries in milliseconds</param>
        /// <returns>True if clipboard is ready, false if timeout</returns>
        public static bool WaitForClipboardReady(int maxWaitMs = 300, int retryIntervalMs = 30)
        {
            // With the defaults, 300 / 30 gives 10 checks and about 270 ms of sleep; if maxWaitMs
            // is below the interval the result is 0 and the method returns false without checking.
            int maxRetries = maxWaitMs / retryIntervalMs;

            for (int i = 0; i < maxRetries; i++)
            {
                try
                {
                    // Either a bitmap or an enhanced metafile counts as ready; other clipboard
                    // formats keep the loop waiting.
                    if (Clipboard.ContainsImage() || Clipboard.ContainsData("EnhancedMetafile"))
                    {
                        return true; // Clipboard is ready
                    }
                }
                catch
                {
                    // Clipboard might be temporarily locked, retry
                }

                // The final check skips its sleep, so a timeout returns as soon as the last check
                // fails.
                if (i < maxRetries - 1)
                {
                    Thread.Sleep(retryIntervalMs);
                }
            }

            return false; // Clipboard not ready after max retries
        }

        /// <summary>
        /// Retries a paste operation with an increasing delay between attempts
        /// </summary>
        /// <param name="pasteAction">Action to perform pasting</param>
        /// <param name="maxAttempts">Maximum number of attempts</param>
        /// <returns>The pasted object, or throws if all attempts fail</returns>
        public static T RetryPaste<T>(Func<T> pasteAction, int maxAttempts = 3) where T : class
        {
            Exception lastException = null;
            
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    // Exceptions other than COMException are not caught and propagate on the first
                    // attempt.
                    return pasteAction();
                }
                catch (COMException ex) when (attempt < maxAttempts - 1)
                {
                    // Store exception and retry after delay
                    lastException = ex;
                    // With the default three attempts only two sleeps happen, 50 ms then 100 ms,
                    // before the last try.
                    Thread.Sleep(50 * (attempt + 1)); // 50ms, 100ms, 150ms
                }
            }
            
            // All attempts failed
            throw lastException ?? new Exception("Paste failed after retries");
        }
    }
}
