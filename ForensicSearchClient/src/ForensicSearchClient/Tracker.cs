/*
 * Holds the tracker used for the forensic search client's events and exceptions.
 */
using System.ComponentModel;
using Telvonex.ApplicationTracking;

namespace ForensicSearchClient
{
    [Localizable(false)]
    internal class Tracker
    {
        public static ITracker Instance { get; private set; } = TrackerFactory.Instance;
    }
}
