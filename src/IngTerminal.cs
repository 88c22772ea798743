/*
 * Sends one request at a time to a payment terminal over TCP and decodes its byte-framed reply:
 * ProcessRequest connects with a 5-second limit, ExecuteRequest sends the request and starts
 * ReadResponse on a task, and PrepareResponse turns the collected bytes into a status and tagged
 * data nodes. The caller polls readResponse every 100 ms while the reader appends bytes to
 * responseStream. A one-second timer, restarted after every byte, clears the flag after enough
 * quiet seconds. A reply that opens with the printAck bytes is answered with printAck, and a
 * second reply is then awaited. Socket, buffer, flag and counters are fields, so calls on one
 * instance must not overlap.
 */
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq; 
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers; 

namespace SelsaRo
{
    public class IngTerminal
    {
        /// <summary>
        /// Created anew by each Connect and set to null by Disconnect; ReadResponse reads from this
        /// field, so it must not be replaced while a reader runs.
        /// </summary>
        private Socket terminalSocket;
        /// <summary>
        /// Separator byte written before every tag in a request and used to split the tagged parts
        /// of a reply.
        /// </summary>
        private static byte[] separator = new byte[1] { 0x1C };
        private bool isLogActive = false;               //GOP_LOG
        /// <summary>
        /// Sent back when a reply starts with these same three bytes.
        /// </summary>
        byte[] printAck = new byte[3] { 57, 57, 48 };  //ACK for receipt print
        /// <summary>
        /// Shared stop flag: set by the caller before each wait, and cleared by the timer, by a
        /// closed connection or by the finally in ProcessRequest; the caller spins on it and the
        /// reader loops on it.
        /// </summary>
        private bool readResponse = false;
        /// <summary>
        /// Reply bytes, filled by the reader task and read by the caller once the flag is clear;
        /// ACK and heartbeat bytes never enter it.
        /// </summary>
        private List<byte> responseStream = new List<byte>();
        private System.Timers.Timer responseProcessTimer = new System.Timers.Timer();
        private Task responseReader;
        private bool heartbeatReceived;
        /// <summary>
        /// Counts timer ticks, that is seconds with no incoming byte; it is reset only in
        /// ProcessRequest.
        /// </summary>
        private int timeOutCounter = 0;
        private int paymentWaitSeconds = 120; //GOP_PWSec

        /// <summary>
        /// Returns TerminalConnFail when the connection fails, NoTerminalResponse when the wait
        /// ends with no byte collected, and otherwise whatever PrepareResponse decodes; exceptions
        /// from sending or decoding still pass out after the finally block has closed the socket.
        /// </summary>
        public Response ProcessRequest(Request request)
        {
            isLogActive = request.isLogActive;
            paymentWaitSeconds = request.paymentWaitSeconds;
            // Nothing of an earlier exchange on this instance counts for this one.
            responseStream.Clear();
            timeOutCounter = 0;
            heartbeatReceived = false;
            Response response = new Response();
            try
            {
                // Text that is not an integer throws FormatException, which leaves ProcessRequest
                // after the finally block.
                int port = Convert.ToInt32(request.terminalPort.ToString());
                bool isTermConnected = Connect(request.terminalIP, port);
                if (isTermConnected)
                {
                    ExecuteRequest(request);
                    if (responseStream.Count > 0)
                    {
                        response = PrepareResponse();
                    }
                    else
                    {
                        response.status = ResponseCodes.NoTerminalResponse;
                        response.statusMessage = ResponseCodesText.NoTerminalResponse;
                    }
                }
                else
                {
                    response.status = ResponseCodes.TerminalConnFail;
                    response.statusMessage = ResponseCodesText.TerminalConnFail;
                }
            }
            finally
            {
                // The reader of this exchange ends with its socket, before another exchange starts.
                readResponse = false;
                Disconnect();
                // Closing the socket makes a blocked Receive throw; because the flag is already
                // false, the reader logs nothing and exits, so Wait returns.
                responseReader?.Wait();
            }
            return response;
        }

