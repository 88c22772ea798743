// Stand-in for the Android host's Android.OS, Android.Runtime, Android.Content(.PM) and Android.Manifest
// types: only the members that src/ calls, run by the stand-in phone in Host.cs.
using System;
using System.Collections.Generic;
using Android.Host;

namespace Android.Runtime
{
    /// <summary>
    /// Marks a parameter whose value is an Android enum; it changes nothing here.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// The ids in the app's Resource class are final here, so there is nothing to refresh.
        /// </summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string BluetoothConnect = "android.permission.BLUETOOTH_CONNECT";
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        O = 26,
        UpsideDownCake = 34,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// The stand-in phone runs API 34 unless a test sets another level.
            /// </summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.UpsideDownCake;
        }
    }

    public sealed class Bundle : Java.Lang.Object
    {
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    /// <summary>
    /// Every handler here posts to the phone's main looper, the one thread of the app's screens.
    /// </summary>
    public class Handler : Java.Lang.Object
    {
        public bool Post(Action action)
        {
            Phone.Post(action);
            return true;
        }
    }

    public static class Process
    {
        public static int MyPid()
        {
            return Environment.ProcessId;
        }

        /// <summary>
        /// Killing the app's own process ends the phone's run of it.
        /// </summary>
        public static void KillProcess(int pid)
        {
            if (pid == Environment.ProcessId)
            {
                Environment.Exit(0);
            }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    [Flags]
    public enum ForegroundService
    {
        TypeConnectedDevice = 0x10,
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
    }

    public class DialogClickEventArgs : EventArgs
    {
    }

    public class ActivityNotFoundException : Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The app's window on the phone: system services, files, permissions and starting components.
    /// </summary>
    public abstract class Context : Java.Lang.Object
    {
        public const string UsbService = "usb";
        public const string NotificationService = "notification";

        public virtual Context ApplicationContext => Android.App.Application.Context;

        public Java.Lang.Object GetSystemService(string name)
        {
            return Phone.GetSystemService(name);
        }

        /// <summary>
        /// The app's external files folder, which here is the phone's data folder itself.
        /// </summary>
        public Java.IO.File GetExternalFilesDir(string type)
        {
            return new Java.IO.File(type == null ? Phone.DataDir : System.IO.Path.Combine(Phone.DataDir, type));
        }

        public Java.IO.File FilesDir => new Java.IO.File(System.IO.Path.Combine(Phone.DataDir, "files"));

        public Android.Content.PM.Permission CheckSelfPermission(string permission)
        {
            return Phone.IsGranted(permission) ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
        }

        public virtual void StartActivity(Intent intent)
        {
            Phone.StartActivity(this, intent, null, -1);
        }

        public void StartService(Intent intent)
        {
            Phone.StartService(intent);
        }

        public void StartForegroundService(Intent intent)
        {
            Phone.StartService(intent);
        }
    }

    public class Intent : Java.Lang.Object
    {
        internal readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        public string Action { get; set; }

        public Type Component { get; }

        public ActivityFlags Flags { get; private set; }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public string GetStringExtra(string name)
        {
            return extras.TryGetValue(name, out string value) ? value : null;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}
