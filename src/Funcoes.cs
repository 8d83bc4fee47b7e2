/*
 * Exposes to COM a set of helpers that a windowed host calls with its window handle and a message
 * number. Each network helper starts its work without waiting for it and later sends its text
 * result to that window through SendString. SendString passes the parameter and result strings as
 * pointers to unmanaged UTF-16 copies, and splits results over 32000 characters into pieces framed
 * by two marker messages. Other members show a tray balloon, open a URL through the shell, convert
 * a time to local time and append lines to a size-capped log file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace LaybackThreads
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("LaybackThreads.Funcoes")]
    public class Funcoes
    {
        /// <summary>
        /// SendMessageW blocks until the target window's procedure has handled the message, which
        /// is what lets SendString free each unmanaged buffer right after the call returns.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessageW", SetLastError = true)]
        public static extern int SendMessageW(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Replaces the process-wide protocol setting used by ServicePointManager-based classes
        /// such as WebClient with TLS 1.2 alone, so it must run before Download if the server needs
        /// that version.
        /// </summary>
        public void SetaSSL()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Creates a new tray icon on each call, loading logo.ico relative to the current
        /// directory, and shows its balloon; the icon is disposed only when the balloon is closed
        /// or clicked, so it stays in the tray until one of those events fires. A null title or
        /// body leaves that field at its default.
        /// </summary>
        public void NotificacaoBOT(string title, string body)
        {
            NotifyIcon notifyIcon = new NotifyIcon();
            notifyIcon.Visible = true;
            notifyIcon.Icon = new Icon("logo.ico");
            if (title != null)
                notifyIcon.BalloonTipTitle = title;
            if (body != null)
                notifyIcon.BalloonTipText = body;
            notifyIcon.BalloonTipClosed += (sender, args) => dispose(notifyIcon);
            notifyIcon.BalloonTipClicked += (sender, args) => dispose(notifyIcon);
            notifyIcon.ShowBalloonTip(0);
        }

        private void dispose(NotifyIcon notifyIcon)
        {
            notifyIcon.Dispose();
        }

        /// <summary>
        /// Starts of_ping without awaiting it, so this returns at once and the round-trip time
        /// reaches al_handle later as a message.
        /// </summary>
        public void Ping(int al_handle, uint WM_USER, string as_host)
        {
            of_ping(al_handle, WM_USER, as_host);
        }

        /// <summary>
        /// A Utc value is shifted by the machine's offset, e.g. 12:00 UTC becomes 09:00 on a UTC-3
        /// machine; a Local value comes back unchanged, and an Unspecified one is treated as UTC.
        /// </summary>
        public DateTime of_data_TimeZone(DateTime adate)
        {
            return adate.ToLocalTime();
        }

        /// <summary>
        /// With UseShellExecute the shell picks the handler for the string, so a web address opens
        /// in the default browser; a failure to start is rethrown to the caller.
        /// </summary>
        public void OpenUrl(string as_url)
        {
            Process p = new Process();
            try
            {
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.FileName = as_url;
                p.Start();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends one ICMP echo with the default timeout and reports RoundtripTime in milliseconds
        /// as text, e.g. "23", with an empty wParam string.
        /// </summary>
        private async Task of_ping(int al_handle, uint WM_USER, string as_host)
        {
            Ping pingSender = null;
            // Stays "0" when SendPingAsync throws a PingException, so the window then receives "0"
            // instead of a time.
            string ping = "0";
            try
            {
                pingSender = new Ping();
                PingReply reply = await pingSender.SendPingAsync(as_host);
                ping = reply.RoundtripTime.ToString();
            }
            catch (PingException)
            {
            }
            finally
            {
                if (pingSender != null)
                    pingSender.Dispose();
            }
            SendString(al_handle, WM_USER, "", ping);
        }

        /// <summary>
        /// Starts an asynchronous download to as_pasta joined with as_filename and returns at once;
        /// completion, whether it succeeded or failed, is routed to of_Download with the full
        /// target path. A malformed as_url throws from the Uri constructor before the try block and
        /// reaches the caller, while exceptions thrown by DownloadFileAsync itself are swallowed.
        /// </summary>
        public void Download(int al_handle, uint WM_USER, string as_url, string as_pasta, string as_filename)
        {
            WebClient wc = new WebClient();
            Uri uri = new Uri(as_url);
            string pastaArquivo = Path.Combine(as_pasta, as_filename);
            try
            {

                wc.DownloadFileCompleted += (sender, e) => of_Download(
                        al_handle,
                        WM_USER,
                        pastaArquivo,
                        e
                    );
                wc.DownloadFileAsync(uri, pastaArquivo);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs from the DownloadFileCompleted event and sends the saved file's full path when
        /// e.Error is null; if the download failed, it sends an empty result instead.
        /// </summary>
        public void of_Download(int al_handle, uint WM_USER, string as_filename, AsyncCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                SendString(al_handle, WM_USER, "", "");
            }
            else
            {
                SendString(al_handle, WM_USER, "", as_filename);
            }
        }

        //Start Requests
        public void PostBetfair(int al_handle, uint WM_USER, string as_param, string as_host_aposta, string as_json_post, string as_keyapp, string as_session)
        {
            // Starts Post without awaiting it, so this returns before the response arrives;
            // as_param comes back as the wParam string alongside the body.
            Post(al_handle, WM_USER, as_param, as_host_aposta, as_json_post, as_keyapp, as_session);
        }

        /// <summary>
        /// Posts the JSON text with the application and session values as custom headers. The
        /// response body goes to the window whatever its status code, so an HTTP error body is
        /// delivered like a normal result. On an exception, including the 15-second timeout, a
        /// substitute response is built, and the body sent is empty.
        /// </summary>
        public async Task Post(int al_handle, uint WM_USER, string as_param, string as_url, string as_json_post, string as_keyapp, string as_session)
        {
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
            };

            using (HttpClient httpClient = new HttpClient(handler))
            {
                httpClient.Timeout = TimeSpan.FromSeconds(15);

                // StringContent given only an encoding gets a text/plain; charset=utf-8 content
                // type, not application/json.
                StringContent httpContent = new StringContent(as_json_post, Encoding.UTF8);

                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Add("X-Application", as_keyapp);
                httpClient.DefaultRequestHeaders.Add("X-Authentication", as_session);
                // The handler's AutomaticDecompression already undoes gzip or deflate bodies, so
                // ReadAsStringAsync below gets plain text.
                httpClient.DefaultRequestHeaders.Add("Accept-Encoding", "gzip, deflate");
                httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");

                HttpResponseMessage responseMessage = null;
                try
                {
                    responseMessage = await httpClient.PostAsync(as_url, httpContent);
                }
                catch (Exception ex)
                {
                    if (responseMessage == null)
                        responseMessage = new HttpResponseMessage();

                    responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                    // A reason phrase may hold no line break, so it takes the message, not the stack trace.
                    responseMessage.ReasonPhrase = string.Format("RestHttpClient.SendRequest failed: {0}", ex.Message);
                }

                // Reads the body synchronously with .Result after the response has arrived; a null
                // Content yields an empty string.
                string ls_json = responseMessage.Content != null ? responseMessage.Content.ReadAsStringAsync().Result : "";

                // A handle of zero or less skips the callback, so the request still runs but its
                // result is dropped.
                if (al_handle > 0)
                {
                    SendString(al_handle, WM_USER, as_param, ls_json);
                }
            }
        }

        public void PossuiStream(int al_handle, uint WM_USER, string as_host_aposta)
        {
            // Starts GetPossuiStream without awaiting it; the body arrives later at al_handle.
            GetPossuiStream(al_handle, WM_USER, as_host_aposta);
        }

        /// <summary>
        /// Sends a plain GET with browser-like Accept, language, Origin and Referer headers and no
        /// explicit timeout, so the HttpClient default of 100 seconds applies. The body goes back
        /// with an empty wParam string, unlike Post and GetApiLayback, which echo as_param.
        /// </summary>
        private static async Task GetPossuiStream(int al_handle, uint WM_USER, string as_url)
        {

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
                httpClient.DefaultRequestHeaders.Add("Accept-Language", "pt-BR,pt;q=0.9,en-US;q=0.8,en;q=0.7,es;q=0.6");
                httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
                httpClient.DefaultRequestHeaders.Add("Origin", "https://www.betfair.com");
                httpClient.DefaultRequestHeaders.Add("Referer", "https://www.betfair.com/");

                HttpResponseMessage responseMessage = null;
                try
                {
                    responseMessage = await httpClient.GetAsync(as_url);
                }
                catch (Exception ex)
                {
                    if (responseMessage == null)
                        responseMessage = new HttpResponseMessage();

                    responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                    responseMessage.ReasonPhrase = string.Format("RestHttpClient.SendRequest failed: {0}", ex);
                }

                string ls_json = responseMessage.Content != null ? responseMessage.Content.ReadAsStringAsync().Result : "";

                if (al_handle > 0)
                {
                    SendString(al_handle, WM_USER, "", ls_json);
                }

            }

        }

        public void Timeline(int al_handle, uint WM_USER, string as_host_aposta, string as_json_post)
        {
            // Starts GetTimeline without awaiting it, so the call returns before any response.
            GetTimeline(al_handle, WM_USER, as_host_aposta, as_json_post);
        }

        /// <summary>
        /// Uses the same request shape as GetPossuiStream: a GET to as_url with fixed browser-like
        /// headers, and a result sent with an empty wParam string.
        /// </summary>
        private static async Task GetTimeline(int al_handle, uint WM_USER, string as_url, string as_json_post)
        {

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
                httpClient.DefaultRequestHeaders.Add("Accept-Language", "pt-BR,pt;q=0.9,en-US;q=0.8,en;q=0.7,es;q=0.6");
                httpClient.DefaultRequestHeaders.Add("Connection", "keep-alive");
                httpClient.DefaultRequestHeaders.Add("Origin", "https://www.betfair.com");
                httpClient.DefaultRequestHeaders.Add("Referer", "https://www.betfair.com/");

                HttpResponseMessage responseMessage = null;
                try
                {
                    responseMessage = await httpClient.GetAsync(as_url);
                }
                catch (Exception ex)
                {
                    if (responseMessage == null)
                        responseMessage = new HttpResponseMessage();

                    responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                    responseMessage.ReasonPhrase = string.Format("RestHttpClient.SendRequest failed: {0}", ex);
                }

                string ls_json = responseMessage.Content != null ? responseMessage.Content.ReadAsStringAsync().Result : "";

                if (al_handle > 0)
                {
                    SendString(al_handle, WM_USER, "", ls_json);
                }

            }
        }

        public void GraficoSofa(int al_handle, uint WM_USER, string as_host_aposta, string as_json_post)
        {
            GetGraficoSofa(al_handle, WM_USER, as_host_aposta, as_json_post);
        }

        /// <summary>
        /// Differs from the other GET helpers only in its headers: it accepts any media type, sends
        /// cache-control max-age=0 to ask caches to revalidate, and uses a different fixed Origin
        /// and Referer.
        /// </summary>
        private static async Task GetGraficoSofa(int al_handle, uint WM_USER, string as_url, string as_json_post)
        {

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Accept", "*/*");
                httpClient.DefaultRequestHeaders.Add("Accept-Language", "pt-BR,pt;q=0.9,en-US;q=0.8,en;q=0.7,es;q=0.6");
                httpClient.DefaultRequestHeaders.Add("cache-control", "max-age=0");
                httpClient.DefaultRequestHeaders.Add("Origin", "https://www.sofascore.com");
                httpClient.DefaultRequestHeaders.Add("Referer", "https://www.sofascore.com/");

                HttpResponseMessage responseMessage = null;
                try
                {
                    responseMessage = await httpClient.GetAsync(as_url);
                }
                catch (Exception ex)
                {
                    if (responseMessage == null)
                        responseMessage = new HttpResponseMessage();

                    responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                    responseMessage.ReasonPhrase = string.Format("RestHttpClient.SendRequest failed: {0}", ex);
                }

                string ls_json = responseMessage.Content != null ? responseMessage.Content.ReadAsStringAsync().Result : "";

                if (al_handle > 0)
                {
                    SendString(al_handle, WM_USER, "", ls_json);
                }

            }
        }

        /// <summary>
        /// Starts GetApiLayback without awaiting it; the body reaches al_handle later with as_param
        /// as the wParam string.
        /// </summary>
        public void ApiLayback(int al_handle, uint WM_USER, string as_param, string aToken, string as_host_aposta)
        {
            try
            {
                GetApiLayback(al_handle, WM_USER, as_param, aToken, as_host_aposta);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Sends a GET with the token header and a 60-second timeout, four times Post's 15, and
        /// echoes as_param back with the body as Post does.
        /// </summary>
        private static async Task GetApiLayback(int al_handle, uint WM_USER, string as_param, string aToken, string as_url)
        {
            HttpResponseMessage responseMessage = null;
            string ls_json;
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.Timeout = TimeSpan.FromSeconds(60);
                httpClient.DefaultRequestHeaders.Add("Accept", "*/*");
                httpClient.DefaultRequestHeaders.Add("token", aToken);
                try
                {
                    responseMessage = await httpClient.GetAsync(as_url);
                }
                catch (Exception ex)
                {
                    if (responseMessage == null)
                        responseMessage = new HttpResponseMessage();

                    responseMessage.StatusCode = HttpStatusCode.InternalServerError;
                    responseMessage.ReasonPhrase = string.Format("RestHttpClient.SendRequest failed: {0}", ex);
                }

                ls_json = responseMessage.Content != null ? responseMessage.Content.ReadAsStringAsync().Result : "";


                if (al_handle > 0)
                {
                    SendString(al_handle, WM_USER, as_param, ls_json);
                }

            }
        }

        /// <summary>
        /// Passes each string as a pointer to a newly allocated, null-terminated UTF-16 copy in
        /// unmanaged memory. Because SendMessageW waits for the window to handle the message, each
        /// buffer is freed right after the call, so the receiver has to copy the text while
        /// handling it.
        /// </summary>
        [STAThread]
        public static void SendString(int al_handle, uint WM_USER, string wParam, string sMsg)
        {
            IntPtr hWnd = new IntPtr(al_handle); //aptrToHwnd
            IntPtr lParam;
            IntPtr wParamStr;

            // Results over 32000 characters go out as a sequence: a "1" message, one message per
            // piece, then a "2" message, all with the same wParam string. A 70000-character result
            // makes 1 + 3 + 1 = 5 sends, with pieces of 32000, 32000 and 6000; exactly 32000
            // characters still go in one message.
            if (sMsg.Length > 32000)
            {
                List<string> parts = ChunksUpto(sMsg, 32000);
                lParam = Marshal.StringToHGlobalUni("1");
                // Allocated once and reused for every send in the sequence, then freed only after
                // the closing marker.
                wParamStr = Marshal.StringToHGlobalUni(wParam);
                SendMessageW(hWnd, WM_USER, wParamStr, lParam);
                Marshal.FreeHGlobal(lParam);

                foreach (string item in parts)
                {
                    lParam = Marshal.StringToHGlobalUni(item);
                    SendMessageW(hWnd, WM_USER, wParamStr, lParam);
                    Marshal.FreeHGlobal(lParam);
                }

                lParam = Marshal.StringToHGlobalUni("2");
                SendMessageW(hWnd, WM_USER, wParamStr, lParam);
                Marshal.FreeHGlobal(lParam);
                Marshal.FreeHGlobal(wParamStr);

            }
            else
            {
                lParam = Marshal.StringToHGlobalUni(sMsg);
                wParamStr = Marshal.StringToHGlobalUni(wParam);
                SendMessageW(hWnd, WM_USER, wParamStr, lParam);
                Marshal.FreeHGlobal(lParam);
                Marshal.FreeHGlobal(wParamStr);
            }
        }
        //End Requests

        private static List<string> ChunksUpto(string x, int maxChunkSize)
        {
            // Cuts x into consecutive pieces of maxChunkSize characters with a shorter last piece.
            // At length 70000 and size 32000, the starts are 0, 32000 and 64000, and 64000 + 32000
            // is not below 70000, so the last piece is Substring(64000), 6000 characters. An empty
            // string yields an empty list.
            List<string> p = new List<string>();
            for (int i = 0; i < x.Length; i += maxChunkSize)
            {
                if (i + maxChunkSize < x.Length) p.Add(x.Substring(i, maxChunkSize));
                else p.Add(x.Substring(i));
            }
            return p;
        }

        /// <summary>
        /// Appends one line with a timestamp, the managed heap size and the two strings to
        /// Logs/BetfairData.log under the current directory. The Logs folder must already exist,
        /// since FileMode.Append creates the file but not the directory.
        /// </summary>
        public static void GravaLog(String funcao, String acao)
        {
            String localLogFile;
            // Day-first date with 24-hour time and milliseconds; the slashes are culture-dependent
            // date separators in a custom format string.
            String curMsg = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff");
            localLogFile = Directory.GetCurrentDirectory() + "/Logs" + "/BetfairData.log";

            var fi1 = new FileInfo(localLogFile);
            if (fi1.Exists)
            {
                var size1 = fi1.Length;

                // The size check runs before each write, so the file can pass 1000000 bytes by one
                // entry, and it is then recreated holding a single empty line before the new entry
                // is appended.
                if (size1 > 1000000)
                {
                    FileStream fs1 = new FileStream(localLogFile, FileMode.Create);
                    StreamWriter m_streamWriter = new StreamWriter(fs1);
                    try
                    {
                        m_streamWriter.WriteLine("");
                    }
                    finally
                    {
                        m_streamWriter.Flush();
                        m_streamWriter.Close();
                        fs1.Close();
                    }
                }
            }

            FileStream fs = new FileStream(localLogFile, FileMode.Append);
            StreamWriter m_streamWriter2 = new StreamWriter(fs);

            try
            {
                // GC.GetTotalMemory(true) forces a full collection before measuring, so each log
                // call pays for a garbage collection; the value logged is in bytes.
                m_streamWriter2.WriteLine(curMsg + " | " + GC.GetTotalMemory(true).ToString() + " | Função: " + funcao + " | Ação: " + acao);
            }
            finally
            {
                m_streamWriter2.Flush();
                m_streamWriter2.Close();
                fs.Close();
            }
        }
    }
}
