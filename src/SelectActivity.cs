/*
 * Shows a list of device names and returns the one the user taps to the caller as an activity
 * result. The starting intent's "deviceCat" extra picks the source: "bluetooth" lists paired
 * Bluetooth devices, "serial" lists serial device names, and any other value keeps a single
 * placeholder row. A tap returns Result.Ok, leaving the screen returns Result.Canceled, and an
 * error while loading is shown in an alert.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Collections.Generic;

namespace SelsaRo
{
    [Activity(Label = "PrinterActivity")]
    public class SelectActivity : ListActivity
    {
        /// <summary>
        /// Placeholder row, kept when deviceCat matches neither category.
        /// </summary>
        string[] devices = new string[] { "--- Devices ---" };
        protected override async void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            try
            {
                if (Intent.GetStringExtra("deviceCat") == "bluetooth")
                {
                    devices = BluetoothHelper.GetPairedDevices().ToArray();
                }
                else if (Intent.GetStringExtra("deviceCat") == "serial")
                {
                    List <string> serialDevices = APIService.serialHelper.GetDeviceNames();

                    devices = serialDevices.ToArray();
                }
                ListAdapter = new ArrayAdapter<string>(this, Resource.Layout.support_simple_spinner_dropdown_item, devices);

                ListView.TextFilterEnabled = true;

                ListView.ItemClick += (sender, args) =>
                {
                    Intent retIntent = new Intent();
                    // deviceCat and deviceType are echoed back unchanged so the caller can tell
                    // which request this result answers.
                    retIntent.PutExtra("deviceCat", Intent.GetStringExtra("deviceCat"));
                    retIntent.PutExtra("deviceType", Intent.GetStringExtra("deviceType"));
                    // The tapped row's view is cast to TextView, so the row layout must have a
                    // TextView as its root or the cast throws.
                    retIntent.PutExtra("selectedDevice", ((TextView)args.View).Text);
                    SetResult(Result.Ok, retIntent);
                    Finish();
                };
            }
            catch (System.Exception ex)
            {
                ShowAlert(ex.Message);
            };

        }

        public void ShowAlert(string message)
        {
            try
            {
                AlertDialog.Builder alert = new AlertDialog.Builder(this);
                alert.SetTitle(message);
                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {

                });
                RunOnUiThread(() =>
                {
                    alert.Show();

                });
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Leaving through Home or a similar switch finishes the list with Result.Canceled, so the
        /// caller receives no selection.
        /// </summary>
        protected override void OnUserLeaveHint()
        {
            base.OnUserLeaveHint();
            Intent retIntent = new Intent();
            SetResult(Result.Canceled, retIntent);
            Finish();

        }
    }

}
