/*
 * Keeps the most recently constructed panel in the static field I. Each log method first checks
 * Log.On and returns when logging is off; SetFileInOutDirs has an empty body.
 */
using EvreBex.Utils;
namespace EvreBex.UI {
    internal class UCAdminPanel     {
        public static UCAdminPanel I;
        public UCAdminPanel() {
            I = this;
        }
        public void log_req(string xml) {
            if (!Log.On)
                return;
        }
        public void log_full_req(string xml) {
            if (!Log.On)
                return;
        }

        
        public void log_resp(string xml) {
            if (!Log.On)
                return;
        }

        public void log_global(string txt) {
            if (!Log.On)
                return;
        }
        public void log_clear_last_req() {
            if (!Log.On)
                return;
        }

        public void log_clear_log() {
            if (!Log.On)
                return;
        }
        public void SetFileInOutDirs(string fileIn, string fileOut) {
        }
    }
}
