/*
 * Serves as the launcher screen. It hands the application context and USB manager to shared static
 * helpers, starts the background API service, and lets the user open the device selection and test
 * screens. OnCreate reads a "boot" extra to decide whether to build the visible layout at all. The
 * Start button either launches the service and closes the activity once a binder exists, or stops
 * a service that is already bound. Errors from creation and button handlers are shown as toasts or
 * alert dialogs rather than propagated.
 */
using System;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Android.Hardware.Usb;
using Android.Bluetooth;
using AndroidX.AppCompat.App;
using Java.Util;

namespace SelsaRo
{
    /// <summary>
    /// Main activity
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/AppTheme.NoActionBar", MainLauncher = true, DirectBootAware = true, Name = "com.NortaRen.Pay_Ing.MainActivity", Exported = true)]
    public class MainActivity : AppCompatActivity
    {
        /// <summary>
        /// Close
        /// </summary>
        Button CloseButton;

        /// <summary>
        /// Test
        /// </summary>
        Button TestButton;

        /// <summary>
        /// Start
        /// </summary>
        Button StartButton;

        /// <summary>
        /// Select Scale
        /// </summary>
        Button SelectScaleButton;
        /// <summary>
        /// Lock Status Image
        /// </summary>
        ImageView lockStatusImage;

        /// <summary>
        /// myHandler
        /// </summary>
        Handler myHandler = new Handler();
        /// <summary>
        /// Shown in the versionText view only when the layout is built, so a boot launch never
        /// displays it.
        /// </summary>
        private string versionStr = "2026-05-25-v22";


        /// <summary>
        /// OnCreate
        /// </summary>
        /// <param name="savedInstanceState">savedInstanceState</param>
        protected override void OnCreate(Bundle savedInstanceState)
        {
            try
            {
                // These static assignments run before any layout work, so the helpers are set up
                // even on a boot launch that builds no UI.
                BluetoothHelper.appContext = ApplicationContext;
                USBPrinter.appContext = ApplicationContext;
                USBPrinter.usbManager = GetSystemService(Context.UsbService) as UsbManager;
                Logger.Init(ApplicationContext);
                PayIngFeatures.ApplyBuildDefaults();

                bool isBoot = false;
                try
                {
                    // A missing extra gives null, so ToLower throws and the empty catch leaves
                    // isBoot false. Only a value whose lowercase form contains "true", such as
                    // "TRUE", marks a boot launch.
                    string bootVal = Intent.GetStringExtra("boot");
                    if (bootVal.ToLower().Contains("true"))
                    {
                        isBoot = true;
                    }
                }
                catch (Exception ex) {; }

                base.OnCreate(savedInstanceState);

                // On a boot launch no content view is set and no button handlers are attached, so
                // the activity only makes sure the service is running.
                if (!isBoot)
                {
                    SetContentView(Resource.Layout.activity_main);

                    CloseButton = (Button)FindViewById(Resource.Id.CloseButton);
                    CloseButton.Click += CloseButton_Click;

                    // The permission request is made once the layout exists, and
                    // OnRequestPermissionsResult only forwards the answer to the base class.
                    AndroidCompat.RequestRequiredPermissions(this);

                    TestButton = (Button)FindViewById(Resource.Id.TestButton);
                    TestButton.Click += TestButton_Click;

                    StartButton = (Button)FindViewById(Resource.Id.StartButton);
                    StartButton.Click += StartButton_Click;

                    SelectScaleButton = (Button)FindViewById(Resource.Id.SelectScaleButton);
                    SelectScaleButton.Click += SelectScaleButton_Click;

                    TextView versionText = (TextView)FindViewById(Resource.Id.versionText);
                    versionText.Text = versionStr;
                }

                // When the boot path skipped SetContentView, this lookup can yield null, and the
                // null-conditional call then skips setting the red image.
                lockStatusImage = (ImageView)FindViewById(Resource.Id.lockStatus);
                lockStatusImage?.SetImageResource(Resource.Drawable.btn_red);

                // A null binder means the service is not reachable, so the service is started only
                // when no binder exists yet.
                if (APIService.binder == null)
                {
                    AndroidCompat.StartApiService(this);
                }
            }
            catch (Exception ex)
            {
                // Any failure during setup, including a missing view on the normal path, is
                // reported as a short toast instead of crashing creation.
                DisplayToast("Sybeno OnCreate: " + ex.Message);
            }
        }

