/*
 * Sends one HTTP request to a fixed URL and returns the body of a 200 OK response, or returns null
 * and keeps the reason for AccquireLastError. Callers first supply form parameters or a raw body,
 * plus headers, an optional verb and optional certificate leniency. Post then builds the body
 * through GeneratePostData, applies headers through AppendRequestHeaders, writes the bytes and
 * reads the reply. Failures along the way are recorded in LastError rather than thrown, and each
 * later step runs only while LastError is empty. Clear drops the body data and the error but keeps
 * headers, verb and content type.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Collections.Specialized;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace Zalneza.Common.Utils
{
    public class HttpPostAdapter
    {
        #region Members
        /// <summary>
        /// Null when the URL given to the constructor could not be parsed; Post then sends nothing
        /// and returns null.
        /// </summary>
        private Uri RecipientUri = null;
        /// <summary>
        /// When true, Post installs a per-request certificate callback through InitiateSSLTrust.
        /// </summary>
        private bool IgnoreCertificateErrors;
        private NameValueCollection Headers = null;
        /// <summary>
        /// Keys and values are stored already URL-encoded, so GeneratePostData can join them
        /// without encoding them again.
        /// </summary>
        private NameValueCollection Parameters = null;
        private StringBuilder RawPostData = null;
        private string Method;
        /// <summary>
        /// Holds the most recent failure message. Post clears it at the start of each call as long
        /// as RecipientUri is set, so a constructor error survives only when the URL was unusable.
        /// </summary>
        private string LastError;
        /// <summary>
        /// Applied to the request only when a body is sent; InsertRawPostData replaces it.
        /// </summary>
        private string ContentType = "application/x-www-form-urlencoded";
        #endregion

        #region Constructors and Destructor
        public HttpPostAdapter(string AUrl) : this(AUrl, false) { }
        public HttpPostAdapter(string AUrl, bool IgnoreCertificateErrors)
        {
            this.IgnoreCertificateErrors = IgnoreCertificateErrors;
            try
            {
                // An invalid or relative URL throws here; the message is kept instead of letting
                // the constructor fail.
                RecipientUri = new Uri(AUrl);
            }
            catch (Exception exc)
            {
                RecipientUri = null;
                LastError = string.Format("HttpPostAdapter->Constructor: {0}", exc.Message);
            }
        }
        ~HttpPostAdapter()
        {
            Clear();
        }
        #endregion

        #region Methods
        public void AppendPostParameter(string Name, string Value)
        {
            if (Parameters == null)
                Parameters = new NameValueCollection();

            // Removing the encoded name first makes a repeated name replace its value;
            // NameValueCollection.Add alone would join both values with a comma.
            if (Parameters.Count > 0)
                Parameters.Remove(HttpUtility.UrlEncode(Name));
            Parameters.Add(HttpUtility.UrlEncode(Name), HttpUtility.UrlEncode(Value));
        }

        public string AcquirePostParameter(string Name)
        {
            if (Parameters == null)
                Parameters = new NameValueCollection(); 

            // The lookup encodes the name the same way AppendPostParameter stored it, then decodes
            // the stored value. An empty or null name gives null.
            return (string.IsNullOrEmpty(Name)) ? null : HttpUtility.UrlDecode(Parameters[HttpUtility.UrlEncode(Name)]);
        }

        public void AppendHttpHeader(string Name, string Value)
        {
            if (Headers == null)
                Headers = new NameValueCollection();

            // A repeated header name overwrites the earlier value rather than adding a second one.
            if (Headers[Name] != null)
                Headers[Name] = Value; //replace value
            else
                Headers.Add(Name, Value);
        }

        public void SetHttpMethod(string Verb)
        {
            Method = Verb;
        }

        public void InsertRawPostData(string ContentType, string RawData)
        {
            if (RawPostData == null)
                RawPostData = new StringBuilder();
            // Length is reset so each call replaces earlier raw data instead of appending to it.
            RawPostData.Length = 0;
            RawPostData.Append(RawData);
            // This content type stays set even after Clear, which resets only the data.
            this.ContentType = ContentType;
        }

        public void Clear()
        {
            if (Parameters != null)
            {
                Parameters.Clear();
                Parameters = null;
            }
            if (RawPostData != null)
            {
                RawPostData.Length = 0;
                RawPostData = null;
            }
            LastError = null;
        }

        public string Post()
        {
            // The body is built before the URL check. Raw data wins over form parameters when both
            // are present.
            string PostData = GeneratePostData();
            if (RecipientUri != null)
                LastError = null;

            if (RecipientUri != null && string.IsNullOrEmpty(LastError))
            {
                //******************************************
                //STEP 1:  Create request object
                //******************************************
                WebRequest ARequest = WebRequest.Create(RecipientUri.ToString());
                // The cast yields null for a non-HTTP request. InitiateSSLTrust then records the
                // exception in LastError, so no response is read and null is returned.
                if (IgnoreCertificateErrors)
                    InitiateSSLTrust(ARequest as HttpWebRequest);
                // With no verb set, a request without a body defaults to GET; the body branch
                // below switches that default to POST.
                ARequest.Method = (Method == null) ? "GET" : Method;
                AppendRequestHeaders(ARequest);
                
                if (!string.IsNullOrEmpty(PostData))
                {
                    ARequest.Method = Method == null ? "POST" : Method;
                    // ContentLength must be the UTF-8 byte count, not the character count; for
                    // example "name=é" is 6 characters but 7 bytes.
                    byte[] bytes = Encoding.UTF8.GetBytes(PostData);
                    ARequest.ContentType = ContentType;
                    ARequest.ContentLength = bytes.Length;

                    //******************************************
                    //STEP 2:  Transfer the data to the server
                    //******************************************
                    Stream RequestStream = null;

                    try
                    {
                        // Writing to the request stream sends the body. The stream is closed in
                        // finally whether or not the write succeeded.
                        RequestStream = ARequest.GetRequestStream();
                        RequestStream.Write(bytes, 0, bytes.Length);
                    }
                    catch (Exception exc)
                    {
                        LastError = string.Format("HttpPostAdapter->Post(): {0}", exc.Message);
                    }
                    finally
                    {
                        if (RequestStream != null)
                            RequestStream.Close();
                    }
                }
                
                // Only a request with no recorded error so far goes on to read the response.
                if (string.IsNullOrEmpty(LastError))
                {
                    string Response = null;
                    WebResponse WebResponse = null;
                    //******************************************
                    //STEP 3:  Receive the Response            
                    //******************************************
                    try
                    {
                        // GetResponse throws WebException for error status codes; the handler
                        // below turns the server's status and error body into LastError.
                        WebResponse = ARequest.GetResponse();
                    }
                    catch (WebException exc)
                    {
                        //Access the response which contains the
                        //detailed error returned by the server
                        string SubResponse = null;
                        try
                        {
                            // The server's error body is read when available. Any failure reading
                            // it, including a missing response, leaves it null.
                            SubResponse = new StreamReader(exc.Response.GetResponseStream()).ReadToEnd();
                        }
                        catch(Exception )
                        {
                            SubResponse = null;
                        }
                        // Without an HTTP response, such as for a connection failure, only the
                        // exception message is kept.
                        HttpWebResponse ErrorResponse = exc.Response as HttpWebResponse;
                        if (ErrorResponse != null)
                            LastError = string.Format("HttpPostAdapter->Post->GetResponse(): {0} - {1}: {2}",
                                ErrorResponse.StatusCode,
                                ErrorResponse.StatusDescription,
                                SubResponse);
                        else
                            LastError = string.Format("HttpPostAdapter->Post->GetResponse(): {0}", exc.Message);
                        if (exc.Response != null)
                            exc.Response.Close();
                    }
                    catch (Exception exc)
                    {
                        LastError = string.Format("HttpPostAdapter->Post(): GetResponse(): {0}", exc.Message);
                        WebResponse = null;
                    }

                    //***************************************************************
                    //STEP 4:  Read in the response returned from the server
                    //***************************************************************
                    if (WebResponse != null && ((HttpWebResponse)WebResponse).StatusCode == HttpStatusCode.OK)
                    {
                        // Reader, stream and response are each closed in finally, even when
                        // reading fails part way through.
                        Stream HttpWebResponseStream = null;
                        StreamReader StreamReader = null;
                        try
                        {
                            HttpWebResponseStream = WebResponse.GetResponseStream();
                            StreamReader = new StreamReader(HttpWebResponseStream);
                            Response = StreamReader.ReadToEnd();
                        }
                        catch (Exception exc)
                        {
                            LastError = string.Format("HttpPostAdapter->Post(): GetResponseStream(): {0}", exc.Message);
                        }
                        finally
                        {
                            if (StreamReader != null)
                                StreamReader.Close();
                            if (HttpWebResponseStream != null)
                                HttpWebResponseStream.Close();
                            if (WebResponse != null)
                                WebResponse.Close();
                        }

                        // The body is returned only when reading raised no error; otherwise
                        // control falls through to return null.
                        if (string.IsNullOrEmpty(LastError))
                            return Response;
                    }
                    else if (WebResponse != null)
                    {
                        //***********************************************
                        //STEP 3 ALT: Status code was non-OK from server
                        //***********************************************
                        LastError = string.Format("HttpPostAdapter->Post(): StatusCodeCheck: {0} {1} {2}",
                            ((HttpWebResponse)WebResponse).StatusCode.ToString(),
                            ((HttpWebResponse)WebResponse).StatusDescription,
                            LastError);

                        // A non-OK status such as 201 Created is recorded with any earlier error
                        // appended. The response is closed here since it was never read.
                        if (WebResponse != null)
                            WebResponse.Close();
                    }
                }
            }
            // Reached for an unusable URL, any recorded error, or a non-OK status.
            return null;
        }

        private void AppendRequestHeaders(WebRequest Request)
        {
            // Headers are copied on every Post, and a request header with the same name is
            // overwritten.
            if (Headers == null || Headers.Count <= 0)
                return;
            if (Request == null)
                return;

            foreach (string key in Headers.Keys)
            {
                if (Request.Headers[key] != null)
                    Request.Headers[key] = Headers[key]; //replace value
                else Request.Headers.Add(key, Headers[key]);
            }
        }

        public void InitiateSSLTrust(HttpWebRequest ARequest)
        {
            try
            {
                //Accept certificate errors only for this request to the recipient host
                string TrustedHost = (RecipientUri != null) ? RecipientUri.Host : null;
                // The callback accepts a certificate with no policy errors. Any other certificate
                // is accepted only when the sender is a WebRequest whose host matches the
                // constructor URL's host, ignoring case.
                ARequest.ServerCertificateValidationCallback =
                    new System.Net.Security.RemoteCertificateValidationCallback(
                    delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
                    {
                        if (sslPolicyErrors == SslPolicyErrors.None)
                            return true;
                        WebRequest Request = sender as WebRequest;
                        return Request != null && TrustedHost != null
                            && string.Equals(Request.RequestUri.Host, TrustedHost, StringComparison.OrdinalIgnoreCase);
                    });
            }
            catch (Exception exc)
            {
                // Failures here are stored, not thrown; Post then skips reading the response.
                LastError = exc.Message;
            }
        }

        public string AccquireLastError()
        {
            // Returns an empty string instead of null when no error is recorded.
            return LastError == null ? string.Empty : LastError;
        }
        #endregion

        #region Private Methods
        private string GeneratePostData()
        {
            // Raw data takes priority; form parameters are used only when no raw data is set.
            if (RawPostData != null && RawPostData.Length > 0)
                return RawPostData.ToString();
            else if (Parameters != null && Parameters.Count > 0)
            {
                StringBuilder ABuilder = new StringBuilder();
                for (int i = 0; i < Parameters.Count; i++)
                {
                    if (i > 0)
                        ABuilder.Append("&");
                    // Keys and values are joined as stored, already encoded; for example a = "x y"
                    // and b = "1" give "a=x+y&b=1".
                    ABuilder.AppendFormat("{0}={1}", Parameters.GetKey(i), Parameters.Get(Parameters.GetKey(i)));
                }
                return ABuilder.ToString();
            }
            // An empty body makes Post send no body and default to GET.
            return string.Empty;
        }
        #endregion
    }
}
