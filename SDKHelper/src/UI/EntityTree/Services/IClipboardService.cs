using System;
using System.Threading.Tasks;

namespace SDKHelper.UI.EntityTree.Services
{
    /// <summary>
    /// Service for clipboard operations with visual feedback.
    /// </summary>
    public interface IClipboardService
    {
        /// <summary>
        /// Copies text to the clipboard and shows visual feedback.
        /// </summary>
        /// <param name="text">The text to copy.</param>
        /// <param name="showFeedback">Action to show feedback (e.g., set observable property).</param>
        /// <param name="hideFeedback">Action to hide feedback (e.g., reset observable property).</param>
        /// <param name="displayDurationMs">Duration to show feedback in milliseconds (default: 2000ms).</param>
        Task CopyToClipboardAsync(string text, Action showFeedback, Action hideFeedback, int displayDurationMs = 2000);
    }
}
