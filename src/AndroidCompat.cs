/*
 * Wraps Android version checks so that callers need no SDK branching. It picks storage paths and
 * PendingIntent flags, chooses how to start the API service, and asks for the runtime permissions
 * that the device's SDK level requires.
 */
using Android.App;
using Android.Content;
using Android.OS;
using System.Collections.Generic;
using System.IO;

namespace SelsaRo
{
    internal static class AndroidCompat
    {
        internal const int RequestCodeRuntimePermissions = 100;

        public static string GetAppDataDirectory(Context context)
        {
            // Prefers app-specific external storage and falls back to internal files. The fixed
            // path is used only when both are null, for example when context is null.
            var root = context?.GetExternalFilesDir(null) ?? context?.FilesDir;
            return root?.AbsolutePath ?? "/data/data/com.NortaRen.Pay_Ing/files";
        }

        public static string GetLogsDirectory(Context context)
        {
            return Path.Combine(GetAppDataDirectory(context), "nortaRen-log");
        }

        /// <summary>
        /// From SDK 31 every PendingIntent must state Mutable or Immutable, and the result then
        /// carries no UpdateCurrent. Older versions get UpdateCurrent alone.
        /// </summary>
        public static PendingIntentFlags GetPendingIntentFlags(bool mutable = false)
        {
            if ((int)Build.VERSION.SdkInt >= 31)
                return mutable ? PendingIntentFlags.Mutable : PendingIntentFlags.Immutable;

            return PendingIntentFlags.UpdateCurrent;
        }

        public static PendingIntent GetActivityPendingIntent(Context context, int requestCode, Intent intent)
        {
            return PendingIntent.GetActivity(context, requestCode, intent, GetPendingIntentFlags());
        }

        public static PendingIntent GetBroadcastPendingIntent(Context context, int requestCode, Intent intent)
        {
            // Broadcast intents are made mutable on SDK 31 and later. Activity intents stay
            // immutable.
            return PendingIntent.GetBroadcast(context, requestCode, intent, GetPendingIntentFlags(mutable: true));
        }

        public static void StartApiService(Context context)
        {
            Intent intent = new Intent(context, typeof(APIService));
            // From SDK 26 a background start must go through StartForegroundService. Below that, a
            // plain StartService is used.
            if ((int)Build.VERSION.SdkInt >= 26)
                context.StartForegroundService(intent);
            else
                context.StartService(intent);
        }

        public static void RequestRequiredPermissions(Android.App.Activity activity)
        {
            // Below SDK 23, permissions are granted at install, so nothing is requested.
            if ((int)Build.VERSION.SdkInt < 23)
                return;

            List<string> required = new List<string>();

            if ((int)Build.VERSION.SdkInt >= 31)
            {
                if (activity.CheckSelfPermission("android.permission.BLUETOOTH_CONNECT") != Android.Content.PM.Permission.Granted)
                    required.Add("android.permission.BLUETOOTH_CONNECT");
            }

            if ((int)Build.VERSION.SdkInt >= 33)
            {
                if (activity.CheckSelfPermission("android.permission.POST_NOTIFICATIONS") != Android.Content.PM.Permission.Granted)
                    required.Add("android.permission.POST_NOTIFICATIONS");
            }

            // Only missing permissions are asked for, in a single dialog. The results come back to
            // the activity with request code 100.
            if (required.Count > 0)
                activity.RequestPermissions(required.ToArray(), RequestCodeRuntimePermissions);
        }
    }
}
