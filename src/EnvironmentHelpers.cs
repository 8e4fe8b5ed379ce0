using System;
using System.IO;

namespace Seer.MobileBridge.FirebaseCloudMessagingAdapter
{
    public static class EnvironmentHelpers
    {
        /// <summary>
        /// The bridge's folder under the user's application data folder, created when missing.
        /// </summary>
        public static string ApplicationDataFolderPath =>
            Directory.CreateDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Seer.MobileBridge")).FullName;
    }
}
