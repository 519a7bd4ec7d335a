/*
 * Performs a blocking GET by starting WebClient's asynchronous download, then polling every 100 ms
 * for a flag that the completion callback sets.
 */
using System;
using System.Net;
using System.Threading;

namespace TordaLin.Win32.Http
{
    class HttpAgent
    {
        public string HttpGet(String url)
        {
            return HttpGet(new Uri(url));
        }

        public string HttpGet(Uri url)
        {
            using WebClient c = new WebClient();
            String toReturn = "";
            bool isFinished = false;

            c.DownloadStringCompleted += delegate(object sender, DownloadStringCompletedEventArgs e)
            {
                if (e.Error != null)
                {
                    Console.WriteLine(e.Error.Message);
                    // A failed request throws nothing here: it sets the process exit code to 1,
                    // and the method returns an empty string.
                    Environment.ExitCode = 1;
                }
                else
                {
                    toReturn = e.Result;
                    Console.WriteLine(toReturn);
                }
                isFinished = true;
            };

            c.DownloadStringAsync(url);

            while (!isFinished)
            {
                Thread.Sleep(100);
            }

            return toReturn;
        }
    }
}
