using System;
using System.Diagnostics; // For Debug logging
using System.Runtime.InteropServices;
using System.Windows.Forms; // For Timer

namespace MilaTra
{
    /// <summary>
    /// Tracks user active time based on system activity, ignoring periods of inactivity.
    /// </summary>
    public class ScreenTimeTracker : IDisposable
    {
        /// <summary>
        /// This is a WinForms timer, so ticks run on the thread that owns the message loop, and
        /// only while that loop is pumping.
        /// </summary>
        private readonly Timer _checkTimer;
        private DateTime _sessionStartTime; // Uses UTC

        /// <summary>
        /// Holds finished sessions only. The session in progress is added when
        /// GetTotalScreenTimeMinutes or Dispose is called.
        /// </summary>
        private TimeSpan _totalActiveTime = TimeSpan.Zero;
        private readonly TimeSpan _inactivityThreshold = TimeSpan.FromMinutes(1);
        private bool _isCurrentlyActive = false;
        private bool _isDisposed = false;

        public ScreenTimeTracker(int checkIntervalSeconds = 5, double inactivityThresholdMinutes = 1.0)
        {
            if (checkIntervalSeconds <= 0) throw new ArgumentOutOfRangeException(nameof(checkIntervalSeconds), "Check interval must be positive.");
            if (inactivityThresholdMinutes <= 0) throw new ArgumentOutOfRangeException(nameof(inactivityThresholdMinutes), "Inactivity threshold must be positive.");

            _inactivityThreshold = TimeSpan.FromMinutes(inactivityThresholdMinutes);

            _checkTimer = new Timer();
            // The interval is in milliseconds, so the default of 5 seconds gives 5000.
            _checkTimer.Interval = checkIntervalSeconds * 1000;
            // WinForms Timer.Tick handler is automatically invoked on the UI thread


            _checkTimer.Tick += CheckTimer_Tick;
            _checkTimer.Start();
            // Checks once immediately, so a user who is already active starts a session without
            // waiting one interval.
            CheckActivityState();
        }

        private void CheckTimer_Tick(object sender, EventArgs e)
        {
            if (_isDisposed) return;
            CheckActivityState();
        }

        private void CheckActivityState()
        {
            if (_isDisposed) return;

            try
            {
                uint idleTimeMilliseconds = GetIdleTimeMilliseconds();
                // With the default threshold of 1 minute, an idle time of 60000 ms or more counts
                // as idle.
                bool currentlyIdle = idleTimeMilliseconds >= _inactivityThreshold.TotalMilliseconds;

                if (!currentlyIdle) // User is currently ACTIVE
                {
                    // A session starts only on the change from idle to active. Later active ticks
                    // leave the start time alone.
                    if (!_isCurrentlyActive)
                    {

                        // System just became active (user moved mouse/typed)
                        _sessionStartTime = DateTime.UtcNow; // Start counting UTC session time
                        _isCurrentlyActive = true;
                    }
                    // else: still active, do nothing, session continues
                }
                else // User is currently IDLE (based on threshold)
                {
                    // The session closes on the first idle tick, and the time up to that tick is
                    // counted.
                    if (_isCurrentlyActive)
                    {
                        // System became idle (or timed out) after being active

                        TimeSpan sessionLength = DateTime.UtcNow - _sessionStartTime; // Calculate UTC session length
                        _totalActiveTime += sessionLength;
                        _isCurrentlyActive = false;
                    }
                    // else: still idle, do nothing
                }
            }
            catch (Exception ex)
            {
                // Only log if not disposed, as disposal might interrupt P/Invoke
                if (!_isDisposed)
                {
                    Debug.WriteLine($"Error in ScreenTimeTracker.CheckActivityState: {ex.Message}");
                }
            }
        }

        #region Activity Helpers

