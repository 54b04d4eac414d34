/*
 * Stand-in for Android.Provider, Android.Preferences and Android.Manifest of Mono.Android: the
 * names of intents, columns and permissions, and the default shared preferences.
 */
namespace Android.Provider
{
    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ActionVideoCapture = "android.media.action.VIDEO_CAPTURE";
        public const string ExtraOutput = "output";
    }

    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }

    public static class IOpenableColumns
    {
        public const string DisplayName = "_display_name";
        public const string Size = "_size";
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        /// <summary>The app's default preferences, kept in a JSON file under the data folder.</summary>
        public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context)
        {
            return context.GetSharedPreferences(context.PackageName + "_preferences", Android.Content.FileCreationMode.Private);
        }
    }
}

namespace Android
{
    /// <summary>The framework's own resource ids (android.R), with Android's values.</summary>
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 0x01020002;
        }

        public static class Color
        {
            public const int Transparent = 0x0106000d;
        }

        public static class Attribute
        {
            public const int StateChecked = 0x010100a0;
        }
    }

    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
        }
    }
}
