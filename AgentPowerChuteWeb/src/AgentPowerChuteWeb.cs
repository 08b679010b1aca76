/*
 * Reads UPS state by scraping the HTML of a PowerChute Business Edition web console. Each public
 * query calls getWebResponse, which logs in with a form POST, takes a session key from the login
 * reply, loads the original frame and returns the status page. Problems found before the status
 * page is read come back as text starting with "Error:", which the public methods turn into
 * AgentException. getValue then pulls one table cell out of the page by its label. Nothing is
 * cached between calls, so every query repeats the full login.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;

namespace MyUPSMonitor
{
    /// <summary>
    /// Carries the error text of a failed agent query; the protected constructor supports
    /// deserialization under [Serializable].
    /// </summary>
    [Serializable]
    public class AgentException : Exception
    {
        public AgentException()
        { }

        public AgentException(string message)
            : base(message)
        { }

        public AgentException(string message, Exception inner)
            : base(message, inner)
        { }

        protected AgentException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        { }
    }


    public class MyUPSAgent
    {
        /// <summary>
        /// Accepts a certificate only when no SSL policy error is reported, so a chain or name
        /// error makes the HTTPS request fail.
        /// </summary>
        public static bool ValidateServerCertificate(
      object sender,
      X509Certificate certificate,
      X509Chain chain,
      SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private static String getValue(string key, string myResponse)
        {
            // The key is used as a regex pattern, not escaped. For "Runtime Remaining</td>\n
            // \r\n<td class=v>42 min<", the optional line break takes "\n", ".*" takes the spaces,
            // "[^>]+>" takes the td tag, and the group captures "42 min".
            Regex r = new Regex(key + @"<\/td>\r?\n?.*\r\n[^>]+>([^<]+)<", RegexOptions.IgnoreCase);
            Match m = r.Match(myResponse);
            // With no match the group value is empty, so the result is an empty string; only the
            // two entities shown are replaced.
            return m.Groups[1].Value.Replace("&nbsp;", " ").Replace("&deg;", "°");
        }

        private static string getWebResponse(string myURLBase, string myUserName, string myPassword)
        {
            // This callback is set on ServicePointManager, so it applies to every later HTTPS
            // request in the process, not just this one.
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidateServerCertificate);
            // Step 1) Since every session is new, we need to login again and again
            HttpWebRequest myWebRequest = (HttpWebRequest)WebRequest.Create(myURLBase + "/j_security_check");

            // Set Method to POST
            myWebRequest.Method = "POST";

            // Construct a message string containing the username and password
            string message = "j_username=" + HttpUtility.UrlEncode(myUserName) +
                             "&j_password=" + HttpUtility.UrlEncode(myPassword);
            // Set the ContentLength property of the WebRequest
            myWebRequest.ContentLength = Encoding.UTF8.GetByteCount(message);

            // Set the ContentType property of the WebRequest
            myWebRequest.ContentType = "application/x-www-form-urlencoded";

            // Get the request stream.
            Stream myStream;
            try
            {
                myStream = myWebRequest.GetRequestStream();
            }
            catch
            {
                // Only a failure to open the request stream becomes an error string; failures in
                // GetResponse below propagate as exceptions.
                return"Error: Getting WEB response.";
            }

            // Write message to the request stream.
            StreamWriter writer = new StreamWriter(myStream);
            writer.Write(message);
            writer.Close();
            myStream.Close();

            // Step 2) Get the response from the server
            WebResponse myWebResponse = myWebRequest.GetResponse();
            Stream receiveStream = myWebResponse.GetResponseStream();
            StreamReader readStream = new StreamReader(receiveStream);
            string Response = readStream.ReadToEnd();
            readStream.Close();
            receiveStream.Close();
            myWebResponse.Close();

            if (Response.IndexOf("That is not a valid username and password") > -1)
            {
                return "Error: Invalid Username or password";
            }

            // A reply that is not a failed login but lacks the console title is reported as
            // unexpected.
            if (!(Response.IndexOf("<title>PowerChute Business Edition</title>") >= 1))
            {
                return "Error: Unexpected answer.";
            }

            // Get frame original
            Regex r = new Regex(@"frame\ssrc\=\""\/original;([^""]+)", RegexOptions.IgnoreCase);
            Match m = r.Match(Response);
            // The key is the text after "/original;" in a frame src, up to the closing quote; with
            // no such frame it is empty.
            string key = m.Groups[1].Value;

            //NEED TO GET all frames first
            myWebRequest = (HttpWebRequest)WebRequest.Create(myURLBase + "/original;" + key);
            myWebRequest.Method = "GET";
            myWebResponse = myWebRequest.GetResponse();
            receiveStream = myWebResponse.GetResponseStream();
            readStream = new StreamReader(receiveStream);
            Response = readStream.ReadToEnd();
            readStream.Close();
            receiveStream.Close();
            myWebResponse.Close();

            // The status page is requested with the same key as the frame before it.
            myWebRequest = (HttpWebRequest)WebRequest.Create(myURLBase + "/status;" + key);
            myWebRequest.Method = "GET";
            myWebResponse = myWebRequest.GetResponse();
            receiveStream = myWebResponse.GetResponseStream();
            readStream = new StreamReader(receiveStream);
            string myResponse = readStream.ReadToEnd();
            readStream.Close();
            receiveStream.Close();
            myWebResponse.Close();

            return myResponse;
        }

        public static int GetMinutesRemaining(string URLBase, string UserName, string Password)
        {
            string myResponse = getWebResponse(URLBase, UserName, Password);

            // A status page shorter than six characters makes Substring throw instead of being
            // checked.
            if (myResponse.Substring(0, 6) == "Error:")
            {
                throw new AgentException(myResponse);
            }

            //get runtime
            string temp = getValue("Runtime Remaining", myResponse);
            int myMinutes;
            // Only the first space-separated token is parsed: "42 min" gives 42. An empty or
            // non-numeric cell fails TryParse.
            if (int.TryParse(temp.Split(' ')[0], out myMinutes))
            {
                return myMinutes;
            }
            else
            {
                throw new AgentException("Error: Unexpected result from WEB request!");
            }

        }

        public static bool IsOnBattery(string URLBase, string UserName, string Password)
        {
            string myResponse = getWebResponse(URLBase, UserName, Password);
            if (myResponse.Substring(0, 6) == "Error:")
            {
                throw new AgentException(myResponse);
            }

            // The cell text is lower-cased before comparing, so "On Battery" returns true.
            return getValue("Device Status", myResponse).ToLower() == "on battery";
        }

        public static string GetStatus(string URLBase, string UserName, string Password)
        {
            string myResponse = getWebResponse(URLBase, UserName, Password);
            if (myResponse.Substring(0, 6) == "Error:")
            {
                throw new AgentException(myResponse);
            }

            // Returns the raw cell text, or an empty string if the label is not found.
            return getValue("Device Status", myResponse);
        }

    }
}
