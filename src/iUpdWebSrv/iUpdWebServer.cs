/*
 * Serves files over HttpListener at Port on every host name. Start registers the prefix and begins
 * a single asynchronous accept. Each OnRequest callback begins the next accept before it answers,
 * so requests keep being taken until Stop closes the listener.
 */
using System;
using System.IO;
using System.Net;

namespace iUpdWebSrv
{
    // The client update web server: a GET of a file under RootDir answers its bytes, anything else 404
    public class iUpdWebServer
    {
        #region Variablen
        public String RootDir;
        public Int32 Port;
        private HttpListener theListener = new HttpListener();
        #endregion

        public void Start()
        {
            // RootDir and Port must be set before Start, and Start may be called only once,
            // because the prefix is added to the same listener each time.
            theListener.Prefixes.Add("http://+:" + Port.ToString() + "/");
            theListener.Start();
            theListener.BeginGetContext(OnRequest, null);
        }

        public void Stop()
        {
            theListener.Close();
        }

        public Boolean IsRunning()
        {
            return theListener.IsListening;
        }

        private void OnRequest(IAsyncResult inResult)
        {
            try
            {
                HttpListenerContext theContext = theListener.EndGetContext(inResult);
                // The next accept is begun first, so a slow file read does not hold up other
                // clients.
                theListener.BeginGetContext(OnRequest, null);
                // The URL path is unescaped, stripped of its leading slash and resolved against
                // RootDir, so "/client.upd" becomes RootDir\client.upd and ".." segments are
                // resolved here.
                String FileName = Path.GetFullPath(Path.Combine(RootDir, Uri.UnescapeDataString(theContext.Request.Url.AbsolutePath).TrimStart('/')));
                // Only a GET of an existing file whose full path still lies inside RootDir is
                // served. A path that resolves outside RootDir, a missing file or any other method
                // answers 404.
                if (theContext.Request.HttpMethod == "GET" && FileName.StartsWith(Path.GetFullPath(RootDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar) && File.Exists(FileName))
                {
                    Byte[] FileBytes = File.ReadAllBytes(FileName);
                    theContext.Response.ContentLength64 = FileBytes.Length;
                    theContext.Response.OutputStream.Write(FileBytes, 0, FileBytes.Length);
                }
                else
                {
                    theContext.Response.StatusCode = 404;
                }
                // Closing the response sends it; when the body is written, ContentLength64 was set
                // beforehand to the file's length.
                theContext.Response.Close();
            }
            catch (Exception)
            {   // the server has been stopped, or the client has gone
            }
        }
    }
}