        /// <summary>
        /// OnRequestPermissionsResult
        /// </summary>
        /// <param name="requestCode">requestCode</param>
        /// <param name="permissions">permissions</param>
        /// <param name="grantResults">grantResults</param>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Scale Button Click
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        void SelectScaleButton_Click(object sender, EventArgs e)
        {
            try
            {
                var intent = new Intent(this, typeof(SelectActivity));
                intent.PutExtra("deviceCat", "serial");
                intent.PutExtra("deviceType", "scale");
                // Request code 0 marks this selection. OnActivityResult reads deviceCat,
                // deviceType and selectedDevice back from the returned intent.
                StartActivityForResult(intent, 0);
            }
            catch (Exception ex) { ShowAlert(ex.Message); }
        }

        /// <summary>
        /// OnActivityResult
        /// </summary>
        /// <param name="requestCode">requestCode</param>
        /// <param name="resultCode">resultCode</param>
        /// <param name="data">data</param>
        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // Results other than Ok are ignored. On Ok, a null data intent or any failure while
            // reading it ends up in an alert.
            if (resultCode == Result.Ok)
            {
                try
                {
                    string deviceCat = data.GetStringExtra("deviceCat");
                    string deviceType = data.GetStringExtra("deviceType");
                    string selectedDeviceId = data.GetStringExtra("selectedDevice");
                    if (deviceType == "scale")
                    {
                    }
                }
                catch (Exception ex)
                {
                    ShowAlert(ex.Message);
                }
            }
        }

        /// <summary>
        /// CloseButton Click
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        void CloseButton_Click(object sender, EventArgs e)
        {
            Finish();
        }

        /// <summary>
        /// StartButton Click
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        void StartButton_Click(object sender, EventArgs e)
        {
            // The button toggles on whether a binder exists: it starts the service when none is
            // bound and stops it otherwise.
            if (APIService.binder == null)
            {
                AndroidCompat.StartApiService(this);
                // Polling runs off the UI thread: up to 100 checks spaced 50 ms apart, about 5
                // seconds, waiting for IsRunning before giving up either way.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    int delcnt = 0;
                    while (!APIService.IsRunning)
                    {
                        delcnt++;
                        System.Threading.Thread.Sleep(50);
                        if (delcnt >= 100)
                        {
                            break;
                        }
                    }
                    // Finish has to run on the UI thread. If the binder is still null after the
                    // wait, the activity stays open so the user can try again.
                    RunOnUiThread (() =>
                    {
                        if (APIService.binder == null)
                        {
                            return;
                        }

                        Finish();
                    });
                });
            }
            else
            {
                // With a binder present, the button acts as a stop control and leaves this
                // activity open.
                APIService.binder.GetService().StopService();
            }
        }

        /// <summary>
        /// Test Button Click
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">e</param>
        void TestButton_Click(object sender, EventArgs e)
        {
            StartActivity(new Intent(this, typeof(TestActivity)));
        }

        /// <summary>
        /// CreateOptionsMenu
        /// </summary>
        /// <param name="menu">menu</param>
        /// <returns>True</returns>
        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_main, menu);
            // Returning true makes the inflated menu visible.
            return true;
        }

        /// <summary>
        /// OnUserLeaveHint
        /// </summary>
        protected override void OnUserLeaveHint()
        {
            base.OnUserLeaveHint();
        }

        /// <summary>
        /// OnBackPressed
        /// </summary>
        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }

        /// <summary>
        /// OnResume
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
        }

        /// <summary>
        /// OnRestart
        /// </summary>
        protected override void OnRestart()
        {
            base.OnRestart();
        }

        /// <summary>
        /// ShowAlert
        /// </summary>
        /// <param name="message">message</param>
        public void ShowAlert(string message)
        {
            try
            {
                // The builder is created on the caller's thread but shown only on the UI thread,
                // so background code may call this method. The message becomes the dialog title,
                // the OK button just dismisses it, and any exception is swallowed.
                var alert = new Android.App.AlertDialog.Builder(this);
                alert.SetTitle(message);
                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    // nothing to do
                });
                RunOnUiThread(() =>
                {
                    alert.Show();
                });
            }
            catch (Exception ex)
            {; }
        }

        /// <summary>
        /// DisplayToast
        /// </summary>
        /// <param name="Message">Message</param>
        private void DisplayToast(string Message)
        {
            // The handler was created without a looper argument during field initialization, so it
            // posts to the thread that built the activity, normally the main thread. This lets the
            // catch block in OnCreate, or any other caller, raise a toast safely.
            myHandler.Post(() =>
            {
                Android.Widget.Toast.MakeText(this, Message, ToastLength.Short).Show();
            });
        }
    }
}
