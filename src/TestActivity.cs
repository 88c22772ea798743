/*
 * Provides a manual test screen where LoadUI binds the activity_test layout's boxes and buttons,
 * and each button starts one action. Test API sends a GET to the host typed in APIHostBox and
 * shows the reply. Sale builds a Request from the terminal IP, the port and comma-separated tag
 * lines, posts it as JSON to the same host, and shows the reply in ResponseBox and in a toast. The
 * other transaction buttons only show a "Not implemented" toast. Requests run on background tasks,
 * view updates go back to the UI thread, and a static flag stops a second Sale while one is
 * running.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;


using Android.Runtime;

using Android.Hardware.Usb;
using Android;



using System.Text.Json;

namespace SelsaRo
{
    [Activity(Label = "TestActivity")]
    public class TestActivity : AppCompatActivity
    {
        /// <summary>
        /// Created with no Looper argument, so it binds to the thread that constructs the activity,
        /// which is the UI thread; DisplayToast posts through it.
        /// </summary>
        private Handler myHandler = new Handler();

        /// <summary>
        /// Shown in the versionText view by LoadUI.
        /// </summary>
        private string versionStr = "2021-05-03-v0.1";



        #region "UI variables"
        EditText APIHostBox, TagDataBox, ResponseBox, TerminalIPBox, TerminalPortBox;
        Button TestAPIButton, SaleButton, PreAuthButton, VoidButton, SettlementButton, RefundButton, ForceButton, PreAuthCompButton;
        Button ClearTagButton, ClearResponseButton;

        #endregion
        /// <summary>
        /// Static, so one flag is shared by every instance of this activity; it is set in the Sale
        /// click handler and cleared in that task's finally block.
        /// </summary>
        private static bool isOperationRunning;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);


            SetContentView(Resource.Layout.activity_test);
            bool doSetup = false;

            // doSetup ends up true, so the branch that finishes the activity and kills the process
            // is skipped and LoadUI runs.
            doSetup = true;
            

            //load UI
            if (!doSetup) { Finish();   Task.Factory.StartNew(() => {
                FinishAffinity();
                Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
               }); return; }

            // LoadUI must follow SetContentView, because FindViewById searches the inflated
            // activity_test layout; an id missing from it returns null and the Click subscription
            // then throws.
            LoadUI();
        }

        private void GetStoragePermissions()
        {
            // Runtime permission requests exist from API 23 onward; older versions grant
            // permissions at install time.
            if ((int)Build.VERSION.SdkInt >= 23)
            {
                AndroidCompat.RequestRequiredPermissions(this);
            }
        }





        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.mymenu, menu);
            // Returning true makes the inflated menu visible.
            return true;
        }


        protected override void OnUserLeaveHint()
        {
            base.OnUserLeaveHint();
        }

        public override void OnBackPressed()
        {
            base.OnBackPressed();
        }


        protected override void OnResume()
        {
            base.OnResume();
        }
        protected override void OnRestart()
        {
            base.OnRestart();
        }


        public void ShowAlert(string message)
        {
            try
            {
                Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
                alert.SetTitle(message);
                alert.SetPositiveButton("OK", (senderAlert, args) =>
                {

                });
                // Moving Show onto the UI thread lets background tasks call this method.
                RunOnUiThread(() =>
                {
                    alert.Show();

                });
            }
            catch (Exception ex)
            {

            }
        }

        private void DisplayToast(string Message)
        {
            // Posting through myHandler lets background tasks raise a toast without touching views
            // from their own thread.
            myHandler.Post(() => {
                Toast.MakeText(this, Message, ToastLength.Short).Show();
            });
        }
        private void LoadUI()
        {
            #region Button creation & event handlers

            TestAPIButton = FindViewById<Button>(Resource.Id.TestAPIButton);
            TestAPIButton.Click += TestAPIButton_Click;

            SaleButton = FindViewById<Button>(Resource.Id.SaleButton);
            SaleButton.Click += SaleButton_Click;

            PreAuthButton = FindViewById<Button>(Resource.Id.PreAuthButton);
            PreAuthButton.Click += PreAuthButton_Click;

            VoidButton = FindViewById<Button>(Resource.Id.VoidButton);
            VoidButton.Click += VoidButton_Click;

            SettlementButton = FindViewById<Button>(Resource.Id.SettlementButton);
            SettlementButton.Click += SettlementButton_Click;

            RefundButton = FindViewById<Button>(Resource.Id.RefundButton);
            RefundButton.Click += RefundButton_Click;

            ForceButton = FindViewById<Button>(Resource.Id.ForceButton);
            ForceButton.Click += ForceButton_Click;


            PreAuthCompButton = FindViewById<Button>(Resource.Id.PreAuthCompButton);
            PreAuthCompButton.Click += PreAuthCompButton_Click;
            
            ClearTagButton = FindViewById<Button>(Resource.Id.ClearTagButton);
            ClearTagButton.Click += ClearTagButton_Click;

            APIHostBox = FindViewById<EditText>(Resource.Id.APIHostTextBox);

            TagDataBox = FindViewById<EditText>(Resource.Id.TagDataTextBox);
            ResponseBox = FindViewById<EditText>(Resource.Id.ResponseTextBox);
            TerminalIPBox = FindViewById<EditText>(Resource.Id.TerminalIPTextBox);
            TerminalPortBox = FindViewById<EditText>(Resource.Id.TerminalPortTextBox);

            ClearResponseButton = FindViewById<Button>(Resource.Id.ClearResponseButton);
            ClearResponseButton.Click += ClearResponseButton_Click;

            #endregion
            TextView versionView = FindViewById<TextView>(Resource.Id.versionText);
            versionView.Text = versionStr;


        }

        private void ClearTagButton_Click(object sender, EventArgs e)
        {
            TagDataBox.Text = "";
        }

        private void ClearResponseButton_Click(object sender, EventArgs e)
        {
            ResponseBox.Text = "";
        }

        /// <summary>
        /// Sanity check if API is up
        /// </summary>
        private void TestAPIButton_Click(object sender, EventArgs e)
        {
            // ExecuteRequest runs on a pool thread, and the response reaches the toast through
            // myHandler and the text box through RunOnUiThread, since views may be changed only on
            // the UI thread.
            Task.Factory.StartNew(() =>
            {
               

                // A GET with an empty body to the address typed in APIHostBox.
                var response  = APIHelper.ExecuteRequest(APIHostBox.Text, "", "GET");

                DisplayToast(response);
                RunOnUiThread(() =>
                {
                    ResponseBox.Text = response;
                });
            });
        }

        private void SaleButton_Click(object sender, EventArgs e)
        {
            // Click handlers run on the UI thread, so this check and the set below cannot
            // interleave between two clicks.
            if (isOperationRunning)
            {
                DisplayToast("Operation running already"); 
                return;
            }
            isOperationRunning = true;

            DisplayToast("Sending...");
            Task.Factory.StartNew(() =>
            {
                try
                {
                var request = new Request();
                request.terminalIP = TerminalIPBox.Text;
                request.terminalPort = Convert.ToInt32(TerminalPortBox.Text);
                request.isLogActive = true;

                // Sale always sends transaction type "00".
                request.transactionType = "00";
                var tags = TagDataBox.Text;
                // Spaces are stripped everywhere, inside values too, and carriage returns are
                // removed so that Windows-style line ends split the same way as bare newlines.
                tags = tags.Replace(" ", "");
                tags = tags.Replace("\r", "");
                

                // For the text "A1, 10\r\n\r\nB2,20,x" this gives the lines "A1,10" and "B2,20,x",
                // because RemoveEmptyEntries drops the blank line.
                var vals = tags.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var item in vals)
                {
                    // Only the first two comma fields are used, so "B2,20,x" becomes tag B2 with
                    // value 20, and a line with no comma throws on items[1].
                    var items = item.Split(',');
                    var node = new DataNode();
                    node.tag = items[0];
                    node.value = items[1];
                    request.data.Add(node);
                }
                // Serialized with default options, so the JSON names match the member names as
                // declared.
                var jsonContent = JsonSerializer.Serialize(request);

                var response = APIHelper.ExecuteRequest(APIHostBox.Text, jsonContent, "POST");
                
                RunOnUiThread(() =>
                {
                    ResponseBox.Text = response;
                });

                DisplayToast(response);
                }
                catch (Exception ex)
                {
                    // A tag line without a comma or a port that is not a number ends here.
                    DisplayToast(ex.Message);
                }
                finally
                {
                    // Cleared even after an exception, so a failed sale does not block later ones.
                    isOperationRunning = false;
                }
            });
        }

        /// <summary>
        /// This handler and the five below only show a "Not implemented" toast and send nothing.
        /// </summary>
        private void PreAuthButton_Click(object sender, EventArgs e)
        {
            DisplayToast("Not implemented");
        }
        private void VoidButton_Click(object sender, EventArgs e)
        {
            DisplayToast("Not implemented");
        }
        private void SettlementButton_Click(object sender, EventArgs e)
        {
            DisplayToast("Not implemented");
        }
        private void RefundButton_Click(object sender, EventArgs e)
        {
            DisplayToast("Not implemented");
        }
        private void ForceButton_Click(object sender, EventArgs e)
        {
            DisplayToast("Not implemented");
        }
        private void PreAuthCompButton_Click(object sender, EventArgs e)
        {
            DisplayToast("Not implemented");
        }
   
    }

}
