using System.Collections;
using System.Collections.Generic;
using System;
using System.Text;
using System.Net;
using System.IO;
using Syranex.Core.JsonTools;
using Syranex.Sdk.Util;

namespace Syranex.Sdk.Network
{
    /// <summary>
    /// The static fields must be set before any request. Every Query call sends SyranexPassword as
    /// the Authorization header and SyranexAccount as the Account header.
    /// </summary>
    internal class Backend
    {

        public static string
          SyranexGameName;
        public static string
          SyranexAccount;
        public static string
          SyranexPassword;
        public static string
          SyranexBackendAddress;
        /// <summary>
        ///   This method executes a request to the backend, including the Authorisation Header needed for all backend communication
        ///   If the request is a post, a JSON is generated from the optional Post data.
        /// </summary>
        /// <param name = "url"></param>
        /// <param name = "requestBody"></param>
        /// <param name = "post">You can specify that the call is a POST</param>
        /// <returns></returns>
        internal static UnityEngine.WWW Query<T>(string url,
                                                      T requestBody,
                                                      bool post) where T : ICollection
        {
            //Parse into a JSON thing
            UTF8Encoding encoding = new UTF8Encoding();
            //This is the query dictionary
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // The body is always JSON-encoded but is sent only when post is true.
            string data = Json.JsonEncode(requestBody);

            SyranexLog.write(url, SyranexLogType.Debug);

            //these is the headers dictionary
            headers.Add("Content-Type", "application/json");
            headers.Add("Authorization", SyranexPassword);
            headers.Add("Account", SyranexAccount);
            UnityEngine.WWW service;
            if (post)
            {
                service = new UnityEngine.WWW(url, encoding.GetBytes(data), headers);
            }
            else
            {
                // A null body makes WWW issue a GET.
                service = new UnityEngine.WWW(url, null, headers);
            }
            return service;
        }

        /// <summary>
        /// Synchronous POST that blocks until the server answers. An HTTP error status arrives as
        /// WebException, and its body, if any, becomes Value with Succeed false.
        /// </summary>
        internal static Result Post(string url, object requestBody)
        {

            Result result = new Result();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            string data = Json.JsonEncode(requestBody);

            byte[] bytes = Encoding.ASCII.GetBytes(data);
            // ContentLength must equal the number of bytes written below.
            request.ContentLength = bytes.Length;


            // The stream is written outside the try, so a connection failure here propagates
            // instead of becoming a failed Result.
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }


            try
            {
                WebResponse response = request.GetResponse();
                using (Stream responseStream = response.GetResponseStream()) //Get the response stream
                {
                    StreamReader reader = new StreamReader(responseStream, Encoding.UTF8);
                    string s = reader.ReadToEnd();
                    result.Succeed = true;
                    result.Value = s;
                }
            }
            catch (WebException ex)
            {
                string errorBody = ex.Response != null
                    ? new StreamReader(ex.Response.GetResponseStream()).ReadToEnd()
                    : ex.Message;
                // Closing the error response releases its connection.
                ex.Response?.Close();
                result.Succeed = false;
                result.Value = errorBody;
            }
            catch (TimeoutException ex)
            {
                result.Succeed = false;
                result.Value = ex.Message;
            }

            return result;
        }

        /// <summary>
        ///   This method executes a GET request with a single query string parameter and returns the response body.
        /// </summary>
        /// <param name = "url"></param>
        /// <param name = "paramName"></param>
        /// <param name = "paramVal"></param>
        /// <returns></returns>
        internal static string Query<T>(string url,
                                      string paramName, string paramVal) where T : ICollection
        {

            // Synchronous GET with a single query string parameter. Errors from DownloadString
            // propagate to the caller.
            WebClient webClient = new WebClient();
            webClient.QueryString.Add(paramName, paramVal);
            var resp = webClient.DownloadString(url);
            return resp;

        }
    }
}
