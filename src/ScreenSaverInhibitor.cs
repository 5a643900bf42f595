/*
 * Keeps the display and system awake through the Windows thread execution state, with static flags
 * recording whether the request is active and whether shutdown has begun. Once
 * SetApplicationClosing runs, every later prevent call does nothing, so normal sleep behaviour
 * returns for good.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace PathMaster
{    
    public class ScreenSaverInhibitor
    {
        [Flags]
        public enum ExecutionState : uint
        {
            ES_SYSTEM_REQUIRED  = 0x00000001, // System sleep
            ES_DISPLAY_REQUIRED = 0x00000002,  // Screen saver      
            ES_CONTINUOUS       = 0x80000000, // Until reset
        }

        [DllImport(@"kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern ExecutionState SetThreadExecutionState(ExecutionState esFlags);

        private static bool _isPreventingScreenSaver = false;
        private static bool _isApplicationClosing = false;

        public static void SetApplicationClosing()
        {
            _isApplicationClosing = true;
            // The closing flag is set first, so a prevent call arriving afterwards cannot turn the
            // request back on.
            AllowScreenSaver(); // Make sure we allow normal operation
        }
        public static void PreventScreenSaver()
        {
            // Don't do anything if application is closing
            if (_isApplicationClosing || _isPreventingScreenSaver)
                return;

            try
            {
                SetThreadExecutionState(
                    ExecutionState.ES_SYSTEM_REQUIRED |
                    ExecutionState.ES_DISPLAY_REQUIRED |
                    ExecutionState.ES_CONTINUOUS
                );
                // The flag is set only after the call returns, so a throw leaves it false and a
                // later call tries again.
                _isPreventingScreenSaver = true;
            }
            catch (Exception)
            {
                // Ignore failures - not critical to basic functionality
            }
        }

        public static void AllowScreenSaver()
        {
            if (!_isPreventingScreenSaver)
                return;

            try
            {
                // Passing ES_CONTINUOUS alone clears the system and display flags set by the
                // prevent call.
                SetThreadExecutionState(ExecutionState.ES_CONTINUOUS);
                _isPreventingScreenSaver = false;
            }
            catch (Exception)
            {
                // Ignore failures - not critical to basic functionality
            }
        }
    }
}
