using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Java.Lang;
using System;
using System.Timers;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text;
using System.Diagnostics;
using AndroidX.Core.App;
using System.Threading;
using System.Collections.Generic;
using System.Runtime;
using System.Text.RegularExpressions;
using Android.Runtime;
using System.Linq;



namespace SelsaRo
{



    /// <summary>
    /// Not exported, so only this app can start or bind the service.
    /// </summary>
    [Service(Name = "com.NortaRen.Pay_Ing.APIService", Exported = false)]
    public class APIService : Service
    {

        public static MiddlewareServiceBinder binder;

        static Socket SybenoServerSocket;
        static Socket PrintersServerSocket;
        static Socket ScaleServerSocket;
        static Socket VerifoneServerSocket;
        static System.Threading.Thread SybenoServerThread;
        static System.Threading.Thread PrintersServerThread;
        static System.Threading.Thread ScaleServerThread;
        static System.Threading.Thread VerifoneServerThread;
        static System.Threading.Thread ScaleThread;
        internal static SerialHelper serialHelper;
        Notification notification;

        public override StartCommandResult OnStartCommand(Intent intent,
StartCommandFlags flags, int startId)
        {
            // isRunning is static. Repeated start commands reach here while the service runs, and
            // must not rebuild the notification, the scale objects or the listeners.
            if (!isRunning)
            {
                Intent notificationIntent = new Intent(this,
                typeof(MainActivity));
                PendingIntent pendingIntent = AndroidCompat.GetActivityPendingIntent(this, 0,
                notificationIntent);

                base.OnStartCommand(intent, flags, startId);

                CreateNotificationChannel();
                Context context = global::Android.App.Application.Context;
                string enabledSummary = PayIngFeatures.GetEnabledSummary();
                if (string.IsNullOrWhiteSpace(enabledSummary))
                {
                    enabledSummary = "no features enabled";
                }

                notification =
                    new NotificationCompat.Builder(context)
                    .SetContentTitle("Pay-Ing Service")
                    .SetContentText("Running: " + enabledSummary)
                    .SetSmallIcon(Resource.Drawable.ic_notification)
                    .SetContentIntent(pendingIntent)
                    .SetOngoing(true)
                    .SetChannelId("SelsaRo")
                    .Build();
                // From API 34, StartForeground must be given the foreground service type;
                // TypeConnectedDevice covers the USB and Bluetooth hardware. Both branches use id
                // 935.
                if (Build.VERSION.SdkInt >= BuildVersionCodes.UpsideDownCake)
                {
                    StartForeground(935, notification, Android.Content.PM.ForegroundService.TypeConnectedDevice);
                }
                else
                {
                    StartForeground(935, notification);
                }

                isRunning = true;

                #region Scale ServerThread
                //Init Servers sockets
                if (PayIngFeatures.EnableScale)
                {
                    // The static context must be set before the SerialHelper is constructed and
                    // initialised.
                    SerialHelper.context = ApplicationContext;
                    serialHelper = new SerialHelper();
                    serialHelper.Init();
                    // Only created here. The thread is started by the first "GET /readScale"
                    // request.
                    ScaleThread = new System.Threading.Thread(new ThreadStart(ScaleThreadFunc));
                }
                #endregion

                TryStartPortListener(PayIngFeatures.EnableSybeno, PayIngFeatures.SybenoPort, ref SybenoServerSocket, ref SybenoServerThread, SybenoClientFunction);
                TryStartPortListener(PayIngFeatures.EnablePrinters, PayIngFeatures.PrintersPort, ref PrintersServerSocket, ref PrintersServerThread, PrintersClientFunction);
                TryStartPortListener(PayIngFeatures.EnableScale, PayIngFeatures.ScalePort, ref ScaleServerSocket, ref ScaleServerThread, ScaleClientFunction);
                TryStartPortListener(PayIngFeatures.EnableVerifone, PayIngFeatures.VerifonePort, ref VerifoneServerSocket, ref VerifoneServerThread, VeriRestClientFunction);
                binder = new MiddlewareServiceBinder(this);
            }
            // Sticky asks the system to recreate the service after it is killed. In that case
            // intent can be null, and it is only passed on to the base class.
            return StartCommandResult.Sticky;
        }

        void CreateNotificationChannel()
        {
            // Notification channels exist only from API 26, and earlier versions build the
            // notification without one.
            if (Build.VERSION.SdkInt < BuildVersionCodes.O)
            {
                return;
            }

            // The id "SelsaRo" must match SetChannelId in OnStartCommand, or the notification has
            // no channel on API 26+.
            NotificationChannel serviceChannel = new NotificationChannel("SelsaRo",
            "SelsaRo", (NotificationImportance.Default)) { Description = "SelsaRo" };

            var manager = (NotificationManager)GetSystemService(Context.NotificationService);
            manager.CreateNotificationChannel(serviceChannel);
        }

        public override Android.OS.IBinder OnBind(Android.Content.Intent intent)
        {
            // Each bind replaces the static binder with one for this instance.
            binder = new MiddlewareServiceBinder(this);
            return binder;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // Released here, since a reader still inside its read when the service stopped would
            // start it again.
            ScaleWatchdogTimer.Dispose();
        }

