/*
 * Sends one HTTP request with JSON Accept and Content-Type headers and hands back the response
 * body as a string. It returns the server's error body when there is one, and otherwise the
 * exception message.
 */
using System;
using System.Net;
using System.IO;

namespace SelsaRo
{
    class APIHelper
    {
        /// <summary>
        /// All outcomes come back as plain strings: the body on success, the error response body
        /// when the server answered with an error status, or an exception message.
        /// </summary>
        public static string ExecuteRequest(string address, string data = "",string Method = "GET")
        {
            string result = "";

            try
            {
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(address);
                httpWebRequest.Method = Method;
                // Both limits are 300000 ms, which is five minutes. One covers the whole request;
                // the other covers each stream read and write.
                httpWebRequest.Timeout = 300000;
                httpWebRequest.ReadWriteTimeout = 300000;
                httpWebRequest.Accept = "application/json";
                httpWebRequest.ContentType = "application/json";
                // The writer sends UTF-8, so the length is its byte count.
                httpWebRequest.ContentLength = System.Text.Encoding.UTF8.GetByteCount(data);

                // GET sends no body. Every other method writes data, even when it is empty.
                if (Method != "GET") // if not GET, send data
                {
                    using (Stream stream = httpWebRequest.GetRequestStream())
                    using (StreamWriter streamWriter = new StreamWriter(stream))
                    {
                        streamWriter.Write(data);
                        streamWriter.Flush();
                    }
                }

                using (Stream streamResponse = httpWebRequest.GetResponse().GetResponseStream())
                using (StreamReader streamReader = new StreamReader(streamResponse))
                {
                    result = streamReader.ReadToEnd();
                }

                return result;
            }
            catch (WebException wex)
            {
                // A WebException that carries a Response means the server replied, so its body is
                // read in place of the bare exception message.
                if (wex.Response != null)
                {
                    using (var errorResponse = (HttpWebResponse)wex.Response)
                    using (var reader = new StreamReader(errorResponse.GetResponseStream()))
                    {
                        result = reader.ReadToEnd();
                    }
                }
                else
                    result = wex.Message;

                return result;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
