/*
 * Stand-in for the Android parts of the ZXing.Net.Mobile packages that the Android head calls:
 * the platform set-up and the hand-over of permission answers. Nothing native needs setting up
 * here, so Init only records that the head did it; the answers are kept per permission.
 */
using System;
using System.Collections.Generic;

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        public static bool IsInitialized { get; private set; }

        public static void Init()
        {
            IsInitialized = true;
        }
    }
}

namespace ZXing.Net.Mobile.Android
{
    public static class PermissionsHandler
    {
        private static readonly Dictionary<string, bool> granted = new Dictionary<string, bool>();

        /// <summary>
        /// Keeps whether each permission was granted; Android's Permission.Granted is 0.
        /// </summary>
        public static void OnRequestPermissionsResult<TPermission>(int requestCode, string[] permissions, TPermission[] grantResults)
            where TPermission : struct, Enum
        {
            lock (granted)
            {
                for (int i = 0; i < permissions.Length && i < grantResults.Length; i++)
                {
                    granted[permissions[i]] = Convert.ToInt64(grantResults[i]) == 0;
                }
            }
        }
    }
}