        /// <summary>
        /// Waits at most 5000 ms for the connection. On timeout the socket is closed and false is
        /// returned; a bad address or a refused connection is logged and also gives false.
        /// </summary>
        private bool Connect(string ip, int port)
        {
            bool isConnected = false;
            try
            {
                terminalSocket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                IPEndPoint remoteEP = new IPEndPoint(IPAddress.Parse(ip), port);
                var result = terminalSocket.BeginConnect(remoteEP, null, null);
                var connSuccess = result.AsyncWaitHandle.WaitOne(5000, true);
                if (connSuccess)
                {
                    terminalSocket.EndConnect(result);
                    terminalSocket.ReceiveBufferSize = 8192;
                    isConnected = true;
                }
                else
                {
                    terminalSocket.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.UpdateException("Terminal.Connect: " + ex.Message);
            }
            return isConnected;
        }

        private void Disconnect()
        {
            try
            {
                terminalSocket.Disconnect(false);
                terminalSocket.Close();
                terminalSocket = null;
            }
            catch (Exception)
            {
                terminalSocket?.Close();
                terminalSocket = null;
                //nothing to do
            }
        }


        /// <summary>
        /// Example: transactionType S with nodes (T01, 12) and (T02, empty) gives S, separator,
        /// T01, 12, and the empty node is skipped entirely. Tag and value are joined with nothing
        /// between them, and Encoding.ASCII turns characters outside ASCII into '?'.
        /// </summary>
        private byte[] PrepareReqData(Request request)
        {
            List<byte> reqData = new List<byte>();
            byte[] reqTran = Encoding.ASCII.GetBytes(request.transactionType);
            reqData.AddRange(reqTran);
            foreach (var dt in request.data)
            { 
                if (dt.value != null && !string.IsNullOrEmpty(dt.value.ToString()))
                {

                    reqData.AddRange(separator);
                    byte[] reqTag = Encoding.ASCII.GetBytes(dt.tag);
                    reqData.AddRange(reqTag);
                    byte[] reqVal = Encoding.ASCII.GetBytes(dt.value.ToString());
                    reqData.AddRange(reqVal);
                }
            }
            return reqData.ToArray();
        }
        private void ExecuteRequest(Request request)
        {
            byte[] reqData = PrepareReqData(request);

            Logger.UpdateLog("TerminalRequest: " + Converters.ByteArrayToHexString(reqData));
            // Sent before the reader starts; reply bytes arriving in between wait in the socket's
            // receive buffer.
            terminalSocket.Send(reqData);
            readResponse = true;
            // The task handle is kept so ProcessRequest can wait for this reader to end.
            responseReader = Task.Factory.StartNew(() =>
            {
                ReadResponse();
            });

            // Blocks the calling thread, checking every 100 ms, until the timer or a closed
            // connection clears the flag.
            while (readResponse)
            {
                Thread.Sleep(100);
            }
            Logger.UpdateLog("TerminalResponse: " + Converters.ByteArrayToHexString(responseStream.ToArray()));
            // Example: if the reply is the three printAck bytes followed by five more, those five
            // are kept in respData and the terminal is answered with printAck. After the second
            // wait the stream holds the new reply followed by the five bytes, and PrepareResponse
            // parses them together.
            if (responseStream.Count >= 3 && responseStream[0] == 0x39 && responseStream[1] == 0x39 && responseStream[2] == 0x30)
            {
                //since this is the ack we should remove this part frm the initial response and send response to main system in the next call
                responseStream.RemoveRange(0, 3);
                byte[] respData = responseStream.ToArray();
                responseStream.Clear();

                Logger.UpdateLog("PrintAck: " + Converters.ByteArrayToHexString(printAck));
                // Reuses the reader task still looping from the first read, since it only exits
                // once readResponse goes false, so the flag is set before the terminal can answer;
                // the timer ends the wait if no answer comes.
                readResponse = true;
                //sending receipt ack to terminal to continue transaction
                terminalSocket.Send(printAck);
                // The timer was stopped when the first wait ended, and the reader restarts it only
                // after a byte, so it is started here. timeOutCounter is not reset, so both waits
                // share one paymentWaitSeconds budget.
                responseProcessTimer.Start();
                while (readResponse)
                {
                    Thread.Sleep(100);
                }
                Logger.UpdateLog("TerminalResponse: " + Converters.ByteArrayToHexString(responseStream.ToArray()));
                //adding initial receipt response for next call.
                responseStream.AddRange(respData);
            }

        }
        /// <summary>
        /// Reads one byte per Receive call while the flag is set. Each byte stops the timer and
        /// starts it again, so Elapsed fires only after a full second with no data.
        /// </summary>
        private void ReadResponse()
        {
            byte[] respData = new byte[1];
            responseProcessTimer.Interval = 1000;
            // The handler is attached once, however often this runs on one instance.
            responseProcessTimer.Elapsed -= ResponseProcessTimer_Elapsed;
            responseProcessTimer.Elapsed += ResponseProcessTimer_Elapsed;
            responseProcessTimer.Start();
            while (readResponse)
            {
                try
                {
                    int receivedByte = terminalSocket.Receive(respData, 1, 0);
                    if (receivedByte > 0)
                    {
                        if (responseProcessTimer.Enabled)
                        {
                            responseProcessTimer.Stop();
                        }
                        //check ack or heart beat data
                        if (respData[0] == 0x06)
                        {
                            Logger.UpdateLog("ACK received");
                        }
                        else if (respData[0] == 0x11)
                        {
                            Logger.UpdateLog("Heartbeat received");
                            heartbeatReceived = true;
                        }
                        else if (readResponse)
                        {
                            // Bytes that arrive after the flag was cleared are dropped, as are
                            // data bytes equal to the ACK or heartbeat values.
                            responseStream.AddRange(respData);
                        }
                        responseProcessTimer.Start();
                    }
                    else
                    {
                        // The terminal closed the connection, so nothing more can come.
                        readResponse = false;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions raised while the flag is still set are logged and the loop
                    // retries at once; once the flag is cleared they come from the socket being
                    // closed and are ignored.
                    if (readResponse)
                    {
                        Logger.UpdateException("ReadResponse: " + ex.Message + " **** " + ex.StackTrace + " **** " + ex.InnerException);
                    }
                }
            }
        }
        /// <summary>
        /// Example with paymentWaitSeconds 120: before any heartbeat, the read ends only at the
        /// 120th quiet second. Once a heartbeat has arrived, it ends at the first quiet second with
        /// more than two bytes buffered.
        /// </summary>
        private void ResponseProcessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timeOutCounter++;
            if (heartbeatReceived)
            {
                if (responseStream.Count > 2 || timeOutCounter >= paymentWaitSeconds)
                {
                    readResponse = false;
                    responseProcessTimer.Stop();
                }
            }
            else
            {
                if (timeOutCounter >= paymentWaitSeconds)
                {
                    readResponse = false;
                    responseProcessTimer.Stop();
                }
            }

        }

        /// <summary>
        /// Expects two ASCII status digits, one separator byte, then tagged parts. For example, 0
        /// 0, separator, T01ABC, separator, T02X gives status 0 with nodes T01=ABC and T02=X. A
        /// later part with a tag already seen is dropped, and a part shorter than three bytes makes
        /// GetRange throw.
        /// </summary>
        private Response PrepareResponse()
        {
            Response response = new Response();

            string initialReceiptResp = Encoding.ASCII.GetString(responseStream.GetRange(0, 2).ToArray());
            responseStream.RemoveRange(0, 2);
            // Status text that is not digits throws FormatException.
            response.status = Convert.ToInt32(initialReceiptResp);
            // A status code that ResponseCodes lacks has no message.
            response.statusMessage = Codes.ResponseCodes.GetValueOrDefault(initialReceiptResp);
            responseStream.RemoveRange(0, 1);

            byte[][] parts = Converters.Split(responseStream.ToArray(), separator[0], true);
            List<string> respTags = new List<string>();
            for (int i = 0; i < parts.Length; i++)
            {
                List<byte> node = new List<byte>();
                node.AddRange(parts[i]);
                DataNode dataNode = new DataNode();
                string tag = Encoding.ASCII.GetString(node.GetRange(0, 3).ToArray());
                node.RemoveRange(0, 3);
                string value = Encoding.ASCII.GetString(node.ToArray());
                dataNode.tag = tag;
                dataNode.value = value;
                if (!respTags.Contains(tag))
                {
                    response.dataNodes.Add(dataNode);
                    respTags.Add(tag);
                }

            }
            return response;
        }

    }
}
