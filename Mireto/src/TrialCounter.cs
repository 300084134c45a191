using System;
using System.IO;

namespace Mireto.Protector
{
    /// <summary>
    /// Trial state per language category. Uses are recorded in ~/.mireto_trial, one
    /// <c>category=count</c> line each; no file or no line means no uses yet.
    /// </summary>
    public static class TrialCounter
    {
        private const string TrialFileName = ".mireto_trial";
        private const int TrialLimit = 10;

        public static bool IsLicensed() => MiretoCore.IsLicensed;

        /// <summary>
        /// The trial limit less the recorded uses: zero when the trial is used up, negative when
        /// more uses are recorded than the limit.
        /// </summary>
        public static int GetRemainingUses(string category)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string path = Path.Combine(home, TrialFileName);
            if (!File.Exists(path))
                return TrialLimit;

            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Split('=', 2);
                if (parts.Length == 2 && parts[0].Trim() == category
                    && int.TryParse(parts[1].Trim(), out int used))
                    return TrialLimit - used;
            }
            return TrialLimit;
        }
    }
}
