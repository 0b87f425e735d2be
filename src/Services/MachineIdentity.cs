/*
 * Supplies the machine fingerprint that CacheService uses for its key and its meta files: a pinned
 * value when one has been set, or else one computed locally and remembered. HardwareChanged
 * reports when a pinned value differs from the computed one.
 */
using System;

namespace Peltaren.Services
{
    public static class MachineIdentity
    {
        private static volatile string _authorized;
        private static volatile string _fresh;

        public static void Pin(string fingerprint)
        {
            // Null or whitespace clears the pin, and other values are trimmed first.
            string v = string.IsNullOrWhiteSpace(fingerprint) ? null : fingerprint.Trim();
            _authorized = v;
        }

        public static void Unpin() { _authorized = null; }

        public static bool IsPinned { get { return !string.IsNullOrEmpty(_authorized); } }

        public static string Current
        {
            get
            {
                string p = _authorized;
                return !string.IsNullOrEmpty(p) ? p : Fresh;
            }
        }

        public static string Fresh
        {
            get
            {
                string f = _fresh;
                // The computed value is cached for the life of the process. An empty result is not
                // kept, so it is generated again on the next read.
                if (string.IsNullOrEmpty(f))
                {
                    f = PeltarenHttpClient.GenerateMachineFingerprint();
                    _fresh = f;
                }
                return f;
            }
        }

        public static bool HardwareChanged
        {
            // Always false when nothing is pinned.
            get { return IsPinned && !string.Equals(_authorized, Fresh, StringComparison.Ordinal); }
        }
    }
}
