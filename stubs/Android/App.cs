// Stand-in for the Android host's Android.App and AndroidX types: component attributes, activities,
// services, pending intents, notifications and alerts, with only the members that src/ calls. The
// lifecycle itself is run by the stand-in phone in Host.cs.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Host;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool DirectBootAware { get; set; }
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public bool DirectBootAware { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Mutable = 0x2000000,
        Immutable = 0x4000000,
        UpdateCurrent = 0x8000000,
    }

    public enum NotificationImportance
    {
        Default = 3,
    }

    public class Application : Context
    {
        /// <summary>
        /// The app's process-wide context, set by the phone when it starts the app.
        /// </summary>
        public static Context Context { get; internal set; }

        public override Context ApplicationContext => this;
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            // Context, request code and intent are ignored and each call makes a new pending
            // intent. Android keeps the intent and may hand back an existing pending intent that
            // matches.
            return Create(flags);
        }

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return Create(flags);
        }

        /// <summary>
        /// From API 31 a pending intent must say whether it is mutable, or Android refuses it.
        /// </summary>
        static PendingIntent Create(PendingIntentFlags flags)
        {
            // This tests the phone's version, while Android tests the SDK that the app targets.
            if ((int)Build.VERSION.SdkInt >= 31 && (flags & (PendingIntentFlags.Mutable | PendingIntentFlags.Immutable)) == 0)
            {
                throw new ArgumentException("Targeting S+ requires FLAG_IMMUTABLE or FLAG_MUTABLE when creating a PendingIntent.");
            }
            return new PendingIntent();
        }
    }

    public class Notification : Java.Lang.Object
    {
        internal string Title;
        internal string Text;
        internal int SmallIcon;
        internal string ChannelId;
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            // Name and importance are dropped and only the id is kept, while Android keeps all
            // three on the channel.
            Id = id;
        }

        public string Id { get; }

        public string Description { get; set; }
    }

    public class NotificationManager : Java.Lang.Object
    {
        internal readonly HashSet<string> Channels = new HashSet<string>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            Channels.Add(channel.Id);
        }
    }

    public abstract class Service : Context
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            // The notification id is ignored here, while Android posts the notification under it.
            Phone.StartForeground(notification, null);
        }

        public void StartForeground(int id, Notification notification, Android.Content.PM.ForegroundService type)
        {
            Phone.StartForeground(notification, type);
        }

        public void StopSelf()
        {
            Phone.StopService(this);
        }
    }

    /// <summary>
    /// One screen of the app; the phone calls its lifecycle methods on the main thread.
    /// </summary>
    public class Activity : Context
    {
        internal View Content;
        internal Activity Caller;
        internal int RequestCode = -1;
        internal Result ResultCode = Result.Canceled;
        internal Intent ResultData;
        internal bool Finishing;
        internal bool Shown;

        public Intent Intent { get; set; }

        public MenuInflater MenuInflater => new MenuInflater();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnRestart()
        {
        }

        protected virtual void OnUserLeaveHint()
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Android.Content.PM.Permission[] grantResults)
        {
        }

        internal void Create()
        {
            OnCreate(null);
        }

        internal void Resume(bool restarted)
        {
            if (restarted)
            {
                OnRestart();
            }
            OnResume();
        }

        internal void LeaveHint()
        {
            OnUserLeaveHint();
        }

        internal void ActivityResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
        }

        public void SetContentView(int layoutResID)
        {
            Content = Phone.Inflate(layoutResID, this);
            Phone.ScreenChanged(this);
        }

        public View FindViewById(int id)
        {
            return Content?.Find(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Phone.StartActivity(this, intent, this, requestCode);
        }

        public void SetResult(Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish()
        {
            Phone.Finish(this);
        }

        /// <summary>
        /// Finishes this screen and every screen below it in the task.
        /// </summary>
        public void FinishAffinity()
        {
            Phone.FinishAll();
        }

        public void RunOnUiThread(Action action)
        {
            if (Phone.IsMainThread)
            {
                action();
            }
            else
            {
                Phone.Post(action);
            }
        }

        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Phone.RequestPermissions(this, permissions, requestCode);
        }
    }

    /// <summary>
    /// A screen that shows one list; its list view is its whole content.
    /// </summary>
    public class ListActivity : Activity
    {
        ListView list;

        public ListView ListView
        {
            get
            {
                if (list == null)
                {
                    list = new ListView(this);
                    Content = list;
                }
                return list;
            }
        }

        public IListAdapter ListAdapter
        {
            get { return ListView.Adapter; }
            set { ListView.Adapter = value; }
        }
    }

    public class AlertDialog : Java.Lang.Object
    {
        string title;
        readonly List<string> buttons = new List<string>();

        public void Show()
        {
            Phone.Show("alert: " + title + (buttons.Count > 0 ? " [" + string.Join("] [", buttons) + "]" : ""));
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context)
            {
            }

            public Builder SetTitle(string title)
            {
                dialog.title = title;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                // The click handler is dropped, so a button here never calls back. On Android it
                // is called when the button is tapped.
                dialog.buttons.Add(text);
                return this;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : Android.App.Activity
    {
    }
}

namespace AndroidX.Core.App
{
    public static class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Android.App.Notification notification = new Android.App.Notification();

            public Builder(Context context)
            {
            }

            public Builder SetContentTitle(string title)
            {
                notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                notification.SmallIcon = icon;
                return this;
            }

            public Builder SetContentIntent(Android.App.PendingIntent intent)
            {
                // The intent is ignored, so tapping the notification never opens anything, unlike
                // Android.
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                // The flag is ignored here, while Android uses it to keep the notification from
                // being swiped away.
                return this;
            }

            public Builder SetChannelId(string channelId)
            {
                notification.ChannelId = channelId;
                return this;
            }

            public Android.App.Notification Build()
            {
                return notification;
            }
        }
    }
}