        /// <summary>
        /// Measures time since the last input in milliseconds, using the 32-bit tick counter.
        /// </summary>
        private static uint GetIdleTimeMilliseconds()
        {
            LASTINPUTINFO lastInputInfo = new LASTINPUTINFO();
            // cbSize must hold the struct size (8 bytes) before the call.
            lastInputInfo.cbSize = (uint)Marshal.SizeOf(lastInputInfo);
            if (!GetLastInputInfo(ref lastInputInfo))
            {
                // Failed to get last input info (e.g., RDP session weirdness, secure desktop)
                // Don't throw, just indicate failure
                Debug.WriteLine("Warning: GetLastInputInfo failed. Assuming user is active.");
                // Returning 0 makes the caller treat a failed query as activity.
                return 0; // Assume active if call fails
            }

            uint lastInputTicks = lastInputInfo.dwTime;
            uint currentTickCount = GetTickCount(); // Get current system uptime ticks

            // Calculate difference handling potential TickCount wrap-around
            uint idleMilliseconds;
            // The tick count wraps around after uint.MaxValue. For example, last = uint.MaxValue -
            // 10 and current = 5 gives 10 + 5 = 15.
            if (currentTickCount < lastInputTicks)
            {
                // TickCount wrapped around during calculation
                idleMilliseconds = (uint.MaxValue - lastInputTicks) + currentTickCount;
            }
            else
            {
                // Normal case
                idleMilliseconds = currentTickCount - lastInputTicks;
            }
            return idleMilliseconds;
        }

        struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime; // Tick count of the last input event
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the total calculated active screen time in minutes.
        /// </summary>
        /// <returns>Total active time in minutes.</returns>
        public double GetTotalScreenTimeMinutes()
        {

            // If disposed, return the last calculated value without trying to add an ongoing session
            if (_isDisposed) return _totalActiveTime.TotalMinutes;

            TimeSpan totalTime = _totalActiveTime;
            // The ongoing session is added to a copy, so reading the total does not close the
            // session or change the stored sum.
            if (_isCurrentlyActive)
            {
                // Add ongoing session time if active at the moment of calling
                totalTime += (DateTime.UtcNow - _sessionStartTime);
            }
            return totalTime.TotalMinutes;

        }
        #endregion

        // Helper method to stop/save internal state - used by Dispose()
        private void StopTrackingInternal()
        {
            // Stop and unsubscribe from timer first
            try
            {
                if (_checkTimer != null)
                {
                    // The Tick handler is detached before the final session is added, so no tick
                    // can change the state during cleanup.
                    if (_checkTimer.Enabled) // Only stop if it was started/enabled
                    {
                        _checkTimer.Stop();
                    }
                    // Always unsubscribe even if stop fails/not needed, to prevent firing after disposal
                    _checkTimer.Tick -= CheckTimer_Tick;
                }
            }
            catch (Exception ex)
            {
                // Log timer stop/unsubscribe failure but continue cleanup
                Debug.WriteLine($"Ignoring error stopping/unsubscribing timer during shutdown: {ex.Message}");
            }

            // The session in progress is closed here, so the total read after disposal includes
            // it.
            if (_isCurrentlyActive)
            {
                // If active when stopped, finalize the last session
                try
                {
                    TimeSpan lastSessionLength = DateTime.UtcNow - _sessionStartTime; // Use UTC
                    _totalActiveTime += lastSessionLength;
                }
                catch (Exception ex)
                {
                    // Log calculation failure but continue
                    Debug.WriteLine($"Ignoring error calculating final session duration: {ex.Message}");
                }
                finally
                {
                    _isCurrentlyActive = false; // Mark session end
                }
            }
        }

        // --- IDisposable Implementation ---
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing false, when called from the finalizer, the timer and the open session are
        /// left as they are, and the object is only marked disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_isDisposed) return;

            if (disposing)
            {
                // dispose managed state (managed objects).
                StopTrackingInternal(); // Calls timer stop/unsubscribe, saves state
                _checkTimer?.Dispose(); // Dispose timer object itself
            }

            // No unmanaged resources owned directly by this class.
            _isDisposed = true;
            Debug.WriteLine("ScreenTimeTracker disposed.");
        }

        // Finalizer
        ~ScreenTimeTracker()
        {
            Debug.WriteLine("ScreenTimeTracker Finalizer called - Dispose(false) executing.");
            Dispose(false);
        }

        #region P/Invoke declarations
        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll")]
        static extern uint GetTickCount();
        #endregion
    }
}
