using System;

namespace BrabeVik
{
    /// <summary>
    /// Switches for the screenshot automation (BRABEVIK_DIALOG_SHOT_DIR, BRABEVIK_BLOCKSHOT_*):
    /// read from the environment, null or empty when unset, so normal runs ignore them.
    /// </summary>
    public static class ZTestHooks
    {
        public static string Get(string key) =>
            string.IsNullOrEmpty(key) ? null : Environment.GetEnvironmentVariable(key);
    }
}
