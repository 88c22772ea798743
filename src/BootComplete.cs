/*
 * Starts the main activity and the API service when the device finishes booting.
 */
using Android.App;
using Android.Content;
using Android.Widget;
using Android.Content.PM;
using Android;

namespace SelsaRo
{
    /// <summary>
    /// Direct-boot aware and exported, so it can receive the system boot broadcast.
    /// </summary>
    [BroadcastReceiver(Name = "com.NortaRen.Pay_Ing.BootComplete", Label = "BootComplete", DirectBootAware = true, Enabled = true, Exported = true)]
    [IntentFilter(new[] { "android.intent.action.BOOT_COMPLETED" })]
    public class BootComplete : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action.Equals("android.intent.action.BOOT_COMPLETED"))
            {
                Toast.MakeText(context, "NortaRen Pay-Ing Action Boot Completed!", ToastLength.Long).Show();

                // The "boot" extra tells MainActivity it was launched at boot. NewTask is required
                // to start an activity from a receiver context.
                Intent activity = new Intent(context, typeof(MainActivity));
                activity.PutExtra("boot", "true");
                activity.AddFlags(ActivityFlags.NewTask);
                context.StartActivity(activity);
                AndroidCompat.StartApiService(context);
            }
        }
    }
}