        public void StopService()
        {
            // Cleared first, so the listen loops and the serial reader stop instead of retrying on
            // the sockets and port closed below.
            isRunning = false;
            ScaleThreadRunning = false;
            ScaleWatchdogTimer.Stop();
            ClosePortListener(ref SybenoServerSocket, ref SybenoServerThread);
            ClosePortListener(ref PrintersServerSocket, ref PrintersServerThread);
            ClosePortListener(ref ScaleServerSocket, ref ScaleServerThread);
            ClosePortListener(ref VerifoneServerSocket, ref VerifoneServerThread);
            StopSelf();
            // The static binder is disposed after StopSelf and nulled, so a later start or bind
            // creates a new one.
            binder.Dispose();
            binder = null;
        }

        public static bool IsRunning
        {
            get { return isRunning; }
        }

        private Android.OS.Handler myHandler = new Android.OS.Handler();
        private void DisplayToast(string Message)
        {
            // Executing toast on UI thread
            myHandler.Post(() =>
            {
                Android.Widget.Toast.MakeText(this, Message, Android.Widget.ToastLength.Short).Show();
            });
        }

        void TryStartPortListener(bool enabled, int port, ref Socket serverSocket,
            ref System.Threading.Thread serverThread, Action<Socket> clientHandler)
        {
            // The socket fields are static and outlive a service instance. A second start with the
            // socket still open must not bind the same port again.
            if (!enabled || serverSocket != null)
            {
                return;
            }

            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Set before Bind so that a restarted service can bind the port while the previous
            // socket is still in TIME_WAIT.
            listenSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listenSocket.Bind(new IPEndPoint(IPAddress.Any, port));
            // Stored before the thread starts, so ClosePortListener can always reach it. Closing
            // it makes a blocked Accept throw, and that ends the loop.
            serverSocket = listenSocket;
            serverThread = new System.Threading.Thread(() => PortListenLoop(listenSocket, clientHandler));
            serverThread.IsBackground = true;
            serverThread.Start();
        }

        void PortListenLoop(Socket serverSocket, Action<Socket> clientHandler)
        {
            // StopService clears isRunning before it closes the sockets. The exception from the
            // aborted Accept then falls out of the loop instead of retrying.
            while (isRunning)
            {
                try
                {
                    if (serverSocket == null)
                    {
                        break;
                    }
                    serverSocket.Listen(10);
                    Socket ClientSocket = serverSocket.Accept();
                    ClientSocket.ReceiveBufferSize = 8192;
                    ClientSocket.ReceiveTimeout = ClientReceiveTimeout;
                    // The handler runs on the listener thread, so each port serves one client at a
                    // time. Up to 10 further connections wait in the backlog until it returns.
                    clientHandler(ClientSocket);
                    ClientSocket.Close();
                }
                catch (ObjectDisposedException)
                {
                    // This listener was closed; a restarted service listens on a new one.
                    break;
                }
                catch (System.Exception)
                {
                    // Listener was closed under Accept or a transient error - keep loop alive while isRunning
                }
            }
        }

        static void ClosePortListener(ref Socket serverSocket, ref System.Threading.Thread serverThread)
        {
            try
            {
                if (serverSocket != null)
                {
                    // Nulling the field lets a later TryStartPortListener open a fresh listener.
                    // The thread is not joined; it exits on its own once Accept fails.
                    serverSocket.Close();
                    serverSocket = null;
                }
            }
            catch (System.Exception)
            {
            }
            serverThread = null;
        }

        internal void SybenoClientFunction(Socket ClientSocket)
        {
            RestClientFunction(ClientSocket, "Sybeno", PayIngFeatures.SybenoPort, sybenoOnly: true);
        }

        internal void PrintersClientFunction(Socket ClientSocket)
        {
            RestClientFunction(ClientSocket, "Printers", PayIngFeatures.PrintersPort, printersOnly: true);
        }

        internal void ScaleClientFunction(Socket ClientSocket)
        {
            RestClientFunction(ClientSocket, "Scale", PayIngFeatures.ScalePort, scaleOnly: true);
        }

