// Stand-in for the phone itself, the part of Android that runs an app: one main thread with a queue,
// the components that the app declares, the activity back stack and the service lifecycle, the app's
// resources (layouts, menus, strings, styles, drawables) and manifest, permissions, and what the
// phone shows: screens, toasts, alerts and notifications, each printed as a line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Host
{
    public static class Phone
    {
        static readonly XNamespace A = "http://schemas.android.com/apk/res/android";

        /// <summary>
        /// Permissions that a person must allow while the app runs; the others declared in the
        /// manifest are granted at install.
        /// </summary>
        static readonly string[] Runtime = { "android.permission.BLUETOOTH_CONNECT", "android.permission.POST_NOTIFICATIONS" };

        static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        static readonly Thread mainThread;
        static int pending;
        static readonly List<string> lines = new List<string>();
        static readonly List<Activity> stack = new List<Activity>();
        static readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        static readonly HashSet<string> declared = new HashSet<string>();
        static readonly HashSet<string> granted = new HashSet<string>();
        static readonly Dictionary<int, (string Type, string Name)> resourceNames = new Dictionary<int, (string, string)>();
        static NotificationManager notifications;
        static int startId;

        static Phone()
        {
            mainThread = new Thread(Loop) { IsBackground = true, Name = "main" };
            mainThread.Start();
        }

        /// <summary>
        /// Every line that the phone shows, as it shows it.
        /// </summary>
        public static event Action<string> Shown;

        public static Assembly App { get; private set; }

        public static string DataDir { get; private set; }

        public static bool IsMainThread => Thread.CurrentThread == mainThread;

        /// <summary>
        /// The lines shown since the app was started.
        /// </summary>
        public static string[] Lines
        {
            get
            {
                lock (lines)
                {
                    return lines.ToArray();
                }
            }
        }

        /// <summary>
        /// Installs and starts the app: reads its manifest and resources, grants the permissions
        /// that need no person's word, and makes its application context. Nothing of the app runs
        /// yet; Launch or Boot does that.
        /// </summary>
        public static void Start(Assembly app, string dataDir)
        {
            Idle();
            App = app;
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
            Run(() =>
            {
                stack.Clear();
                services.Clear();
                lock (lines)
                {
                    lines.Clear();
                }
                Build.VERSION.SdkInt = BuildVersionCodes.UpsideDownCake;
                notifications = new NotificationManager();
                Devices.Set(Array.Empty<string>());
                declared.Clear();
                granted.Clear();
                foreach (XElement permission in Manifest().Descendants("uses-permission"))
                {
                    declared.Add((string)permission.Attribute(A + "name"));
                }
                granted.UnionWith(declared.Except(Runtime));
                resourceNames.Clear();
                Type resource = app.GetTypes().First(t => t.Name == "Resource" && t.DeclaringType == null);
                foreach (Type kind in resource.GetNestedTypes())
                {
                    foreach (FieldInfo field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral && f.FieldType == typeof(int)))
                    {
                        resourceNames[(int)field.GetRawConstantValue()] = (kind.Name.ToLowerInvariant(), field.Name);
                    }
                }
                Application.Context = new Application();
            });
        }

        /// <summary>
        /// What a person's tap on the app's icon does: starts the activity marked MainLauncher.
        /// </summary>
        public static void Launch()
        {
            Type main = App.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            Run(() => StartActivity(Application.Context, new Intent(Application.Context, main).AddFlags(ActivityFlags.NewTask), null, -1));
        }

        /// <summary>
        /// Sends BOOT_COMPLETED to the receivers that the app declares for it, as a phone does once it
        /// has started; the app must hold RECEIVE_BOOT_COMPLETED.
        /// </summary>
        public static void Boot()
        {
            const string action = "android.intent.action.BOOT_COMPLETED";
            if (!declared.Contains("android.permission.RECEIVE_BOOT_COMPLETED"))
            {
                return;
            }
            foreach (Type type in App.GetTypes().Where(t => t.GetCustomAttribute<BroadcastReceiverAttribute>() is { Enabled: true }
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(action))))
            {
                Post(() => ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(Application.Context, new Intent(action)));
            }
        }

        #region Main thread
        static void Loop()
        {
            foreach (Action action in queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    // The loop keeps running after this line. On Android an uncaught exception on
                    // the main thread ends the app's process.
                    Show("FATAL EXCEPTION: main: " + ex);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }
        }

        public static void Post(Action action)
        {
            Interlocked.Increment(ref pending);
            queue.Add(action);
        }

        public static void PostDelayed(Action action, int millis)
        {
            Task.Delay(millis).ContinueWith(_ => Post(action));
        }

        /// <summary>
        /// Runs the action on the main thread after what is queued there, and waits for it.
        /// </summary>
        public static void Run(Action action)
        {
            if (IsMainThread)
            {
                action();
                return;
            }
            using ManualResetEventSlim done = new ManualResetEventSlim();
            Post(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
        }

        /// <summary>
        /// Waits until the main thread has nothing left to do, or the time is up.
        /// </summary>
        public static void Idle(int timeoutMillis = 5000)
        {
            SpinWait.SpinUntil(() => Volatile.Read(ref pending) == 0, timeoutMillis);
        }
        #endregion

        #region Typed commands
        public static void Tap(string id)
        {
            Run(() => WithView<View>(id, v => v.PerformClick()));
        }

        public static void Type(string id, string text)
        {
            Run(() => WithView<TextView>(id, v => v.Text = text));
        }

        public static void Pick(int row)
        {
            Run(() =>
            {
                if (!(Top?.Content is ListView list) || !list.PerformItemClick(row))
                {
                    Show("no row " + row);
                }
            });
        }

        public static void Back()
        {
            Run(() => Top?.OnBackPressed());
        }

        public static void Home()
        {
            // Only OnUserLeaveHint runs. Android also pauses and stops the activity when the
            // person goes home.
            Run(() => Top?.LeaveHint());
        }

        public static void Menu()
        {
            Run(() =>
            {
                OptionsMenu menu = new OptionsMenu();
                if (Top != null && Top.OnCreateOptionsMenu(menu))
                {
                    Show("menu: " + (menu.Items.Count == 0 ? "(empty)" : string.Join(", ", menu.Items)));
                }
            });
        }

        sealed class OptionsMenu : IMenu
        {
            internal readonly List<string> Items = new List<string>();

            public void Add(string title)
            {
                Items.Add(title);
            }
        }

        static Activity Top => stack.LastOrDefault();

        static void WithView<T>(string id, Action<T> act) where T : View
        {
            if (Find(Top?.Content, id) is T view)
            {
                act(view);
            }
            else
            {
                Show("no view " + id);
            }
        }

        static View Find(View view, string idName)
        {
            if (view == null || view.IdName == idName)
            {
                return view;
            }
            return view.Children.Select(c => Find(c, idName)).FirstOrDefault(v => v != null);
        }
        #endregion

        #region What the phone shows
        public static void Show(string line)
        {
            lock (lines)
            {
                lines.Add(line);
            }
            Shown?.Invoke(line);
        }

        internal static string Describe(View view)
        {
            return view.GetType().Name + (view.IdName == null ? "" : " " + view.IdName) + ": " + view.Shows;
        }

        /// <summary>
        /// Prints the activity's screen, once it is on top and resumed, or again when its content
        /// changes. An activity without content shows nothing.
        /// </summary>
        internal static void ScreenChanged(Activity activity)
        {
            if (activity == null || !activity.Shown || activity.Content == null || activity != Top)
            {
                return;
            }
            string label = activity.GetType().GetCustomAttribute<ActivityAttribute>()?.Label;
            Show("== " + activity.GetType().Name + " (" + (label?.StartsWith("@string/") == true ? String(label.Substring(8)) : label) + ") ==");
            ShowViews(activity.Content);
        }

        static void ShowViews(View view)
        {
            if (view is ListView list)
            {
                for (int i = 0; i < list.Children.Count; i++)
                {
                    Show("  row " + i + ": " + list.Children[i].Shows);
                }
                return;
            }
            if (view.Shows != null)
            {
                Show("  " + Describe(view));
            }
            foreach (View child in view.Children)
            {
                ShowViews(child);
            }
        }

        internal static void StartForeground(Notification notification, Android.Content.PM.ForegroundService? type)
        {
            // Whatever the type, only the connected-device permission is checked. Android 14 wants
            // the permission that matches the given type.
            if (!declared.Contains("android.permission.FOREGROUND_SERVICE")
                || (type != null && (int)Build.VERSION.SdkInt >= 34 && !declared.Contains("android.permission.FOREGROUND_SERVICE_CONNECTED_DEVICE")))
            {
                throw new UnauthorizedAccessException("Permission Denial: startForeground requires the foreground service permissions");
            }
            if ((int)Build.VERSION.SdkInt >= 26 && !notifications.Channels.Contains(notification.ChannelId))
            {
                throw new InvalidOperationException("Bad notification for startForeground: invalid channel " + notification.ChannelId);
            }
            Drawable(notification.SmallIcon);
            Show("notification: " + notification.Title + " / " + notification.Text);
        }
        #endregion

        #region Components
        internal static void StartActivity(Context from, Intent intent, Activity caller, int requestCode)
        {
            if (!(from is Activity) && !intent.Flags.HasFlag(ActivityFlags.NewTask))
            {
                throw new InvalidOperationException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
            }
            ActivityAttribute declaration = intent.Component?.GetCustomAttribute<ActivityAttribute>();
            if (intent.Component?.Assembly != App || declaration == null)
            {
                throw new ActivityNotFoundException("Unable to find explicit activity class " + intent.Component
                    + "; have you declared this activity in your AndroidManifest.xml?");
            }
            if (declaration.Theme != null && !Values("styles").Elements("style").Any(s => "@style/" + (string)s.Attribute("name") == declaration.Theme))
            {
                throw new InvalidOperationException("Resource not found: " + declaration.Theme);
            }
            // Every start puts a new instance on top. Intent flags other than NewTask and any
            // launch mode have no effect here, unlike Android.
            Post(() =>
            {
                Activity activity = (Activity)Activator.CreateInstance(intent.Component);
                activity.Intent = intent;
                activity.Caller = caller;
                activity.RequestCode = requestCode;
                stack.Add(activity);
                activity.Create();
                if (!activity.Finishing)
                {
                    activity.Resume(false);
                    activity.Shown = true;
                    ScreenChanged(activity);
                }
            });
        }

        internal static void Finish(Activity activity)
        {
            activity.Finishing = true;
            Post(() =>
            {
                bool wasTop = activity == Top;
                if (!stack.Remove(activity))
                {
                    return;
                }
                activity.Shown = false;
                if (activity.Caller != null && activity.RequestCode >= 0)
                {
                    Show("result to " + activity.Caller.GetType().Name + ": " + activity.ResultCode + " "
                        + string.Join(", ", (activity.ResultData?.extras ?? new Dictionary<string, string>()).Select(e => e.Key + "=" + e.Value)));
                    activity.Caller.ActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                }
                if (!wasTop)
                {
                    return;
                }
                if (Top == null)
                {
                    Show("== no screen ==");
                    return;
                }
                Top.Resume(true);
                ScreenChanged(Top);
            });
        }

        internal static void FinishAll()
        {
            foreach (Activity activity in stack.ToArray())
            {
                Finish(activity);
            }
        }

        internal static void StartService(Intent intent)
        {
            if (intent.Component?.Assembly != App || intent.Component.GetCustomAttribute<ServiceAttribute>() == null)
            {
                Show("Unable to start service " + intent.Component + ": not found");
                return;
            }
            Post(() =>
            {
                if (!services.TryGetValue(intent.Component, out Service service))
                {
                    service = (Service)Activator.CreateInstance(intent.Component);
                    services[intent.Component] = service;
                    service.OnCreate();
                }
                service.OnStartCommand(intent, 0, ++startId);
            });
        }

        internal static void StopService(Service service)
        {
            Post(() =>
            {
                if (services.Remove(service.GetType()))
                {
                    service.OnDestroy();
                }
            });
        }

        internal static Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case Context.UsbService:
                    return Devices.Usb;
                case Context.NotificationService:
                    return notifications;
                default:
                    // Any other name gives null here, while Android has services for many more
                    // names.
                    return null;
            }
        }
        #endregion

        #region Permissions
        internal static bool IsGranted(string permission)
        {
            lock (granted)
            {
                return granted.Contains(permission);
            }
        }

        /// <summary>
        /// The person allows every permission that the manifest declares; one it does not declare is
        /// denied without asking, as Android does.
        /// </summary>
        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            Post(() =>
            {
                Android.Content.PM.Permission[] results = permissions.Select(p =>
                {
                    bool allowed = declared.Contains(p);
                    lock (granted)
                    {
                        if (allowed)
                        {
                            granted.Add(p);
                        }
                    }
                    Show("permission " + (allowed ? "granted: " : "denied: ") + p);
                    return allowed ? Android.Content.PM.Permission.Granted : Android.Content.PM.Permission.Denied;
                }).ToArray();
                activity.OnRequestPermissionsResult(requestCode, permissions, results);
            });
        }
        #endregion

        #region Resources
        static Stream Open(string path)
        {
            return App.GetManifestResourceStream(path) ?? throw new FileNotFoundException("Resource not found: " + path);
        }

        static XElement Manifest()
        {
            using Stream stream = Open("Properties/AndroidManifest.xml");
            return XElement.Load(stream);
        }

        static XElement Values(string name)
        {
            using Stream stream = Open("Resources/values/" + name + ".xml");
            return XElement.Load(stream);
        }

        static string String(string name)
        {
            return (string)Values("strings").Elements("string").FirstOrDefault(s => (string)s.Attribute("name") == name)
                ?? throw new InvalidOperationException("String resource not found: " + name);
        }

        static string Name(int id, string type)
        {
            if (resourceNames.TryGetValue(id, out var name) && name.Type == type)
            {
                return name.Name;
            }
            throw new InvalidOperationException("Resource ID #0x" + id.ToString("x") + " is not a " + type);
        }

        /// <summary>
        /// The name of an existing drawable; its image must be among the app's files.
        /// </summary>
        internal static string Drawable(int id)
        {
            string name = Name(id, "drawable");
            if (!App.GetManifestResourceNames().Any(r => r.StartsWith("Resources/drawable/" + name + ".")))
            {
                throw new InvalidOperationException("Resource not found: drawable/" + name);
            }
            return name;
        }

        internal static IEnumerable<string> MenuItems(int id)
        {
            using Stream stream = Open("Resources/menu/" + Name(id, "menu") + ".xml");
            return XElement.Load(stream).Descendants("item").Select(i => (string)i.Attribute(A + "title")).ToList();
        }

        /// <summary>
        /// Builds the views of a layout file; an @+id names a constant of Resource.Id.
        /// </summary>
        internal static View Inflate(int layoutId, Activity owner)
        {
            using Stream stream = Open("Resources/layout/" + Name(layoutId, "layout") + ".xml");
            return Inflate(XElement.Load(stream), owner);
        }

        static View Inflate(XElement element, Activity owner)
        {
            View view;
            switch (element.Name.LocalName)
            {
                case "Button":
                    view = new Button();
                    break;
                case "EditText":
                    view = new EditText();
                    break;
                case "TextView":
                    view = new TextView();
                    break;
                case "ImageView":
                    view = new ImageView();
                    break;
                default:
                    // Any other tag becomes a plain ViewGroup. Android throws an InflateException
                    // for a view class it cannot find.
                    view = new ViewGroup();
                    break;
            }
            view.Owner = owner;
            string id = (string)element.Attribute(A + "id");
            if (id != null)
            {
                view.IdName = id.Substring(id.IndexOf('/') + 1);
                view.Id = resourceNames.FirstOrDefault(r => r.Value == ("id", view.IdName)).Key;
                if (view.Id == 0)
                {
                    throw new InvalidOperationException("No Resource.Id." + view.IdName + " for " + id);
                }
            }
            string text = (string)element.Attribute(A + "text");
            if (view is TextView textView && text != null)
            {
                textView.Load(text.StartsWith("@string/") ? String(text.Substring(8)) : text);
            }
            view.Children.AddRange(element.Elements().Select(e => Inflate(e, owner)));
            return view;
        }
        #endregion
    }
}
