/*
 * Turns a command and its arguments into HTTP GET requests to an analytics endpoint. Each request
 * carries the machine's IPv4 address, an adapter MAC address, the project secret, the version and
 * the platform. Execute is the only public entry. StartNewSession opens a session, blocks until no
 * process named Game remains, then closes the latest session. AddEvent sends one event with
 * optional name/value pairs. The three constructor values are shared by every request, and each
 * request uses a new HttpAgent that blocks until the response arrives.
 */
using System;
using System.Linq;
using System.Text;
using TordaLin.Win32.Http;
using TordaLin.Win32.Utils;
using System.Net.NetworkInformation;
using System.Web;
using System.Diagnostics;
using System.Threading;

namespace TordaLin.Win32.Api
{
    class V1Api
    {
        //Data
        private String projectSecret;
        private String version;
        private String platform;

        //BaseUri
        private String baseUri = "http://www.analytics.example";

        /*******************************************************************************
         * Constructor
         *******************************************************************************/
        public V1Api(String projectSecret, String version, String platform)
        {
            this.projectSecret = projectSecret;
            this.version = version;
            this.platform = platform;
        }

        /*******************************************************************************
         * Logic
         *******************************************************************************/

        private void startNewSession()
        {
            new HttpAgent().HttpGet(
                baseUri
                + "/ApiV1/NewSession?ip=" + UserFingerprinter.GetUserIp()
                + "&macAddress=" + UserFingerprinter.GetUserFingerprint()
                + "&projectSecret=" + projectSecret
                + "&version=" + HttpUtility.UrlEncode(version)
                + "&platform=" + HttpUtility.UrlEncode(platform)
                );
        }

        public void Execute(String command, String [] parameters)
        {
            // Program passes the command in the exact spelling from its legal list, so plain
            // equality matches here.
            if (command == "StartNewSession")
            {
                startNewSession();
                // The session stays open while the watched process runs, because closeSession is
                // reached only after this poll ends, so the caller is blocked for that whole time.
                waitForProcessToTerminate();
                closeSession();
            }
            else if (command == "AddEvent")
            {
                addEvent(parameters);
            }
            else
            {
                throw new ArgumentException("Not sure how to execute " + command);
            }
        }

        private void addEvent(string[] parameters)
        {
            // With no parameters nothing is sent. The first parameter is the event name and any
            // further ones alternate between names and values.
            if (parameters.Length >= 1) {
                String name = parameters[0];
                StringBuilder sb = new StringBuilder();
                String apiCommand = parameters.Length > 1 ? "AddEventWithParams" : "AddEvent";
                sb.Append(
                    baseUri
                    + "/ApiV1/" + apiCommand
                    + "?ip=" + UserFingerprinter.GetUserIp()
                    + "&macAddress=" + UserFingerprinter.GetUserFingerprint()
                    + "&projectSecret=" + projectSecret
                    + "&version=" + HttpUtility.UrlEncode(version)
                    + "&platform=" + HttpUtility.UrlEncode(platform)
                    + "&name=" + HttpUtility.UrlEncode(name));

                if (parameters.Length > 1)
                {
                    for(int paramIndex=1;paramIndex<parameters.Length;++paramIndex){
                        // Integer division pairs the trailing parameters: indexes 1 and 2 give
                        // param1Name and param1Value, and indexes 3 and 4 give param2Name and
                        // param2Value.
                        int paramActualIndex = (paramIndex+1)/2;
                       if (paramIndex%2 == 1) {
                            sb.Append("&param" + paramActualIndex + "Name=" + HttpUtility.UrlEncode(parameters[paramIndex]));
                        } else {
                            sb.Append("&param" + paramActualIndex + "Value=" + HttpUtility.UrlEncode(parameters[paramIndex]));
                        }

                    }
                }

                new HttpAgent().HttpGet(sb.ToString());
            }
        }

        private void closeSession()
        {
            new HttpAgent().HttpGet(
                baseUri
                + "/ApiV1/CloseLatestSession?ip=" + UserFingerprinter.GetUserIp()
                + "&macAddress=" + UserFingerprinter.GetUserFingerprint()
                + "&projectSecret=" + projectSecret
                + "&version=" + HttpUtility.UrlEncode(version)
                + "&platform=" + HttpUtility.UrlEncode(platform)
                );
        }

        /// <summary>
        /// Polls every 100 ms with no timeout, and returns at once if no Game process is running.
        /// </summary>
        private void waitForProcessToTerminate()
        {
            while (Process.GetProcessesByName("Game").Length > 0)
            {
                Thread.Sleep(100);
            }
        }
    }
}
