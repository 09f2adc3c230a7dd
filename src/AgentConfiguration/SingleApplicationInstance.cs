using System.IO;

namespace Citrix.Agent.Tools.AgentConfiguration
{
    /// <summary>
    /// Keeps a lock on a file in the temp folder while this instance runs, so that a second
    /// process finds it taken.
    /// </summary>
    public static class SingleApplicationInstance
    {
        private static FileStream _lockFile;

        public static bool IsFirstInstance()
        {
            var lockFile = new FileStream(Path.Combine(Path.GetTempPath(), "AgentConfigurationConsole.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            try
            {
                lockFile.Lock(0, 1);
            }
            catch (IOException)
            {
                lockFile.Dispose();
                return false;
            }
            _lockFile = lockFile;
            return true;
        }

        public static void ReleaseInstance()
        {
            if (_lockFile != null)
            {
                _lockFile.Unlock(0, 1);
                _lockFile.Dispose();
                _lockFile = null;
            }
        }
    }
}
