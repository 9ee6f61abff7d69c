/*
 * Sends one HTTP request with an optional UTF-8 body and returns the whole response body decoded
 * as UTF-8 text.
 */
using System.IO;
using System.Net;
using System.Text;

namespace DressmakerCourier
{
    // Plain HTTP to the relay. A network fault or an error status surfaces as a WebException.
    internal static class Http
    {
        public static string Send(string method, string url, string body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // A null body, as in Relay's GET, opens no request stream and sets no length.
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                // The length counts UTF-8 bytes, not characters: "é" is one character but two
                // bytes.
                request.ContentLength = bytes.Length;
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
