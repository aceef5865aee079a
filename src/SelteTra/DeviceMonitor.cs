/*
 * Polls a caller-supplied status function every 100 ms until it reports the wanted state, the
 * token is cancelled, or an optional timeout passes.
 */
using System;
using System.Threading;

namespace SelteTra
{
    public class DeviceMonitor
    {
        private readonly Func<bool> _getDeviceStatus;
        
        public DeviceMonitor(Func<bool> getDeviceStatus)
        {
            _getDeviceStatus = getDeviceStatus;
        }
        
        // Blocks until the device status changes to waitForConnected value or timeout
        public bool WaitForDeviceChange(bool waitForConnected, CancellationToken cancellationToken, int timeoutMs = -1)
        {
            var startTime = DateTime.UtcNow;
            
            // A timeoutMs of zero or less, such as the default -1, disables the timeout, so only a
            // match or cancellation ends the loop.
            while (!cancellationToken.IsCancellationRequested)
            {
                bool currentStatus = _getDeviceStatus();
                if (currentStatus == waitForConnected)
                    return true;
                
                // Check timeout
                if (timeoutMs > 0 && (DateTime.UtcNow - startTime).TotalMilliseconds >= timeoutMs)
                    return false;
                
                // Small delay to avoid busy-waiting
                Thread.Sleep(100);
            }
            
            // Cancellation returns false just like a timeout, so the result cannot tell the two
            // apart.
            return false;
        }
    }
}
