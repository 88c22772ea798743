/*
 * Talks to a payment terminal that exchanges framed JSON over TCP. ProcessRequest connects with a
 * 5-second limit, PrepareReqData builds a MSG request for Sale, Void, Reversal or Refund, and
 * ExecuteRequest sends it and reads reply frames on a background task. A reply whose message is
 * ack is followed by a second read for the result, whose host responseCode and responseText become
 * the Response status and message. A one-second timer clears readResponse at paymentWaitSeconds,
 * ending the caller's wait even while the reader still blocks. Fields hold all state, so calls on
 * one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace SelsaRo
{
    public class VeriTerminal
    {
        /// <summary>
        /// Replaced by each Connect; ReadResponse copies it to a local before reading.
        /// </summary>
        private Socket terminalSocket;
        private bool isLogActive = false;               //GOP_LOG
        /// <summary>
        /// Set by ExecuteRequest before each read, and cleared either by the reader task when it
        /// returns or by the timer at the time limit; ExecuteRequest polls it.
        /// </summary>
        private bool readResponse = false;
        private bool ackReceived;
        private int paymentWaitSeconds = 120; //GOP_PWSec
        /// <summary>
        /// Counts timer ticks across both reads of a request.
        /// </summary>
        private int timeOutCounter = 0;
        private System.Timers.Timer responseProcessTimer = new System.Timers.Timer();


        /// <summary>
        /// A reply without the text message, including the empty string ExecuteRequest returns on
        /// failure or timeout, gives NoTerminalResponse. A reply whose message is not msg leaves a
        /// new Response with its defaults.
        /// </summary>
        public Response ProcessRequest(Request request)
        {
            isLogActive = request.isLogActive;
            paymentWaitSeconds = request.paymentWaitSeconds;
            // The wait of an earlier request on this instance does not count for this one.
            timeOutCounter = 0;
            Response response = new Response();
            try
            {
                int port = Convert.ToInt32(request.terminalPort.ToString());
                bool isTermConnected = Connect(request.terminalIP, port);
                if (isTermConnected)
                {
                    string respData = ExecuteRequest(request);
                    if (respData.Contains("message"))
                    {
                        JsonNode respJson = JsonNode.Parse(respData);
                        if (respJson["message"].ToString().ToLower() == "msg")
                        {
                            // Assumes the path data.data.host exists; a missing node throws a
                            // NullReferenceException, after which the connection is still closed.
                            var responseCode = respJson["data"]["data"]["host"]["responseCode"].ToString();
                            response.status = Convert.ToInt32(responseCode);
                            response.statusMessage = respJson["data"]["data"]["host"]["responseText"].ToString();
                            // The whole data node of the reply is handed on, not just the host
                            // part.
                            response.data = respJson["data"];
                        }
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
                Disconnect();
            }
            return response;
        }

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
        /// Returns the text of the last frame read. It returns an empty string when the wait ran
        /// out before a frame arrived or when the first reply could not be parsed; both cases are
        /// only logged.
        /// </summary>
        private string ExecuteRequest(Request request)
        {
            string response = "";
            try
            {
                byte[] reqData = PrepareReqData(request);

                Logger.UpdateLog("TerminalRequest: " + Converters.ByteArrayToHexString(reqData));
                terminalSocket.Send(reqData);
                readResponse = true;
                response = "";
                // The task clears the flag after ReadResponse returns, so a complete frame ends
                // the wait before the time limit.
                Task.Factory.StartNew(() =>
                {
                    response = ReadResponse();
                    readResponse = false;
                });

                while (readResponse)
                {
                    Thread.Sleep(100);
                }

                // If the timer ended the wait, response may still be empty, so JsonNode.Parse
                // throws and the catch below logs it.
                JsonNode respValue = JsonNode.Parse(response);
                // Compared in lower case, so ACK in any casing counts; the answer to the request
                // then comes as a second frame.
                if (respValue["message"].ToString().ToLower() == "ack")
                {
                    response = "";
                    // timeOutCounter is not reset, so both reads share one paymentWaitSeconds
                    // budget.
                    readResponse = true;
                    Task.Factory.StartNew(() =>
                    {
                        response = ReadResponse();
                        readResponse = false;
                    });
                    while (readResponse)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.UpdateLog("VeriExecuteRequest: " + ex.Message + ", TerminalResponse: " + response);
            }
            return response;
        }

        /// <summary>
        /// Example: a Void serialises as
        /// {"message":"MSG","data":{"action":"Void","EcrId":…,"requestId":…,"data":{"clerk":{"id":…},"data":{"tranNo":…}}}}.
        /// Reversal carries no clerk, and any other type sends data as null.
        /// </summary>
        private byte[] PrepareReqData(Request request)
        {
            List<byte> reqData = new List<byte>();
            string reqStr = "{\"message\":\"MSG\",\"data\":{0}}";
            object data = new object();
            object mainData = null;
            if (request.transactionType == "Sale")
            {
                // Amounts are formatted with two decimals, so 12.5 becomes 12.50; otherAmount and
                // cashBackAmount are fixed texts.
                data = new
                {
                    baseAmount = request.baseAmount.ToString("0.00"),
                    tipAmount = request.tipAmount.ToString("0.00"),
                    taxAmount = request.taxAmount.ToString("0.00"),
                    otherAmount = "0",
                    cashBackAmount = "00.00"
                };
                mainData = new
                {
                    clerk = new
                    {
                        id = request.clerkId
                    },
                    data = data
                };
            }
            else if (request.transactionType == "Void")
            {
                data = new
                {
                    tranNo = request.tranNo
                };
                mainData = new
                {
                    clerk = new
                    {
                        id = request.clerkId
                    },
                    data = data
                };
            }
            else if (request.transactionType == "Reversal")
            {
                data = new
                {
                    tranNo = request.tranNo,
                    authorizedAmount = request.authorizedAmount.ToString("0.00")
                };
                mainData = new
                {
                    data = data
                };
            }
            else if (request.transactionType == "Refund")
            {
                data = new
                {
                    totalAmount = request.totalAmount.ToString("0.00")
                };
                mainData = new
                {
                    clerk = new
                    {
                        id = request.clerkId
                    },
                    data = data
                };
            }

            object reqObj = new
            {
                message = "MSG",
                data = new
                {
                    action = request.transactionType,
                    EcrId = request.EcrId,
                    requestId = request.requestId,
                    data = mainData
                }
            };
            // Property names keep the casing written here, such as EcrId, since no naming policy
            // is given.
            reqStr = JsonSerializer.Serialize(reqObj);
            // Frame: bytes 0x02 and 0x0a, then the JSON text, then 0x0a, 0x03 and 0x0a.
            reqData.AddRange(new byte[] { 0x02, 0x0a });
            reqData.AddRange(Encoding.ASCII.GetBytes(reqStr));
            reqData.AddRange(new byte[] { 0x0a, 0x03, 0x0a });
            return reqData.ToArray();
        }


        /// <summary>
        /// Drops every byte up to the first 0x02, then collects bytes up to the next 0x03, leaving
        /// both out. The 0x0a bytes inside the frame stay in the text, where JsonNode.Parse takes
        /// them as whitespace, and the 0x0a after 0x03 is skipped by the next read's search for
        /// 0x02.
        /// </summary>
        private string ReadResponse()
        {
            responseProcessTimer.Interval = 1000;
            // The handler is attached once, however often this runs on one instance.
            responseProcessTimer.Elapsed -= ResponseProcessTimer_Elapsed;
            responseProcessTimer.Elapsed += ResponseProcessTimer_Elapsed;
            responseProcessTimer.Start();
            string response = "";
            List<byte> responseStream = new List<byte>();
            // A read that outlives its request keeps to that request's socket.
            Socket socket = terminalSocket;
            try
            {
                byte[] respData = new byte[1];
                int receivedByte = socket.Receive(respData, 1, 0);
                // Receive returning 0 means the terminal closed the connection, which ends the
                // read; the timer only clears the flag and does not break out.
                while ((respData[0] != 0x02) && (receivedByte > 0))
                {
                    receivedByte = socket.Receive(respData, 1, 0);
                }
                //get bytes until ETX

                while ((respData[0] != 0x03) && (receivedByte > 0))
                {
                    receivedByte = socket.Receive(respData, 1, 0);
                    if (receivedByte > 0 && respData[0] != 0x03)
                    {
                        responseStream.Add(respData[0]);
                    }
                }
                // The timer is stopped only after a whole frame, so the limit covers the full read
                // and not just a quiet gap.
                if (responseProcessTimer.Enabled)
                {
                    responseProcessTimer.Stop();
                }
                // A read ended by a closed connection returns the bytes collected so far, which
                // may be an incomplete frame.
                response = Encoding.ASCII.GetString(responseStream.ToArray());
            }
            catch (Exception ex)
            {
                if (readResponse)
                {
                    Logger.UpdateException("VeriReadResponse: " + ex.Message + " **** " + ex.StackTrace + " **** " + ex.InnerException);
                }
            }
            // On a socket error the empty string is returned.
            return response;
        }

        /// <summary>
        /// Counts elapsed seconds and gives up at paymentWaitSeconds; each request starts from
        /// zero.
        /// </summary>
        private void ResponseProcessTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            timeOutCounter++;
            if (timeOutCounter >= paymentWaitSeconds)
            {
                readResponse = false;
                responseProcessTimer.Stop();
            }
        }

    }
}