        internal void RestClientFunction(Socket ClientSocket, string serviceName, int port,
            bool sybenoOnly = false, bool printersOnly = false, bool scaleOnly = false)
        {
            try
            {
                byte[] buffer1;

                while (ClientSocket.IsConnected())
                {
                    buffer1 = ReadRestHeader(ClientSocket);
                    string Request = Converters.HexStringToASCII(Converters.ByteArrayToHexString(buffer1));
                    string responseData = "";
                    bool IsActive = false;

                    // Must be tested before the generic "GET /" branch, since "GET /readScale"
                    // also starts with "GET /".
                    if (scaleOnly && Request.StartsWith("GET /readScale"))
                    {
                        // The flag is set before Start so that later readScale requests never
                        // start the thread again. ScaleThread exists here because this port is
                        // opened only when EnableScale is set, the same flag that creates the
                        // thread.
                        if (!ScaleThreadRunning)
                        {
                            ScaleThreadRunning = true;
                            ScaleThread.Start();
                        }
                        // Every readScale request tries to connect the port first, so a scale
                        // plugged in after start-up is picked up by the next request.
                        ConnectScale();
                        if (!serialHelper.IsConnected())
                        {
                            var response = new { status = -1, statusMessage = "scale not connected" };
                            responseData = System.Text.Json.JsonSerializer.Serialize(response);
                            responseData = responseData.Replace("\r\n", "");
                        }
                        else
                        {
                            responseData = ProcessWeightRequest();
                        }
                    }
                    else if (Request.StartsWith("GET /"))
                    {
                        responseData = PayIngFeatures.HealthCheckJson(serviceName, port);
                    }
                    else if (Request.StartsWith("POST /"))
                    {
                        if (scaleOnly)
                        {
                            Response errorResponse = new Response
                            {
                                status = ResponseCodes.InvalidData,
                                statusMessage = "POST not supported on Scale port " + port
                            };
                            responseData = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                            responseData = responseData.Replace("\r\n", "");
                        }
                        else if (sybenoOnly || printersOnly)
                        {
                            string Header = Request;
                            Header.Replace(Environment.NewLine, "\n");
                            string[] headers = Header.Split(new[]{ '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            Regex Rex = new Regex("[^0-9]");
                            int ContentLength = 0;
                            string Origin = "";

                            foreach (string header in headers)
                            {
                                // Contains is case-sensitive. A lower-case "content-length:" is
                                // not matched, so ContentLength stays 0 and the client gets
                                // NoReqData.
                                if (header.Contains("Content-Length:"))
                                {
                                    string CL = header;
                                    // Every non-digit is stripped, so "Content-Length: 42\r"
                                    // becomes "42". A header line with no digits gives "", and
                                    // Convert.ToInt32 throws on it; more than ten digits
                                    // overflows. Either exception ends this client through the
                                    // outer catch.
                                    ContentLength = Convert.ToInt32(Rex.Replace(CL, ""));
                                }

                                if (header.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                                {
                                    Origin = header.Substring("Origin:".Length);
                                    Origin = Origin.Replace(" ", "");
                                }
                            }

                            // The origin is checked before any body is read. A rejected client
                            // gets its answer at once, and the return skips the pause and
                            // Disconnect below; PortListenLoop then closes the socket.
                            if (!IsAuthorizedOrigin(Origin))
                            {
                                Response errorResponse = new Response
                                {
                                    status = ResponseCodes.OriginNotAuthorized,
                                    statusMessage = ResponseCodesText.OriginNotAuthorized
                                };
                                responseData = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                                responseData = responseData.Replace("\r\n", "");

                                if (IsActive)
                                {
                                    Logger.UpdateLog(responseData);
                                }
                                SendRestData(ClientSocket, responseData);
                                return;
                            }

                            if (ContentLength <= 0)
                            {
                                Response errorResponse = new Response
                                {
                                    status = ResponseCodes.NoReqData,
                                    statusMessage = ResponseCodesText.NoReqData
                                };
                                responseData = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                                responseData = responseData.Replace("\r\n", "");
                            }
                            else
                            {
                                buffer1 = ReadRestBody(ClientSocket, ContentLength);
                                Request = Encoding.ASCII.GetString(buffer1);

                                if (Request.Length > 0)
                                {
                                    try
                                    {
                                        // The path follows "POST ", so a match is at index 5 or
                                        // later and > 0 holds. Lower-casing makes the path match
                                        // case-insensitive. Discovery is tested before printing.
                                        if (printersOnly && Header.ToLower().IndexOf("/discoverprinters") > 0)
                                        {
                                            responseData = ProcessDiscoverRequest(Request);
                                        }
                                        else if (printersOnly && Header.ToLower().IndexOf("/printlabel") > 0)
                                        {
                                            responseData = ProcessPrintRequest(Request);
                                        }
                                        else if (sybenoOnly)
                                        {
                                            // A body of "null" deserializes to null, and the next
                                            // line then throws. The catch below turns that into a
                                            // status -1 reply.
                                            Request ServiceRequest = System.Text.Json.JsonSerializer.Deserialize<Request>(Request);
                                            IsActive = ServiceRequest.isLogActive;

                                            if (IsActive)
                                            {
                                                Logger.UpdateLog(Request);
                                            }

                                            IngTerminal Sybeno = new IngTerminal();
                                            Response response = Sybeno.ProcessRequest(ServiceRequest);
                                            responseData = System.Text.Json.JsonSerializer.Serialize(response);
                                            responseData = responseData.Replace("\r\n", "");
                                        }
                                        else
                                        {
                                            Response errorResponse = new Response
                                            {
                                                status = ResponseCodes.InvalidData,
                                                statusMessage = "Unsupported request on port " + port
                                            };
                                            responseData = System.Text.Json.JsonSerializer.Serialize(errorResponse);
                                            responseData = responseData.Replace("\r\n", "");
                                        }
                                    }
                                    catch (System.Exception e1)
                                    {
                                        Logger.UpdateException("ClientFunction1: " + e1.Message + " *** " + e1.StackTrace);
                                        Response response = new Response
                                        {
                                            status = -1,
                                            statusMessage = "ClientFunction1: " + e1.Message + " *** " + e1.StackTrace
                                        };
                                        responseData = System.Text.Json.JsonSerializer.Serialize(response);
                                        responseData = responseData.Replace("\r\n", "");
                                    }
                                }
                            }
                        }
                    }

                    if (IsActive)
                    {
                        Logger.UpdateLog(responseData);
                    }

                    // Each pass answers exactly one request and then disconnects. The while loop
                    // therefore serves one request per connection.
                    SendRestData(ClientSocket, responseData);
                    // This pause also holds the listener for 1000 ms, because clients are handled
                    // on its thread.
                    System.Threading.Thread.Sleep(1000);
                    ClientSocket.Disconnect(false);
                }
            }
            catch (System.Exception eX)
            {
                Logger.UpdateLog("RestClientFunction(): " + eX.Message);
            }
        }

        internal void VeriRestClientFunction(Socket ClientSocket)
        {
            try
            {
                byte[] buffer1;

                while (ClientSocket.IsConnected())
                {
                    buffer1 = ReadRestHeader(ClientSocket);
                    string Request = Converters.HexStringToASCII(Converters.ByteArrayToHexString(buffer1));
                    string responseData = "";
                    bool IsActive = false;
                    if (Request.StartsWith("GET /"))
                    {
                        responseData = PayIngFeatures.HealthCheckJson("Verifone", PayIngFeatures.VerifonePort);
                    }
                    else
                    if (Request.StartsWith("POST /"))
                    {
                        string Header = Request;
                        Header.Replace(Environment.NewLine, "\n");
                        string[] headers = Header.Split(new[]{ '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        Regex Rex = new Regex("[^0-9]");
                        int ContentLength = 0;
                        string Origin = "";

                        foreach (string header in headers)
                        {
                            if (header.Contains("Content-Length:"))
                            {
                                string CL = header;
                                ContentLength = Convert.ToInt32(Rex.Replace(CL, ""));
                            }

                            if (header.StartsWith("Origin:", StringComparison.OrdinalIgnoreCase))
                            {
                                Origin = header.Substring("Origin:".Length);
                                Origin = Origin.Replace(" ", "");
                            }
                        }

                        if (!IsAuthorizedOrigin(Origin))
                        {
                            Response response = new Response();
                            response.status = ResponseCodes.OriginNotAuthorized;
                            response.statusMessage = ResponseCodesText.OriginNotAuthorized;
                            responseData = System.Text.Json.JsonSerializer.Serialize(response);
                            responseData = responseData.Replace("\r\n", "");
                        }
                        else if (ContentLength <= 0)
                        {
                            Response response = new Response();
                            response.status = ResponseCodes.NoReqData;
                            response.statusMessage = ResponseCodesText.NoReqData;
                            responseData = System.Text.Json.JsonSerializer.Serialize(response);
                            responseData = responseData.Replace("\r\n", "");
                        }
                        else
                        {
                            buffer1 = ReadRestBody(ClientSocket, ContentLength);
                            Request = Encoding.ASCII.GetString(buffer1);

                            if (Request.Length > 0)
                            {
                                try
                                {
                                    Request ServiceRequest = System.Text.Json.JsonSerializer.Deserialize<Request>(Request);
                                    IsActive = ServiceRequest.isLogActive;

                                    if (IsActive)
                                    {
                                        Logger.UpdateLog(Request);
                                    }

                                    VeriTerminal Verifone = new VeriTerminal();
                                    Response response = Verifone.ProcessRequest(ServiceRequest);
                                    responseData = System.Text.Json.JsonSerializer.Serialize(response);
                                    responseData = responseData.Replace("\r\n", "");
                                }
                                catch (System.Exception e1)
                                {
                                    Logger.UpdateException("VeriClientFunction1: " + e1.Message + " *** " + e1.StackTrace);
                                    Response response = new Response();
                                    response.status = -1;
                                    response.statusMessage = "VeriClientFunction1: " + e1.Message + " *** " + e1.StackTrace;
                                    responseData = System.Text.Json.JsonSerializer.Serialize(response);
                                    responseData = responseData.Replace("\r\n", "");
                                }
                            }
                        }
                    }

                    if (IsActive)
                    {
                        Logger.UpdateLog(responseData);
                    }

                    SendRestData(ClientSocket, responseData);
                    System.Threading.Thread.Sleep(1000);
                    ClientSocket.Disconnect(false);
                }
            }
            catch (System.Exception eX)
            {
                Logger.UpdateLog("VeriRestClientFunction(): " + eX.Message);
            }
        }

        /// <summary>
        /// The POS page's site is nortaren.com or one of its subdomains, so the host that the
        /// Origin header names must be that one, not merely contain its name.
        /// </summary>
        static bool IsAuthorizedOrigin(string Origin)
        {
            Uri OriginUri;
            // An absent Origin header leaves Origin as "". That is not an absolute URI, so a POST
            // without Origin is always refused.
            if (!Uri.TryCreate(Origin.Trim(), UriKind.Absolute, out OriginUri))
            {
                return false;
            }
            string Host = OriginUri.Host.ToLower();
            // Only the exact host or a host ending in "." plus that host passes. "pay.<host>" is
            // accepted, while "x<host>" and "<host>.other" are not. Scheme and port are ignored.
            return (Host == "nortaren.com") || Host.EndsWith(".nortaren.com");
        }

        byte[] ReadRestHeader(Socket ClientSocket)
        {
            List<byte> Sample1 = new List<byte>();
            byte[] OneByte1 = new byte[1];
            while (ClientSocket.IsConnected())
            {
                // Blocks for at most ClientReceiveTimeout (5000 ms). A timeout throws, and the
                // outer catch of the client handler ends this client.
                ClientSocket.Receive(OneByte1, 1, SocketFlags.None);
                Sample1.Add(OneByte1[0]);
                // A header ends at the first CR LF CR LF (13, 10, 13, 10). Reading one byte at a
                // time keeps every body byte on the socket for ReadRestBody. If the connection
                // drops first, whatever arrived is returned.
                if (Sample1.Count >= 4)
                    if (Sample1[Sample1.Count - 4] == 13 && Sample1[Sample1.Count - 3] == 10 &&
                        Sample1[Sample1.Count - 2] == 13 && Sample1[Sample1.Count - 1] == 10)
                    {
                        break;
                    }
            }
            return Sample1.ToArray();
        }

        /// <summary>
        /// Reads the request body until ContentLength bytes are in, since one Receive returns only
        /// what has arrived so far.
        /// </summary>
        byte[] ReadRestBody(Socket ClientSocket, int ContentLength)
        {
            // Callers pass only ContentLength > 0, so the buffer is never empty. It is sized from
            // the client's own header.
            byte[] Body = new byte[ContentLength];
            int Received = 0;
            while ((Received < ContentLength) && ClientSocket.IsConnected())
            {
                // Receive may return fewer bytes than asked. Received moves the write offset, so a
                // 300-byte body that arrives as 200 + 100 fills Body[0..199] and then
                // Body[200..299].
                Received += ClientSocket.Receive(Body, Received, ContentLength - Received, SocketFlags.None);
            }
            return Body;
        }

        void SendRestData(Socket ClientSocket, string responseData)
        {
            //Send Response Header
            string Response = "HTTP/1.1 200 OK\r\n";
            Response += "Server: SybenoAPIService\r\n";
            Response += "Content-Type: application/json\r\n";
            // The wildcard CORS headers let any browser page read the reply. Origin filtering is
            // done by IsAuthorizedOrigin, for POST only.
            Response += "Access-Control-Allow-Origin: *\r\n";
            Response += "Access-Control-Allow-Methods: *\r\n";
            Response += "Access-Control-Allow-Headers: *\r\n";
            Response += "Accept-Ranges: bytes\r\n";
            Response += "Date: " + DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss") + " GMT\r\n";
            // Length counts chars, which equals the bytes sent only while responseData is ASCII.
            Response += "Content-Length: " + responseData.Length.ToString();
            ClientSocket.Send(Encoding.ASCII.GetBytes(Response + "\r\n\r\n" + responseData));
        }

        #region Printer Functions
        string ProcessDiscoverRequest(string requestData)
        {
            string responseData = "";
            try
            {
                JsonElement ServiceRequest = JsonSerializer.Deserialize<JsonElement>(requestData);
                int PrintersToDiscover = ServiceRequest.GetProperty("PrintersToDiscover").GetInt32();

                List<ConnectedPrinter> FoundPrinters = new List<ConnectedPrinter>();
                // Code 0 covers Bluetooth and USB only, not the network scan. Any other code
                // returns "[]".
                if (PrintersToDiscover == 0)   //0: All, 100: Bluetooth, 101: USB, 102: Network
                {
                    List<ConnectedPrinter> Bluetooth = BluetoothHelper.GetPairedDevicesExt();
                    FoundPrinters.AddRange(Bluetooth);
                    List<ConnectedPrinter> USB = USBPrinter.GetUSBDevicesExt();
                    FoundPrinters.AddRange(USB);
                }
                else if (PrintersToDiscover == 100)   //100: Bluetooth
                {
                    List<ConnectedPrinter> Bluetooth = BluetoothHelper.GetPairedDevicesExt();
                    FoundPrinters.AddRange(Bluetooth);
                }
                else if (PrintersToDiscover == 101)   //101: USB
                {
                    List<ConnectedPrinter> USB = USBPrinter.GetUSBDevicesExt();
                    FoundPrinters.AddRange(USB);
                }
                else if (PrintersToDiscover == 102)   //102: Network
                {
                    List<ConnectedPrinter> Network = SearchNetworkPrinters();
                    FoundPrinters.AddRange(Network);
                }

                responseData = System.Text.Json.JsonSerializer.Serialize(FoundPrinters);
            }
            catch (System.Exception e)
            {
                // On failure the raw exception message is returned, not JSON.
                responseData = e.Message;
            }
            return responseData;
        }

        List<ConnectedPrinter> SearchNetworkPrinters()
        {
            List<ConnectedPrinter> connectedPrinters = new List<ConnectedPrinter>();
            try
            {
                string FullHostIP = "";
                foreach (IPAddress localIP in System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()))
                {
                    FullHostIP = localIP.ToString();
                    break;
                }
                FullHostIP = FullHostIP.Substring(0, FullHostIP.LastIndexOf('.') + 1);

                List<System.Threading.Tasks.Task> Tasks = new List<System.Threading.Tasks.Task>();

                // 253 hosts, from .2 to .254.
                for (int i = 2; i < 255; i++)
                {
                    // Declared inside the loop, so each task captures its own address.
                    string printerIP = FullHostIP + i.ToString();

                    var timeCheck = System.Threading.Tasks.Task.Factory.StartNew(() =>
                    {
                        bool Exists = LookupPrinter(printerIP);
                        if (Exists)
                        {
                            ConnectedPrinter foundPrinter = new ConnectedPrinter();
                            foundPrinter.connectionType = ConnectionType.TCP;
                            foundPrinter.printerData = "TCP," + printerIP;
                            foundPrinter.connectionDetail.printerIP = printerIP;
                            foundPrinter.connectionDetail.vendorID = 0;
                            foundPrinter.connectionDetail.productID = 0;
                            foundPrinter.connectionDetail.modelName = "";
                            // Tasks finish concurrently, and List is not thread-safe.
                            lock (connectedPrinters)
                            {
                                connectedPrinters.Add(foundPrinter);
                            }
                        }
                        
                    });
                    // The 10 ms stagger spreads the 253 connects over about 2.5 s of launching.
                    System.Threading.Thread.Sleep(10);
                    Tasks.Add(timeCheck);
                } // End of for loop

                System.Threading.Tasks.Task.WaitAll(Tasks.ToArray());      //Wait for search to be done
            }
            catch (System.Exception exx)
            {
                Console.WriteLine("SearchNetworkPrinters: " + exx.Message);
            }
            lock (connectedPrinters)
            {
                return new List<ConnectedPrinter>(connectedPrinters);
            }
        }

        bool LookupPrinter(string IPToLookup)
        {
            bool returnvalue = false;
            using (TcpClient tcp = new TcpClient())
            {
                try
                {
                    // Any host that accepts a TCP connection on port 9100 counts as a printer.
                    // Connect blocks until it succeeds or the OS gives up.
                    tcp.Connect(IPToLookup, 9100);
                    returnvalue = true;
                }
                catch (System.Exception) { }
            }
            return returnvalue;
        }

        string ProcessPrintRequest(string requestData)
        {
            // The reply stays -1 unless PrintReceipt returns true.
            string responseData = "{\"statusCode\":-1}";
            try
            {
                JsonElement ServiceRequest = JsonSerializer.Deserialize<JsonElement>(requestData);
                bool isActive = ServiceRequest.GetProperty("isLogActive").GetBoolean();
                if (isActive)
                {
                    Logger.UpdateLog(requestData);
                }

                string printerData = ServiceRequest.GetProperty("printerData").GetString();
                string printerType = printerData.Split(',')[0];
                string printerClass = printerData.Split(',')[1];

                List<byte> testPrint = new List<byte>();
                string labelData = ServiceRequest.GetProperty("labelData").GetString();
                testPrint.AddRange(Encoding.ASCII.GetBytes(labelData));

                // copies is optional. If it is missing or not a number, GetProperty or Convert
                // throws and the count stays 1. ToString gives the raw text, so both 2 and "2"
                // parse.
                int copies = 1;
                try
                {
                    string copyData = ServiceRequest.GetProperty("copies").ToString();
                    copies = Convert.ToInt32(copyData);
                }
                catch (System.Exception) { }

                try
                {
                    DisplayToast("Printing...");
                    if (PrintHelper.PrintReceipt(printerType, printerClass, testPrint.ToArray(), copies))
                    {
                        responseData = "{\"statusCode\":0}";
                    }
                }
                catch (System.Exception exPrint)
                {
                    DisplayToast("Print: " + exPrint.Message + exPrint.StackTrace);
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine("ProcessPrintRequest: " + ex.Message);
            }

            return responseData;
        }
        #endregion

        #region Scale Processing Functions
        static private string ProcessWeightRequest()
        {
            string Response = "";
            try
            {
                System.Threading.Thread.Sleep(50);
                // Three decimals, so 1.2 is sent as "1.200". currentWeight is read without a lock
                // while the scale thread and the watchdog write it.
                var response = new { status = 0, statusMessage = "Success", weight = currentWeight.ToString("0.000") };
                Response = System.Text.Json.JsonSerializer.Serialize(response);
                Response = Response.Replace("\r\n", "");
                Response = Response.Replace("\n", "");
            }
            catch (System.Exception)
            {
            }
            return Response;
        }

        static internal bool ScaleThreadRunning = false;
        static bool isRunning = false;
        /// <summary>
        /// Clients are served one at a time, so one that sends nothing for this many milliseconds
        /// is let go, and the next one is served.
        /// </summary>
        static internal int ClientReceiveTimeout = 5000;

        /// <summary>
        /// Scale Thread functions
        /// </summary>

        static object streamLock = new object();
        /// <summary>
        /// Written by the scale thread and the watchdog, and read by readScale requests. 0 means no
        /// valid reading.
        /// </summary>
        static internal double currentWeight = 0;
        /// <summary>
        /// -1 means not yet detected; 1, 2 and 3 select GetWeight1, GetWeightDataLogic9x00 and
        /// GetWeightStarMGT. It is static and never reset to -1, so a detected type lasts for the
        /// process.
        /// </summary>
        static int scaleType = -1;
        System.Collections.Generic.List<byte> scaleStream = new System.Collections.Generic.List<byte>();
        System.Timers.Timer ScaleWatchdogTimer = new System.Timers.Timer();


        public void ConnectScale()
        {
            try
            {
                // One reader a connection: a connected port already has its reader.
                if (!serialHelper.isConnected)
                {
                    serialHelper.ConnectSerial();
                    SerialHelper_DataReceived();
                }
                // Detection sets 7O1 only once, so each new connection to a known type-2 scale
                // reapplies it.
                if ((serialHelper.isConnected == true) && (scaleType == 2))
                {
                    serialHelper.SetParameters(9600, 7, Hoho.Android.UsbSerial.Driver.StopBits.One, Hoho.Android.UsbSerial.Driver.Parity.Odd); //Data Logic 9x00
                }
            }
            catch (System.Exception e)
            {
                DisplayToast(e.Message);
            }
        }

        public void DisconnectScale()
        {
            try
            {
                serialHelper.Disconnect();
            }
            catch (System.Exception)
            {
            }
        }

        private void ScaleThreadFunc()
        {
            try
            {
                // The reader restarts this 7000 ms countdown on every chunk, so it fires only
                // after 7 s with no serial data.
                ScaleWatchdogTimer.Interval = 7000;
                ScaleWatchdogTimer.Elapsed += ScaleWatchdogTimer_Elapsed;
                ScaleWatchdogTimer.Start();

                bool ReadSuccess = false;
                int noData = 0;
                while (isRunning)
                {
                    bool Connected = serialHelper.isConnected;
                    System.Threading.Thread.Sleep(10);
                    if (Connected)
                    {
                        // Probes run in order: format 1 at 8N1, Data Logic at 7O1, then Star-MGT
                        // at 8N1 after a command and a 1 s wait. The first probe that parses a
                        // weight fixes scaleType.
                        if (scaleType == -1)
                        {
                            if ((scaleType == -1) && (GetWeight1()))
                            {
                                scaleType = 1;
                            }

                            if (scaleType == -1)
                            {
                                serialHelper.SetParameters(9600, 7, Hoho.Android.UsbSerial.Driver.StopBits.One, Hoho.Android.UsbSerial.Driver.Parity.Odd);     //Data Logic 9x00
                                // Bytes received under the previous settings are cleared so that
                                // they are not parsed in the new format.
                                scaleStream.Clear();
                                if (GetWeightDataLogic9x00())
                                {
                                    scaleType = 2;
                                }
                            }

                            if (scaleType == -1)
                            {
                                serialHelper.SetParameters(9600, 8, Hoho.Android.UsbSerial.Driver.StopBits.One, Hoho.Android.UsbSerial.Driver.Parity.None);     //Star-MGT
                                // A request sent before listening, as in the samples above; the
                                // stream is cleared and given 1000 ms to answer.
                                byte[] PrintData = { 0xA8, 0xFF, 0x80, 0x4D, 0x01, 0x02, 0x27, 0x72 };
                                serialHelper.port.Write(PrintData, 1000);
                                scaleStream.Clear();
                                System.Threading.Thread.Sleep(1000);
                                if (GetWeightStarMGT())
                                {
                                    scaleType = 3;
                                }
                            }
                        }

                        if (scaleType == 1)
                        {
                            ReadSuccess = GetWeight1();
                        }
                        if (scaleType == 2)
                        {
                            ReadSuccess = GetWeightDataLogic9x00();
                        }
                        else if (scaleType == 3)
                        {
                            ReadSuccess = GetWeightStarMGT();
                        }

                        if (ReadSuccess)
                        {
                            noData = 0;
                        }
                        else
                        {
                            noData++;
                        }
                    }

                    // After 101 failed reads the weight is zeroed. At 10 ms a pass that is about 1
                    // s for type 1, but about 51 s for type 2, whose read waits 500 ms each time.
                    if (noData > 100)
                    {
                        currentWeight = 0;
                        noData = 0;
                    }
                }
            }
            catch (System.Exception ex)
            {
                DisplayToast("ScaleThread(): " + ex.Message);
            }
        }

        bool GetWeight1()
        {
            bool ReadSuccess = false;
            try
            {
                serialHelper.SetParameters(9600, 8, Hoho.Android.UsbSerial.Driver.StopBits.One, Hoho.Android.UsbSerial.Driver.Parity.None);
                //Sample=  5A414B00003D30303133352006440D0A
                //Sample=  5A414B00003D30303133352006440D0A
                //5A414B00003D30 30313336 200E900D 0A
                //5A414B00003D30 30313438 20081D0D 0A 

                //5A414B 00003D30 30313336 20 06440D0A 
                //ZAK    .. =38   061       ACK

                //5A414B 00003D30 30313438 20 08 1D0D 0A
                //ZAK    .. =38    081       ACK

                List<byte> weightData = new List<byte>();
                byte streamByte = 0;

                bool frameIn;
                lock (streamLock)
                {
                    // The sync byte and the 8 weight bytes after it must all be in.
                    int sync = scaleStream.IndexOf((byte)0x3D);
                    // Worked example: sync at index 5 needs Count ≥ 14.
                    frameIn = (sync >= 0) && (scaleStream.Count - sync >= 9);
                }
                if (frameIn)
                {
                    lock (streamLock)
                    {
                        // The check above guarantees a sync byte with 8 bytes after it. Between
                        // the two locks the reader only appends, so the frame is still there.
                        // Bytes before and including the sync are discarded.
                        while (streamByte != 0x3D)
                        {
                            //sync stream to start
                            streamByte = scaleStream[0];
                            scaleStream.RemoveAt(0);
                        }
                        weightData.AddRange(scaleStream.GetRange(0, 8));
                        scaleStream.RemoveRange(0, 8);

                        // Caps the backlog at 100 bytes, so a fast scale cannot make reads fall
                        // behind forever.
                        if (scaleStream.Count > 100)
                        {
                            scaleStream.Clear();
                        }
                    }

                    string strWeight = Encoding.ASCII.GetString(weightData.ToArray());

                    char[] ResultCharArr = strWeight.ToCharArray();
                    // The 8 bytes are reversed before parsing, so the last byte received becomes
                    // the first character. Any text that does not parse throws, and the catch
                    // zeroes the weight.
                    Array.Reverse(ResultCharArr);
                    strWeight = new string(ResultCharArr);

                    double iWeight = Convert.ToDouble(strWeight);
                    currentWeight = iWeight;
                    ReadSuccess = true;
                }
            }
            catch (System.Exception)
            {
                currentWeight = 0;
            }

            return ReadSuccess;
        }

        bool GetWeightDataLogic9x00()
        {
            bool ReadSuccess = false;
            try
            {
                //Read - Request: SP> and <CR>: 53 31 31 0D
                //Sample -Header=  53 31 31 2C 30 30 30 30 30 30 32 39 32 0D;
                //30 30 30 30 30 30 32 39 32 = 00000292
                //53 31 31 2C 30 30 30 30 30 30 32 39 32 0D
                byte[] Request = { 0x53, 0x31, 0x31, 0x0D };  //SP> and <CR>
                // The request is sent on every read, and 500 ms are allowed for the reply.
                serialHelper.port.Write(Request, 1000);

                System.Threading.Thread.Sleep(500);
                List<byte> weightData = new List<byte>();
                byte streamByte = 0;

                bool frameIn;
                lock (streamLock)
                {
                    // The frame is taken only once a CR is buffered and at least 8 bytes are in.
                    frameIn = (scaleStream.Contains((byte)0x0D)) && (scaleStream.Count >= 8);
                }
                if (frameIn)
                {
                    lock (streamLock)
                    {
                        // Takes the bytes up to the CR, keeping neither CR nor LF.
                        while (streamByte != 0x0D)
                        {
                            streamByte = scaleStream[0];
                            scaleStream.RemoveAt(0);
                            if ((streamByte != (byte)0x0D) && (streamByte != (byte)0x0A))
                            {
                                weightData.Add(streamByte);
                            }
                        }

                        if (scaleStream.Count > 100)
                        {
                            scaleStream.Clear();
                        }
                    }

                    string strWeight = Encoding.ASCII.GetString(weightData.ToArray());
                    strWeight = strWeight.Replace("S11", "").Replace(",", "");

                    double iWeight = Convert.ToDouble(strWeight);
                    // The value is in thousandths: "00000292" → 292 → 0.292.
                    currentWeight = iWeight / 1000;
                    ReadSuccess = true;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                currentWeight = 0;
            }
            return ReadSuccess;
        }

        bool GetWeightStarMGT()
        {
            bool ReadSuccess = false;
            try
            {
                //Read - Request: SP> and <CR>: 53 31 31 0D
                //                     5A 41 4B 00 00 04 0D
                //Sample -Header=  53 31 31 2C 30 30 30 30 30 30 32 39 32 0D;
                //30 30 30 30 30 30 32 39 32 = 00000292
                //53 31 31 2C 30 30 30 30 30 30 32 39 32 0D
                //Sample - Header = A8 FF 80 20 30 30 3A 20 20 30 31 2E 32 33 36 20 20 20 4B 47 0D 0A 8F
                List<byte> weightData = new List<byte>();
                byte streamByte = 0;

                bool frameIn;
                lock (streamLock)
                {
                    // The sync byte and the 22 bytes after it must all be in.
                    int sync = scaleStream.IndexOf((byte)0xA8);
                    // Worked example: sync at index 3 needs Count ≥ 26.
                    frameIn = (sync >= 0) && (scaleStream.Count - sync >= 23);
                }
                if (frameIn)
                {
                    lock (streamLock)
                    {
                        while (streamByte != 0xA8)
                        {
                            streamByte = scaleStream[0];
                            scaleStream.RemoveAt(0);
                        }
                        weightData.AddRange(scaleStream.GetRange(0, 22));
                        scaleStream.RemoveRange(0, 22);

                        if (scaleStream.Count > 100)
                        {
                            scaleStream.Clear();
                        }
                    }

                    string strWeight = Encoding.ASCII.GetString(weightData.ToArray());
                    // Skips the ':' and the one character after it, then takes 7 characters. If
                    // fewer remain, Substring throws and the read counts as failed.
                    strWeight = strWeight.Substring(strWeight.IndexOf(":") + 2, 7);

                    double iWeight = Convert.ToDouble(strWeight);
                    currentWeight = iWeight;
                    ReadSuccess = true;
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine(e.Message);
                currentWeight = 0;
            }
            return ReadSuccess;
        }

        private void SerialHelper_DataReceived()
        {
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // It ends when the service stops or the port disconnects. The 1000 ms read timeout
                // makes both conditions be checked at least once a second.
                while (IsRunning && (serialHelper.isConnected))
                {
                    byte[] TempBuffer = new byte[1024];
                    int Counter = serialHelper.port.Read(TempBuffer, 1000);
                    if (Counter > 0)
                    {
                        // Stop then Start restarts the 7000 ms countdown from zero.
                        ScaleWatchdogTimer.Stop();
                        ScaleWatchdogTimer.Start();
                        lock (streamLock)
                        {
                            for (int x = 0; x < Counter; x++)
                            {
                                scaleStream.Add(TempBuffer[x]);
                            }
                        }
                    }
                }
            });
        }

        private void ScaleWatchdogTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer fires on a thread-pool thread every 7 s while no data arrives.
            // ConnectScale then starts a new reader for the new connection.
            currentWeight = 0;
            DisconnectScale();
            System.Threading.Thread.Sleep(1000);
            ConnectScale();
        }
        #endregion
    }

    /// <summary>
    /// Gives a client bound in the same process direct access to the running APIService.
    /// </summary>
    public class MiddlewareServiceBinder : Android.OS.Binder
    {
        APIService service;

        public MiddlewareServiceBinder(APIService service)
        {
            this.service = service;
        }

        public APIService GetService()
        {
            return service;
        }
    }
}
