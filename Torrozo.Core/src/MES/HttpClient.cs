/*
 * Static HTTP helpers for the MES clients. HttpPost and HttpGet use HttpWebRequest and turn every
 * exception into string.Empty, so callers test for an empty reply. PostResponse sends JSON through
 * System.Net.Http.HttpClient, blocks on the result and lets exceptions reach the caller. The class
 * shares its name with System.Net.Http.HttpClient, which is why that type is written out in full
 * below.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Torrozo.Core.MES
{
    class HttpClient
    {
        /// <summary>
        /// Returns the response body. On any exception, such as no answer within the timeout or an
        /// error status, it returns string.Empty, so a non-empty result means the server answered.
        /// </summary>
        public static string HttpPost(string url, IDictionary<string, string> para)
        {
            try
            {
                Encoding encoding = Encoding.UTF8;

                HttpWebRequest http = (HttpWebRequest)WebRequest.Create(url);
                http.Method = "POST";
                http.Accept = "text/html, application/xhtml+xml, */*";
                // Form encoding matches the key=value&key=value body built below.
                http.ContentType = "application/x-www-form-urlencoded ";
                // A timeout of 1000 ms covers both opening the request stream and getting the
                // response. A slower server raises a WebException, which ends as string.Empty.
                http.Timeout = 1000 * 1;
                StringBuilder builder = new StringBuilder();
                int i = 0;
                // Pairs are joined as key=value with '&' before every pair except the first, each value
                // URL-encoded. For example, {lot: A1, userID: u 1} gives "lot=A1&userID=u+1".
                foreach (string key in para.Keys)
                {
                    if (i > 0)
                    {
                        builder.AppendFormat("&{0}={1}", key, WebUtility.UrlEncode(para[key]));
                    }
                    else
                    {
                        builder.AppendFormat("{0}={1}", key, WebUtility.UrlEncode(para[key]));
                    }
                    i++;
                }
                byte[] data = encoding.GetBytes(builder.ToString());
                // ContentLength must be the UTF-8 byte count, not the character count, because
                // non-ASCII characters take more than one byte.
                http.ContentLength = data.Length;

                using (Stream stream = http.GetRequestStream())
                    stream.Write(data, 0, data.Length);

                HttpWebResponse response = (HttpWebResponse)http.GetResponse();

                using (StreamReader rd = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return rd.ReadToEnd();
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// statusCode receives the name of the HttpStatusCode value, such as "OK" or "NotFound". A
        /// non-success status leaves the result empty without throwing. Network failures come out
        /// of .Result as AggregateException.
        /// </summary>
        public static string PostResponse(string url, string postData,out string statusCode)
        {
            string result = string.Empty;
            HttpContent httpContent = new StringContent(postData);
            httpContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            httpContent.Headers.ContentType.CharSet = "utf-8";
            
            using (System.Net.Http.HttpClient client = new System.Net.Http.HttpClient())
            {
             
                // Result blocks the calling thread until the reply arrives.
                var response = client.PostAsync(url, httpContent).Result;
                statusCode = response.StatusCode.ToString();
                if (response.IsSuccessStatusCode)
                {
                    result = response.Content.ReadAsStringAsync().Result;
                }
            }
            return result;
           
        }

        /// <summary>
        /// Uses a 2000 ms timeout. As in HttpPost, a failure returns string.Empty rather than
        /// throwing.
        /// </summary>
        public static string HttpGet(string url)
        {
            string result = string.Empty;
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "GET";
                request.Timeout = 2000;
                HttpWebResponse response = request.GetResponse() as System.Net.HttpWebResponse;
                Stream dataStream = response.GetResponseStream();
                using (StreamReader reader = new StreamReader(dataStream))
                {
                    result = reader.ReadToEnd();
                    return result;
                }
            }
            catch (Exception)
            {
                result = string.Empty;
            }
            return result;

        }
    }

}
