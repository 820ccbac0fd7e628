/*
 * Copies text to the WPF clipboard, shows feedback for displayDurationMs, then hides it; if an
 * exception is thrown, it is tracked and the feedback is hidden.
 */
using System;
using System.Windows;
using System.Threading.Tasks;

namespace SDKHelper.UI.EntityTree.Services
{
    public class ClipboardService : IClipboardService
    {
        public async Task CopyToClipboardAsync(string text, Action showFeedback, Action hideFeedback, int displayDurationMs = 2000)
        {
            try
            {
                Tracker.Instance.TrackEvent("Copy To Clipboard");
                // A null text is copied as an empty string.
                Clipboard.SetText(text ?? string.Empty);
                
                showFeedback?.Invoke();
                await Task.Delay(displayDurationMs);
                hideFeedback?.Invoke();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "Failed to copy to clipboard");
                hideFeedback?.Invoke();
            }
        }
    }
}
