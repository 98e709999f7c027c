/*
 * Runs as a Windows service that announces itself on the local network and serves media listings
 * and file streams to recorders over HTTP. OnStart binds a UDP listener on port 2190, whose
 * background thread records each incoming beacon in the clients table. It then starts a one-minute
 * beacon timer and calls ReadConfiguration, which starts the HttpListener, sends a first beacon,
 * seeds the container cache and sets the file watchers. Every HTTP request enters
 * ListenerCallback, which re-arms the listener and records the caller. It then merges headers and
 * query parameters into one lowercase-keyed Hashtable and runs either a Command handler or a file
 * send. The clients table and containerCache are shared by listener callbacks, the beacon thread,
 * thread-pool rescans and watcher events.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Xml;

namespace TivoPublisherForWHS
{
  /// <summary>
  /// All state lives in instance fields, so this one object serves every request, beacon and cache
  /// thread at once.
  /// </summary>
  public class TivoPublisher : ServiceBase
  {
    /// <summary>
    /// Sink for every log entry; its isDebugMode flag gates the per-request trace writes below.
    /// </summary>
    EventWriter eventwriter = new EventWriter();
    /// <summary>
    /// Used both as the local port that receives other devices' beacons and as the destination port
    /// of this server's own beacon.
    /// </summary>
    const int TIVO_BEACON_SOCKET = 2190;

    private string urlRoot = string.Empty;
    // network control
    private bool EnableFolderBugWorkaround;
    /// <summary>
    /// Listening port; it stays 0 until ReadConfiguration sets it from the registry or the 6103
    /// default, and every beacon advertises it.
    /// </summary>
    private int port;
    /// <summary>
    /// Current listener; ReadConfiguration replaces it on each reload, and ListenerCallback re-arms
    /// whatever instance this field holds at that moment.
    /// </summary>
    private HttpListener http;
    private Socket socket;
    /// <summary>
    /// OnStart replaces this instance with one bound to port 2190 before the receiving thread
    /// starts.
    /// </summary>
    private UdpClient udpListen = new UdpClient();
    // beacon
    private System.Threading.Timer beaconTimer;
    private TimerCallback beaconTimerCallback;
    private int beaconTimerInterval = 1000 * 60;        // send beacon at one minute intervals
    // unique identifier assigned to this server
    private Guid identity;
    // logging
    private Boolean _debug = false;
    // Client Hashtable indexed by Client IP
    private Hashtable clients = new Hashtable();
    
    /// <summary>
    /// Modal form that BlockUntilTerminate shows to hold a request open; OnStop sets its CloseNow
    /// flag.
    /// </summary>
    blockForm blocker = new blockForm();
    // setting: whether to merge recordings from shows'
    // seasons/episodes into same folder (/Videos).  If
    // not, each show's seasons/episodes are kept in separate
    // subfolders named after the show.
    private bool FlattenVideoContainer;

    /// <summary>
    /// Created in InitializeComponent and disposed in Dispose.
    /// </summary>
    private System.ComponentModel.IContainer components;

        /// <summary>
        /// Directory scan results keyed by '&lt;root path&gt;:True' or '&lt;root path&gt;:False',
        /// the text of bool.ToString for the recursion flag, e.g. 'C:\Media\Videos:False'.
        /// BuildCache seeds it, watchers and RefreshClientSettings expire entries, and UpdateCache
        /// refills them on the thread pool.
        /// </summary>
        Hashtable containerCache = new Hashtable();
        /// <summary>
        /// One watcher per media root; SetWatchers disposes and recreates all three on every
        /// configuration read.
        /// </summary>
        FileSystemWatcher musicWatcher = new FileSystemWatcher();
        FileSystemWatcher photosWatcher = new FileSystemWatcher();
        FileSystemWatcher videosWatcher = new FileSystemWatcher();
    /// <summary>
    /// Setting the port does not restart the listener, and the next ReadConfiguration overwrites it
    /// from the registry.
    /// </summary>
    public int Port
    {
      get { return port; }
      set { port = value; }
    }

    public TivoPublisher()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Allows executing OnStart via the Visual Studio Project in Debug mode.
    /// </summary>
    public void DebugStart()
    {
      // Turns on the Debug flag that is passed to every TiVoServer this class creates; OnStart
      // never reads its arguments, so null is accepted.
      _debug = true;
      OnStart(null);
    }

    /// <summary>
    /// Allows executing OnStop via the Visual Studio Project in Debug mode.
    /// </summary>
    public void DebugStop()
    {
      OnStop();
    }

    /// <summary>
    /// Start-up order matters: the beacon receiver and timer are set up first, and
    /// ReadConfiguration runs in the finally block. HTTP service therefore still comes up even when
    /// binding UDP port 2190 fails.
    /// </summary>
    protected override void OnStart(string[] args)
    {
            try  {
                System.Reflection.Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
                System.Reflection.AssemblyName file = thisExe.GetName();
                // Logs the assembly name and version once per start.
                eventwriter.Write("Service Starting: " + file.Name + ", version " + file.Version, EventLogEntryType.Information, false,"","");

                //listen for Tivo Beacons
                //create the listening socket
                udpListen = new UdpClient(new IPEndPoint(IPAddress.Any, TIVO_BEACON_SOCKET));

                // A background thread, so a loop blocked in UdpClient.Receive does not keep the
                // process alive.
                Thread thrListenForBeacons = new Thread(new ThreadStart(ListenForBeacons));
                thrListenForBeacons.IsBackground = true;
                thrListenForBeacons.Start();

                beaconTimerCallback = new TimerCallback(OnTimerCallback);
                // ReadConfiguration sends the start's beacon once the port is known; the timer sends the rest
                beaconTimer = new System.Threading.Timer(beaconTimerCallback, null, beaconTimerInterval, beaconTimerInterval);
            } catch (Exception exp) {
                eventwriter.Write(exp.ToString(),EventLogEntryType.Error);
        } finally {
        // ReadConfiguration has no try of its own, so a bad registry value, such as a non-numeric
        // port, propagates out of OnStart.
        ReadConfiguration();
      }
    }

        #region "Shut Down"
    /// <summary>
    /// Shutdown runs in a fixed order: release the blocking form, wait 1.5 seconds, stop beacons,
    /// stop the watchers, stop HTTP, then close the UDP receiver.
    /// </summary>
    protected override void OnStop()
    {
      if (blocker != null)
      {
        blocker.CloseNow = true;
      }
      System.Threading.Thread.Sleep(1500);
      // no more beacons once stopped; the next start makes a new timer
      if (beaconTimer != null)
      {
        beaconTimer.Dispose();
      }
      // turn off filesystem notification
      musicWatcher.EnableRaisingEvents = false;
      videosWatcher.EnableRaisingEvents = false;
      photosWatcher.EnableRaisingEvents = false;
      musicWatcher.Dispose();
      videosWatcher.Dispose();
      photosWatcher.Dispose();
      // abort HTTP listen
      if (http != null && http.IsListening == true)
      {
        // Abort closes the listener at once and discards queued requests, unlike the Stop used on
        // reload.
        http.Abort();
        http = null;
      }

      // close beacons and listener
      // close broadcast socket
      if (socket != null)
      {
        socket = null;
      }
      if (udpListen != null)
      {
        // Closing the client makes the blocked Receive in ListenForBeacons throw, which ends that
        // thread through its catch.
        udpListen.Close();
      }

      eventwriter.Write("Service Stopping",EventLogEntryType.Information,false,"","");
    }
        #endregion

    #region "Beacon"
        /// <summary>
        /// Runs on a thread-pool thread every beaconTimerInterval milliseconds; the state argument
        /// is not used.
        /// </summary>
        private void OnTimerCallback(Object state)
        {
            SendBeacon();
        }

    /// <summary>
    /// Builds a newline-separated key=value announcement and sends it once from the server's chosen
    /// address. Both the timer and every ReadConfiguration call it.
    /// </summary>
    private void SendBeacon()
    {
      try
      {
        // get the version of this executing assembly
        System.Reflection.Assembly thisExe = System.Reflection.Assembly.GetExecutingAssembly();
        System.Reflection.AssemblyName file = thisExe.GetName();

        // create the packet to broadcast as a response to TiVo beacon.  Formatting must be similar to original server
        StringBuilder sb = new StringBuilder();
        // Each entry is a single key=value line ending in \n, the same layout that
        // UpdateClientHashtable parses from incoming beacons.
        sb.Append("TiVoConnect=1").Append("\n");
        sb.Append("Machine=").Append(Dns.GetHostName()).Append("\n");
        // Identity is the registry GUID in braces, so it stays the same across restarts.
        sb.Append("Identity={").Append(this.identity.ToString()).Append("}").Append("\n");
        sb.Append("Method=broadcast").Append("\n");
        sb.Append("Platform=pc/WinNT:").Append(Environment.OSVersion.Version.ToString()).Append("\n");
        sb.Append("swVersion=").Append(file.Version.ToString()).Append("\n");
        sb.Append("Services=");
        // With the default port this line reads Services=TiVoMediaServer:6103/http, giving the
        // port the HttpListener answers on.
        sb.Append("TiVoMediaServer:").Append(port.ToString()).Append("/http");
        sb.Append("\n");

        // ASCII encoding turns any non-ASCII character in the host name into '?'.
        byte[] byteData = Encoding.ASCII.GetBytes(sb.ToString());

        // create a UDP connection to send the beacon, one of this call's own so the timer and a
        // configuration reload never share it, closed also when binding or sending fails
        using (UdpClient udp = new UdpClient())
        {
          // bind the UdpClient to socket and IP address/port of phycical network card
          Socket s = udp.Client;
          // Broadcast must be enabled before sending to the broadcast address, or the send is
          // refused.
          s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
          // Binding to the server's own IPv4 address with port 0 picks the network card the beacon
          // leaves from and lets the system choose the source port.
          s.Bind(new IPEndPoint(IPAddress.Parse(this.GetServerIPAddress()), 0));

          // send the datagram to the configured destination, the broadcast address by default
          Registry reg = new Registry();
          // The registry can point beacons at a single address instead of broadcasting. An
          // unparsable value throws FormatException, which the general catch logs.
          IPAddress beaconAddress = IPAddress.Parse(reg.GetRegistryValue("beaconAddress", IPAddress.Broadcast.ToString()));
          udp.Send(byteData, byteData.Length, new IPEndPoint(beaconAddress, TIVO_BEACON_SOCKET));
        }
      }
      catch (SocketException exp)
      {
        // Socket errors go to the console only, not the event log; the next timer tick tries
        // again.
        Console.WriteLine(exp.ToString());
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(),EventLogEntryType.Error);
      }
    }

      /// <summary>
      /// Loops on the shared udpListen client and hands each datagram's text and sender address to
      /// UpdateClientHashtable. Any exception ends the loop and the thread, and nothing restarts it
      /// until the next OnStart.
      /// </summary>
      private void ListenForBeacons() 
      {
      try
       {
        // create a temporary IPEndPoint object for the socket.Receive operation
        IPEndPoint remoteIP = new IPEndPoint(IPAddress.Any, 0);

        while(true)
        {
          // receive a datagram from remote host that matches the IPEndpoint
          byte[] data = udpListen.Receive(ref remoteIP);
          // Display the data received
          String ReceiveBuffer;
          // The key is the bare address with no port, the same form the HTTP path strips its
          // endpoints to, so beacons and requests from one device update the same client entry.
          String sClientAddress = remoteIP.Address.ToString();
                // ASCII decoding turns bytes above 127 into '?'.
                ReceiveBuffer = Encoding.ASCII.GetString(data);

                UpdateClientHashtable(sClientAddress, ReceiveBuffer);
        }
      }
      catch (SocketException exp)
      {
        Console.WriteLine(exp.ToString());
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(),EventLogEntryType.Error);
      }
    }
        #endregion

        #region "Http Listener"
    /// <summary>
    /// Handles one HTTP request. It finishes the accept and re-arms the listener right away, so
    /// later requests are not held up while this one is parsed and dispatched.
    /// </summary>
    public void ListenerCallback(IAsyncResult result)
    {
      try
      {
        // -- get the context and requested URL
        HttpListener listener = (HttpListener)result.AsyncState;
        HttpListenerContext context = listener.EndGetContext(result);
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;

        // continue listening for http requests
        http.BeginGetContext(new AsyncCallback(ListenerCallback), http);

        // -- parse the HTTP Headers and build a hashtable of them
        Hashtable hashtable = new Hashtable();
        // Headers are added first, with lowercase keys and only their first value. A query
        // parameter with the same name, such as range, is later ignored in favour of the header.
        foreach (string key in context.Request.Headers.AllKeys)
        {
          string[] values = context.Request.Headers.GetValues(key);
          if (values.Length > 0)
          {
            hashtable.Add(key.ToLower(), values[0]);
          }
        }

        // When both headers are present the tsn header wins because it is read last; with neither,
        // an empty string is stored for the client.
        string tsn = string.Empty;
        if (hashtable.Contains("tivo_tcd_id"))
        {
          tsn = hashtable["tivo_tcd_id"].ToString();
        }
        if (hashtable.Contains("tsn"))
        {
          tsn = hashtable["tsn"].ToString();
        }

        // -- get the queried URL.
        string url = request.RawUrl;
                // Collapses a doubled slash before TiVoConnect: //TiVoConnect?Command=QueryServer
                // becomes /TiVoConnect?Command=QueryServer, so the path checks below still match.
                if (url.Contains("//TiVoConnect"))
                {
                    url = url.Replace("//TiVoConnect", "/TiVoConnect");
                }
        // Every request, file sends included, refreshes the client's last-request time and text.
        // The endpoint still carries its port here, and UpdateClientHashtable strips it.
        UpdateClientHashtable(request.RemoteEndPoint.ToString(), System.DateTime.Now,url,tsn);
        if (eventwriter.isDebugMode)
        {
          Console.WriteLine(request.RemoteEndPoint.ToString() + " > " + url);
          eventwriter.Write("Request", EventLogEntryType.Information, false, request.RemoteEndPoint.ToString(), url);
        }
        // -- split query from URL
        string part1 = string.Empty;
        string part2 = string.Empty;
        // Example: /TiVoConnect?Command=QueryItem&Url=x gives part1 /TiVoConnect and part2
        // Command=QueryItem&Url=x.
        if (url.Contains("?"))
        {
          part1 = url.Split('?')[0];
          part2 = url.Split('?')[1];
          if (url.Split('?').Length > 2) //the request has more that 1 query string character. Ignore the subsequent ones.
          {
            // For a?b?c?d, part2 becomes b?c, and everything after the third question mark is
            // dropped.
            part2 = part2 + "?" + url.Split('?')[2];
          }
        }
        else
        {
          part1 = url;
          part2 = string.Empty;
        }

        // -- if the URL ends with "/tivoConnect", split query from URL and add others to hashtable.  Otherwise, stream content
        if (part1.ToLower().Contains("/tivoconnect"))
        {
          // Values are stored still URL-encoded; each handler decodes only the ones it uses.
          string[] query = part2.Split('&');
          string[] arrValues;
          string strValues = string.Empty;
          foreach (string strParam in query)
          {
            arrValues = strParam.Split('=');
            if (arrValues.Length > 1)
            {
              strValues = string.Empty;
              // Rejoins everything after the first '=', so Key=a=b stores a=b.
              for(int i = 1; i < arrValues.Length; i++)
              {
                if (i > 1) { strValues += "="; }
                strValues += arrValues[i];
              }
              // The first occurrence of a key wins. Later duplicates are dropped, except for the
              // repeated container case below.
              if (!hashtable.ContainsKey(arrValues[0].ToLower()))
              {
                hashtable.Add(arrValues[0].ToLower(), strValues);
              }
                            else if (arrValues[0].ToLower() == "container" && hashtable.ContainsKey("container") && hashtable.ContainsKey("anchoritem") && hashtable["anchoritem"].ToString().ToLower().EndsWith("querycontainer"))
                            {
                                hashtable["anchoritem"] = hashtable["anchoritem"] + "&" + arrValues[0].ToString() + "=" + strValues; //anchoritem is an external querycontainer, so need to pass on the container query too
                            }
            }
            else if (!hashtable.ContainsKey(arrValues[0].ToLower()))
            {
              // A bare parameter such as Flag is kept with an empty value, so ContainsKey checks
              // still see it.
              hashtable.Add(arrValues[0].ToLower(),string.Empty);
            }
          }

          // -- interpret the query

          if (hashtable.ContainsKey("command"))  
          {
            // -- handle a "Command" query, as issued by the TiVo Desktop Software
            XmlDocument xml = new XmlDocument();
            string Command = hashtable["command"].ToString();

            // Command names match case-insensitively; an unknown command falls to default and gets
            // the QueryServer reply.
            switch (Command.ToLower())
            {
              case "whsrebuildcache":
                // rebuild the cache
                RebuildCache();
                // The reply is sent as soon as the rescans are queued; the scans themselves finish
                // later on the thread pool.
                OutputText(context, "OK", "text", HttpStatusCode.OK);
                break;
              case "whsqueryconfiguration":
                // answer first, on a connection that is not kept: re-reading the configuration
                // restarts the listener, which ends this request and its connection
                context.Response.Headers.Add("Connection", "close");
                OutputText(context, "OK", "text/plain", HttpStatusCode.OK);
                // re-read the server configuration
                ReadConfiguration();
                break;
              case "whsgetlog":
                // return the current log contents
                xml = eventwriter.GetLog();
                OutputText(context, xml.OuterXml.ToString(), "text/xml", HttpStatusCode.OK);
                break;
              case "whsgetclients":
                // return the known clients list
                string clientAddress = string.Empty;
                if (hashtable.ContainsKey("client"))
                {
                  // An empty or missing client parameter makes GetClients list every known client.
                  clientAddress = HttpUtility.UrlDecode(hashtable["client"].ToString());
                }
                xml = GetClients(clientAddress);
                OutputText(context, xml.OuterXml.ToString(), "text/xml", HttpStatusCode.OK);
                break;
              case "whsclearlog":
                // clear the log
                eventwriter.ClearLog();
                // The clear is written to the log right after the log is emptied, with the
                // caller's address and path.
                eventwriter.Write("Clear Log", EventLogEntryType.Information, false, context.Request.RemoteEndPoint.ToString(), part1);
                xml = eventwriter.GetLog();
                OutputText(context, xml.OuterXml.ToString(), "text/xml", HttpStatusCode.OK);
                break;
              case "whsffmpegversion":
                ffmpeg ffm = new ffmpeg();
                string ffmversion = ffm.GetFFMpegVersion();
                OutputText(context, ffmversion, "text/plain", HttpStatusCode.OK);
                break;
              case "whsrefreshsettings":
                // Reloads each client's settings, and if the flattening setting changed, rescans
                // the videos root.
                RefreshClientSettings();
                OutputText(context, "OK", "text/plain", HttpStatusCode.OK);
                break;
              case "whscontainerrootpath":
                {
                  TiVoServer srv = new TiVoServer();
                  string container = "";
                  if (hashtable.ContainsKey("container"))
                  {
                    container = HttpUtility.UrlDecode(hashtable["container"].ToString());
                  }
                  OutputText(context, srv.GetRootPathFromContainer(container), "text", HttpStatusCode.OK);
                }
                break;
              case "flushserver":
                // Close flushes the output and ends the response, so the request is answered
                context.Response.OutputStream.Close();
                break;

              case "queryserver":
                OutputQueryServer(context);
                break;
              case "querycontainer":
                // Receives the whole merged table, headers included, so it can read any parameter
                // it needs.
                OutputQueryContainer(context, hashtable);
                break;
              case "queryitem":
                {
                  string url_os = string.Empty;
                  if (hashtable.ContainsKey("url"))
                  {
                    // Url is decoded here, so OutputQueryItem gets a plain path such as
                    // /TiVoConnect/Videos/a.mpg.
                    url_os = HttpUtility.UrlDecode(hashtable["url"].ToString());
                  }
                  OutputQueryItem(context, url_os);
                }
                break;
              case "queryformats":
                {
                  string sourceFormat = string.Empty;
                  if (hashtable.ContainsKey("sourceformat"))
                  {
                    sourceFormat = HttpUtility.UrlDecode(hashtable["sourceformat"].ToString());
                  }
                  OutputQueryFormats(context, sourceFormat);
                }
                break;
              case "blockuntilterminate":
                // Blocks this request's thread while the form is shown modally; other requests
                // still arrive because the listener was re-armed first.
                BlockUntilTerminate(context);
                break;
              default:
                OutputQueryServer(context);
                break;
            }
          }
          else
          {
            // Reparses the same query string with a simpler split; keys the first pass already
            // stored keep their values.
            string[] query1 = part2.Split('&');
            foreach (string param in query1)
            {
              string[] paramValue = param.Split('=');
              if (paramValue.Length > 1 && !hashtable.Contains(paramValue[0].ToLower()))
              {
                hashtable.Add(paramValue[0].ToLower(), paramValue[1]);
              }
              else if (!hashtable.Contains(paramValue[0].ToLower()))
              {
                hashtable.Add(paramValue[0].ToLower(), string.Empty);
              }
            }
            // -- stream the data from the file
            string filename = string.Empty;
            // The file name comes from the path alone; the query parameters only decide how the
            // file is sent.
            TiVoServer tivoServer = new TiVoServer();
            tivoServer.Debug = _debug;
            filename = tivoServer.GetFilenameFromUrl(part1);

            string format = string.Empty;
            if (hashtable.ContainsKey("format"))
            {
              format = HttpUtility.UrlDecode(hashtable["format"].ToString());
            }

            // A request for format text/xml on a file URL gets metadata XML instead of the file's
            // bytes.
            if (format == "text/xml") //Tivo userinfo query on url without /tivoConnect -> return QueryItem equivalent
            {
              //check if sourcepath contains "/TiVoConnect/" and remove the first portion if it does
              if (part1.ToLower().StartsWith("/tivoconnect/videos/"))
              {
                // Paths under /TiVoConnect/Videos/ get the recording-details envelope; other media
                // get the QueryItem reply.
                OutputTvBusEnvelope(context, part1);
}
else
{
                //Need to return queryItem equivalent for images, video and audio..
                OutputQueryItem(context, part1);
              }
            }
            else if (hashtable.ContainsKey("range"))
            {
              //if range is not start of file then return a dummy chunk to avoid http 416 errors
              if (!hashtable["range"].ToString().StartsWith("bytes=0-"))
              {
                if (eventwriter.isDebugMode)
                {
                  Console.WriteLine(request.RemoteEndPoint.ToString() + " > Request Range > " + url);
                  eventwriter.Write("Request Range: " + hashtable["range"].ToString(), EventLogEntryType.Information, false, request.RemoteEndPoint.ToString(), url);
                }
                // A range that starts anywhere but byte 0, e.g. bytes=1000-, gets a 206 reply
                // whose body is 0\r\n and a closed connection, not the file from that offset.
                string sendStr = "0" + "\r\n";
                context.Response.Headers.Add("Connection", "close");
                OutputText(context, sendStr, "video/x-tivo-mpeg", HttpStatusCode.PartialContent);
              }
              else
              {
                // A range of bytes=0- sends the whole file, the same as a request with no range.
                if (System.IO.File.Exists(filename))
                {
                  StreamFileToBrowser(context, filename, hashtable);
                }
                else
                {
                  eventwriter.Write("File does not exist: " + filename, EventLogEntryType.Warning, false, request.RemoteEndPoint.ToString(), filename);
                  // A missing file gets 501 Unknown Query, the same reply as a path outside
                  // /TiVoConnect.
                  OutputUnknownQuery(context);
                }
              }
            }
            else
            {
              if (System.IO.File.Exists(filename))
              {
                StreamFileToBrowser(context, filename, hashtable);
              }
              else
              {
                eventwriter.Write("File does not exist: " + filename, EventLogEntryType.Warning, false, request.RemoteEndPoint.ToString(), filename);
                OutputUnknownQuery(context);
              }
            }
          }
        }
        else
        {
          // URLs with no /tivoconnect anywhere in the path are refused with 501.
          OutputUnknownQuery(context);
        }
      }
      catch (HttpListenerException exp)
      {
        // Listener errors and a disposed listener are written to the console only; every other
        // exception goes to the event log.
        Console.WriteLine(exp.Message);
      }
      catch (ObjectDisposedException exp)
      {
        Console.WriteLine(exp.Message);
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Synchronized on this instance, like GetClients and both UpdateClientHashtable overloads, so
    /// these four never change or walk the clients table at the same time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void RefreshClientSettings()
    {
      try
      {
        // temp is the same Hashtable, not a copy.
        Hashtable temp = this.clients;

        foreach (DictionaryEntry item in temp)
                {
          TivoClient client = (TivoClient)item.Value;
          client.RefreshSettings();
        }

        // re-read the video flattening setting and refresh the video cache if it changed
        Registry reg = new Registry();
        // Compares the in-memory flag with the registry, so nothing is rescanned when the setting
        // is unchanged.
        if (FlattenVideoContainer != Convert.ToBoolean(reg.GetRegistryValue("FlattenVideoContainer", "false")))
        {
          TiVoServer srv = new TiVoServer();
          string videosPath = srv.GetRootPathFromContainer("videos");
          FlattenVideoContainer = Convert.ToBoolean(reg.GetRegistryValue("FlattenVideoContainer", "false"));
          // BuildCache stores the videos root under the :False key even when flattening is on, so
          // that entry's isRecursive is switched to the new setting before its rescan. Turning
          // flattening on, for example, makes 'C:\Media\Videos:False' rescan recursively.
          string cacheKey = videosPath + ":False";
          if (containerCache.ContainsKey(cacheKey))
          {
            Cache c = (Cache)containerCache[cacheKey];
            c.isExpired = true;
            c.isRecursive = FlattenVideoContainer;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), c);
          }
          // A :True entry, if one exists, is always recursive and only needs a refresh.
          cacheKey = videosPath + ":True";
          if (containerCache.ContainsKey(cacheKey))
          {
            Cache c = (Cache)containerCache[cacheKey];
            c.isExpired = true;
            c.isRecursive = true;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), c);
          }
        }
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Replies with the server description XML; any failure is logged and answered with a 404 Error
    /// body.
    /// </summary>
    private void OutputQueryServer(HttpListenerContext context)
    {
      try
      {
        TiVoServer tivoServer = new TiVoServer();
        XmlDocument xml = new XmlDocument();
        tivoServer.Debug = _debug;
        xml = tivoServer.GetQueryServer();
        OutputText(context, xml.OuterXml.ToString(), "text/xml", HttpStatusCode.OK);
      }
     catch (Exception exp)
     {
      eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
        OutputError(context);
     }
    }

    /// <summary>
    /// Collects the listing parameters from the merged table and applies per-client handling for
    /// the videos container. It then asks TiVoServer.GetQueryContainer for the page, passing the
    /// shared containerCache.
    /// </summary>
    private void OutputQueryContainer(HttpListenerContext context, Hashtable hashtable)
    {
      try
      {
        // Container, AnchorOffset, ItemCount, RecurseLevel, AnchorItem
        string container = string.Empty;
        string anchorItem = string.Empty;
        int anchorOffset = 0;
        string sortOrder = string.Empty;
        string details = string.Empty;
        bool recursive = false;
        bool defaultItemCount = false;
        int itemCount = 0;
        int randomSeed = 0;
        if (hashtable.ContainsKey("container"))
        {
          container = hashtable["container"].ToString();
          if (container.Length > 0)
          {
            // Decoded before the /videos comparisons below, which are case-sensitive.
            container = HttpUtility.UrlDecode(container);
          }
        }
        if (hashtable.ContainsKey("recurse"))
        {
          // Recursion needs a Recurse parameter to be present. With it, Recurse=Yes turns
          // recursion on, and so does any value on /videos while flattening is on.
          if ((hashtable["recurse"].ToString().ToLower() == "yes") || ((container == "/videos") && FlattenVideoContainer == true))
          {
            recursive = true;
          }
        }
        if (hashtable.ContainsKey("itemcount"))
        {
          // int.Parse throws on a non-numeric ItemCount, which lands in the catch and answers 404.
          // ItemCount=0 sets defaultItemCount for GetQueryContainer.
          itemCount = int.Parse(hashtable["itemcount"].ToString());
          defaultItemCount = (itemCount == 0);
        }
        if (hashtable.ContainsKey("anchoritem"))
        {
          anchorItem = HttpUtility.UrlDecode(hashtable["anchoritem"].ToString());
        }

        if (hashtable.ContainsKey("sortorder"))
        {
          sortOrder = hashtable["sortorder"].ToString();
        }

        if (hashtable.ContainsKey("details"))
        {
          details = hashtable["details"].ToString();
        }

        if (hashtable.ContainsKey("randomseed"))
        {
          // A random listing uses RandomStart, when given, as its anchor in place of AnchorItem.
          int.TryParse(hashtable["randomseed"].ToString(), out randomSeed);
          if (hashtable.ContainsKey("randomstart"))
          {
            anchorItem = HttpUtility.UrlDecode(hashtable["randomstart"].ToString());
          }
          if (itemCount == 0)
          {
            itemCount = 1; //osx tivodesktop sends itemcount = 0 when requesting a list of random itms in a queued container. Must be atleast 1.
          }
        }

        if (hashtable.ContainsKey("anchoroffset"))
        {
          // A missing or unparsable AnchorOffset leaves 0.
          int.TryParse(hashtable["anchoroffset"].ToString(), out anchorOffset);
        }
        bool cached = false;

        TiVoServer tivoServer = new TiVoServer();
        XmlDocument xml = new XmlDocument();
        tivoServer.Debug = _debug;
        //-- Fake a redirect (to be made nicer)
        if ((container == "/videos") && (anchorItem.Length > 0))
        {
          string filename = tivoServer.GetFilenameFromUrl(anchorItem);     //it is a file - it cannot be a folder anyway

          if (filename.Length > 0)
          {
            // Rebuilds the container path of the anchor file's folder relative to the videos root.
            // A file in a show subfolder gives a container other than /videos, and the mismatch is
            // only logged in debug mode.
            string actualContainer = "/" + tivoServer.GetPathToContainerPath(Path.GetDirectoryName(tivoServer.GetFilenameFromUrl(anchorItem)), tivoServer.GetRootPathFromContainer("videos"), "videos");
            if (actualContainer != container)
            {
              // HttpListenerResponse cannot redirect the TiVo, so only log the actual container.
              if (eventwriter.isDebugMode)
              {
                eventwriter.Write("Redirect Bug", EventLogEntryType.Information, false, context.Request.RemoteEndPoint.ToString(), urlRoot + "/TiVoConnect?Command=QueryContainer&Container=" + HttpUtility.UrlPathEncode(actualContainer));
              }
            }
          }
          else
          {
            //check if it it a simple integer, in which case its a completely wrong anchoritem. 
            int anchorNumber = 0;
            // A purely numeric anchor cannot name a file. When this client's previous request was
            // a video file, the anchor is replaced by that file's path.
            if (int.TryParse(anchorItem, out anchorNumber))
            {
              string fakedOsXVideoAnchor = "";
              string cip = context.Request.RemoteEndPoint.ToString();
              if (cip.Contains(":"))
              {
                // Drops the port, so an endpoint a.b.c.d:50123 becomes a.b.c.d, matching the
                // clients table keys.
                cip = cip.Substring(0, cip.IndexOf(":"));
              }
              if (clients.ContainsKey(cip))  //if the response is from a TiVo on OS X 
              {
                TivoClient tc = (TivoClient)clients[cip];
                fakedOsXVideoAnchor = tc.PreviousResponseText;

                if (fakedOsXVideoAnchor.ToLower().StartsWith("/tivoconnect/videos/"))
                {
                  // Substring(12) removes the 12-character /TiVoConnect prefix, so
                  // /TiVoConnect/Videos/a.mpg?Format=x becomes /Videos/a.mpg?Format=x. The next
                  // line cuts it at the '?', leaving /Videos/a.mpg.
                  fakedOsXVideoAnchor = fakedOsXVideoAnchor.Substring(12);
                  if (fakedOsXVideoAnchor.IndexOf("?") > 0) { fakedOsXVideoAnchor = fakedOsXVideoAnchor.Substring(0, fakedOsXVideoAnchor.IndexOf("?")); }
                  anchorItem = fakedOsXVideoAnchor;
                }
              }
            }
          }
        }
        if (!cached)
        {
          // Passes the shared containerCache along with every parsed parameter.
          xml = tivoServer.GetQueryContainer(urlRoot, container, recursive, anchorItem, anchorOffset, defaultItemCount, itemCount, sortOrder, randomSeed, details, containerCache);
          OutputText(context, xml.OuterXml, "text/xml", HttpStatusCode.OK);
        }
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
        OutputError(context);
      }
    }

    /// <summary>
    /// Normalizes a doubled slash in the item path, then returns GetQueryItem's XML. Callers pass
    /// either decoded URLs or, from StreamFileToBrowser, file-system paths.
    /// </summary>
    private void OutputQueryItem(HttpListenerContext context, string url)
    {
      try
      {
                if (url.Contains("//TiVoConnect/"))
                {
                    url = url.Replace("//TiVoConnect/", "/TiVoConnect/");
                }

        XmlDocument xml = new XmlDocument();
        TiVoServer tivoServer = new TiVoServer();
        tivoServer.Debug = _debug;
        xml = tivoServer.GetQueryItem(url);
        OutputText(context, xml.OuterXml, "text/xml", HttpStatusCode.OK);
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
        OutputError(context);
      }
    }

    private void OutputTvBusEnvelope(HttpListenerContext context, string url)
    {
      try
      {
        //Required for PC reception of shows

        XmlDocument xml = new XmlDocument();
        TiVoServer tivoServer = new TiVoServer();
        tivoServer.Debug = _debug;
        xml = tivoServer.GetTvBusEnvelope(url);

        // The prefixes are added by plain text replacement on the serialized XML, so every
        // matching substring changes wherever it appears.
        string xmlStr = xml.OuterXml;
        xmlStr = xmlStr.Replace("type=\"TvPgdRecording:TvPgdRecording\"", "xs:type=\"TvPgdRecording:TvPgdRecording\"");
        xmlStr = xmlStr.Replace("schemaLocation=", "xs:schemaLocation=");
        OutputText(context, xmlStr, "text/xml", HttpStatusCode.OK);
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
        OutputError(context);
      }
    }

    /// <summary>
    /// Returns the formats XML for the given source format; an empty string is passed on when the
    /// request names none.
    /// </summary>
    private void OutputQueryFormats(HttpListenerContext context, string sourceFormat)
    {
      try
      {
        XmlDocument xml = new XmlDocument();
        TiVoServer tivoServer = new TiVoServer();
        tivoServer.Debug = _debug;
        xml = tivoServer.GetQueryFormats(sourceFormat);
        OutputText(context, xml.OuterXml, "text/xml", HttpStatusCode.OK);
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
        OutputError(context);
      }
    }

    private void OutputUnknownQuery(HttpListenerContext context)
    {
      try
      {
        // 501 Not Implemented marks requests this server does not handle.
        OutputText(context, "Unknown Query", "text", HttpStatusCode.NotImplemented);
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
    }

    private void OutputError(HttpListenerContext context)
    {
      try
      {
        // Handler failures are reported as 404 with the body Error.
        OutputText(context, "Error", "text", HttpStatusCode.NotFound);
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Every text reply goes through here. Status and content type are set before the first write.
    /// Closing the writer also closes the response stream and ends the response, so nothing more
    /// can be written to this context.
    /// </summary>
    private void OutputText(HttpListenerContext context, string responseString, string ContentType, HttpStatusCode StatusCode)
    {
      try
      {
        // A StreamWriter built without an encoding argument writes UTF-8 without a byte-order
        // mark.
        StreamWriter writer = new StreamWriter(context.Response.OutputStream);
        context.Response.StatusCode = Convert.ToInt32(StatusCode);
        // An empty content type leaves the response's default in place.
        if (ContentType.Length > 0)
        {
          context.Response.ContentType = ContentType;
        }
        writer.Write(responseString);
        writer.Close();
      }
      catch (HttpListenerException)
      {
        //do nothing
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Sends one file in the form the request asks for: metadata XML, a resized JPEG, a transcode
    /// for video or most audio, or a raw byte copy with an optional start offset. The response
    /// stream is closed at the end unless the client dropped during the copy.
    /// </summary>
    public void StreamFileToBrowser(HttpListenerContext context, string filename, Hashtable hashtable)
    {

      Stream file = null;
      try
      {
        if (eventwriter.isDebugMode)
        {
          eventwriter.Write("Send", EventLogEntryType.Information, false, context.Request.RemoteEndPoint.ToString(), filename);
        }

        FileInfo fileinfo = new FileInfo(filename);
        bool cancel = false;
        // Ignore the specified size and shape (but maintain its specified aspect ratio) if the PixelShape is square.
        string pixelShape = string.Empty;
        int width = 0;
        int height = 0;
        int rotation = 0;
        string format = string.Empty;
        long seek = 0;
        long duration = 0;

        if (hashtable.ContainsKey("width"))
        {
          // Convert.ToInt32 on a non-numeric Width, Height, Rotation, Seek or Duration throws
          // FormatException. The send is then skipped, and the outer catch logs the error.
          width = Convert.ToInt32(hashtable["width"]);
        }
        if (hashtable.ContainsKey("height"))
        {
          height = Convert.ToInt32(hashtable["height"]);
        }
        if (hashtable.ContainsKey("rotation"))
        {
          rotation = Convert.ToInt32(hashtable["rotation"]);
        }
        if (hashtable.ContainsKey("format"))
        {
          format = HttpUtility.UrlDecode(hashtable["format"].ToString());
        }
        if (hashtable.ContainsKey("seek"))
        {
          seek = Convert.ToInt64(hashtable["seek"]);
        }
        if (hashtable.ContainsKey("duration"))
        {
          duration = Convert.ToInt64(hashtable["duration"]);
        }
        if (hashtable.ContainsKey("pixelshape"))
        {
          pixelShape = HttpUtility.UrlDecode(hashtable["pixelshape"].ToString());
        }

        // An unknown extension gives an empty type, which matches none of the video or audio tests
        // and falls through to the raw copy.
        string responseType = GetMimeTypeFromExtension(fileinfo.Extension);
        StreamWriter responseWriter = new StreamWriter(context.Response.OutputStream);
        context.Response.StatusCode = Convert.ToInt32(HttpStatusCode.OK);
        context.Response.OutputStream.Flush();
        // Every audio type is labelled audio/mpeg, the same type as the libmp3lame output of the
        // audio transcode branch.
        if (responseType.ToLower().StartsWith("audio/"))
        {
          context.Response.ContentType = "audio/mpeg";
        }
        else
        {
          context.Response.ContentType = responseType;
        }
        // Looked up by the caller's address; an unknown device gets false.
        bool widescreenCompensation = GetWidescreenCompensation(context.Request.RemoteEndPoint.ToString());

        byte[] rgbyte = null;
        Images imgProcessor = new Images();
        imgProcessor.width = width;
        imgProcessor.height = height;
        imgProcessor.format = format;
        imgProcessor.rotate = rotation;
        imgProcessor.PixelShape = pixelShape;
        imgProcessor.WidescreenCompensation = widescreenCompensation;

        //TiVo wants xml details (userinfo) of content of folder that only contains images (or other files that dont include metadata)
        if (format == "text/xml")
        {
          // Passes the file-system path here, not a URL.
          OutputQueryItem(context, filename);
        }
        else if (format == "image/jpeg" && width > 0 && height > 0)
        {
          //TiVo is trying to send us a thumbnail - image/jpeg and size are specified

          rgbyte = imgProcessor.getResizedImage(filename);
          // The content length is set from the finished JPEG before any byte is written, since
          // HttpListener needs it set before the body starts.
          context.Response.ContentLength64 = rgbyte.Length;
          Stream fileThumb = context.Response.OutputStream;
          fileThumb.Write(rgbyte, 0, rgbyte.Length);
        }
        else if (width > 0 && height > 0)
        {	//image resize request. 
          // Any other sized request is converted to JPEG whatever format it asked for: format
          // image/png with width 640 and height 480 still gets a JPEG.
          imgProcessor.format = "image/jpeg";
          rgbyte = imgProcessor.getResizedImage(filename);
          context.Response.ContentLength64 = rgbyte.Length;
          Stream fileThumb = context.Response.OutputStream;
          fileThumb.Write(rgbyte, 0, rgbyte.Length);
        }
        else if (responseType.StartsWith("video") && fileinfo.Extension.ToLower() != ".tivo")
        {
          // need to transcode
          context.Response.StatusCode = Convert.ToInt32(HttpStatusCode.PartialContent);
          // Chunked transfer is used because the transcoded length is not known in advance; the
          // 206 status is sent with it.
          context.Response.SendChunked = true;
          // The audio codec and high-definition support come from the caller's client entry, with
          // mp2 and false for an unknown device.
          string audioCodec = GetAudioCodec(context.Request.RemoteEndPoint.ToString());
          ffmpeg ffm = new ffmpeg();
          ffm.SupportsHighDef = GetHighDefCompatible(context.Request.RemoteEndPoint.ToString());
          ffm.TranscodeFileToStream(filename, context.Response.OutputStream,widescreenCompensation,audioCodec);
          if (ffm.TranscodeError)
          {
          }
        }
        //audio formats
        else if (responseType.ToLower().StartsWith("audio") && responseType.ToLower() != "audio/mpeg" || (responseType.ToLower() == "audio/mpeg" && seek > 0))
        {
          // Non-MP3 audio, or MP3 with a start offset, is re-encoded to MP3 so the transcoder
          // handles the offset.
          string audioCodec = "libmp3lame";
          ffmpeg ffm = new ffmpeg();
          ffm.AudioCodec = audioCodec;
          ffm.VideoCodec = "none";
          if (seek > 0)
          {
            // Seek and Duration are divided by 1000 with integer division, so seek 2500 gives an
            // offset of 2.
            ffm.StartTimeOffset = (seek / 1000);
          }
          if (duration > 0)
          {
            ffm.DurationLimit = (duration / 1000);
          }
          ffm.TranscodeFileToStream(filename, context.Response.OutputStream, audioCodec);
        }
        else
        {
          // The plain copy path covers files sent unchanged, such as .tivo recordings, MP3 without
          // an offset and images without a size.
          int buffSize = 4096;
          rgbyte = new byte[buffSize];
          file = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
          Int64 size = file.Length;
          // The content length is only announced for a whole-file send, since a seek sends fewer
          // bytes than file.Length.
          if (seek == 0) context.Response.ContentLength64 = file.Length;
          context.Response.AddHeader("Connection", "close");

          // send a file that is not of a transcode-able type.
          int read = 0;

          if (seek > 0)
          {
            Music m = new Music();
            m.getAudioMetadata(filename);
            // The start is proportional: (seek / 1000) / Duration times the file size. Seek 30000
            // with Duration 300 on a 10,000,000-byte file skips 1,000,000 bytes. seek/1000 is
            // integer division, and a start past Int32.MaxValue throws OverflowException.
            Int64 duration1 = m.Duration;

            // a song of unknown length is sent from its start
            int startByte = (duration1 > 0) ? Convert.ToInt32((Convert.ToSingle(seek / 1000) / duration1) * size) : 0;

            // The skipped bytes are read into a throwaway buffer, and size drops by what Read
            // actually returned, which can be less than startByte.
            byte[] dummy = new byte[startByte];
            read = file.Read(dummy, 0, startByte);
            size = size - read;
          }

          // Copies 4096 bytes at a time and flushes after each block, so the client receives data
          // as it is read.
          while (size > 0)
          {
            if (context.Response.OutputStream != null)
            {
              try
              {
                read = file.Read(rgbyte, 0, buffSize);
                context.Response.OutputStream.Write(rgbyte, 0, read);
                context.Response.OutputStream.Flush();
                rgbyte = new byte[buffSize];
                size = size - read;
              }
              catch (HttpListenerException)
              {
                // connection closed during write
                size = -1;  //exit while loop
                // A dropped connection sets cancel, so the closing step below leaves the dead
                // response alone; any other error just ends the loop.
                cancel = true;
              }
              catch
              {
                  size = -1;  //exit while loop
              }
            }
            else
            {
              size = -1;  //exit while loop
            }
          }
          file.Close();
          file.Dispose();
        }
        // Closing the output stream here ends the response after the image, transcode or copy
        // branches.
        if (context != null && context.Response != null && context.Response.OutputStream != null && cancel == false)
        {
            context.Response.OutputStream.Close();
        }
      }
      catch (ObjectDisposedException exp)
      {
        Console.WriteLine(exp.ToString());
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
      finally
      {
        // closed also when the seek or the metadata read fails after the file is opened
        if (file != null)
        {
          file.Close();
        }
      }
    }

    /// <summary>
    /// Maps an extension such as .mp4 to a MIME type. Fixed cases come first, then the Content Type
    /// value under HKEY_CLASSES_ROOT\.mp4, then a fallback for five audio extensions. Returns an
    /// empty string when nothing matches or on error.
    /// </summary>
    private string GetMimeTypeFromExtension(string fileExtension)
    {
      try
      {
        string result = string.Empty;
        //add special cases
        if (fileExtension.ToLower() == ".tivo")
        {
          result = "video/x-tivo-mpeg";
        }
        else if (fileExtension.ToLower() == ".m3u")
        {
          // Playlists are reported as folders.
          result = "x-tivo-container/folder";
        }
        else if (fileExtension.ToLower() == ".wpl")
        {
          result = "x-tivo-container/folder";
        }
        else if (fileExtension.Length > 0)
        {
          RegistryPermission registryPermission = new RegistryPermission(RegistryPermissionAccess.Read, "\\HKEY_CLASSES_ROOT");
          Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.ClassesRoot;
          // OpenSubKey returns null when the extension is not registered, which leaves the result
          // empty.
          Microsoft.Win32.RegistryKey keyFileType = key.OpenSubKey(fileExtension);
          if (keyFileType != null)
          {
            object contentType = keyFileType.GetValue("Content Type");
            if (contentType != null)
            {
              result = contentType.ToString();
            }
            keyFileType.Close();
          }
        }

        if (result.Length == 0)
        {
          if (fileExtension.ToLower() == ".aac" || fileExtension.ToLower() == ".flac" || fileExtension.ToLower() == ".ogg" || fileExtension.ToLower() == ".m4a" || fileExtension.ToLower() == ".wav")
          {
            // Builds the type from the extension itself, so .FLAC gives audio/flac.
            result = "audio/" + fileExtension.Substring(1).ToLower();
          }
        }
        return result;
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
        return string.Empty;
      }
    }
        #endregion

    /// <summary>
    /// Reads settings from the registry, then restarts HTTP on the configured port, sends a beacon,
    /// launches the optional helper, seeds the cache and resets the watchers, in that order.
    /// OnStart and the whsqueryconfiguration command both call it.
    /// </summary>
    private void ReadConfiguration()
    {
      // -- read the relevant registry settings
      Registry reg = new Registry();

      if (reg.GetRegistryValue("port", "") == "")
      {
        // A missing port is written back as 6103, so later reads get the same value.
        this.port = 6103;
        reg.SaveRegistryValue("port", this.port.ToString());
      }
      else
      {
        // A non-numeric stored port throws FormatException out of this method.
        this.port = Convert.ToInt32(reg.GetRegistryValue("port", "0"));
      }
      
      this.EnableFolderBugWorkaround = Convert.ToBoolean(reg.GetRegistryValue("EnableFolderBugWorkaround", "false"));
      this.FlattenVideoContainer = Convert.ToBoolean(reg.GetRegistryValue("FlattenVideoContainer", "false"));
      // A missing identity reads as Guid.Empty and is replaced by a new GUID that is saved, so
      // beacons keep one identity across restarts.
      this.identity = new Guid(reg.GetRegistryValue("identity", Guid.Empty.ToString()));
      if (this.identity.Equals(Guid.Empty))
      {
        this.identity = Guid.NewGuid();
        reg.SaveRegistryValue("identity", this.identity.ToString());
      }

      this.urlRoot = "http://" + this.GetServerIPAddress() + ":" + this.port.ToString();

      // -- update existing HTTP listener
      if (this.http != null)
      {
        if (this.http.IsListening)
        {
          // The old listener is stopped only if it is still listening, so the new one can register
          // the same prefix.
          this.http.Stop();
        }
      }

      // -- start HTTP listen
      this.http = new HttpListener();
      // The + wildcard takes requests for this port under any host name.
      this.http.Prefixes.Add("http://+:" + this.port.ToString() + "/");
      this.http.Start();
      // Starts the accept loop, which each ListenerCallback re-arms.
      this.http.BeginGetContext(new AsyncCallback(ListenerCallback), http);
      
      // -- send TiVo Beacon now that we have a new configuration
      SendBeacon();

      // -- Checkout if there are any java apps to start and start them
      StartJavaApps();

      // -- Scan data tree and store in cache
      BuildCache();

      // Watchers come last, after BuildCache has seeded the root entries they expire.
      SetWatchers();
    }

    /// <summary>
    /// Strips the port at the first colon, so a.b.c.d:50123 gives a.b.c.d, and returns false for a
    /// device not in the clients table.
    /// </summary>
    private bool GetWidescreenCompensation(string address)
    {
      string ip = address;
      if (ip.Contains(":"))
      {
        ip = ip.Substring(0, ip.IndexOf(":"));
      }
      bool returnVal = false;
      if (clients.ContainsKey(ip))
      {
        TivoClient tc = (TivoClient)clients[ip];
        returnVal = tc.Widescreen;
      }
      return returnVal;
    }

    /// <summary>
    /// The same lookup as GetWidescreenCompensation, returning the client's HighDef flag.
    /// </summary>
    private bool GetHighDefCompatible(string address)
    {
      string ip = address;
      if (ip.Contains(":"))
      {
        ip = ip.Substring(0, ip.IndexOf(":"));
      }
      bool returnVal = false;
      if (clients.ContainsKey(ip))
      {
        TivoClient tc = (TivoClient)clients[ip];
        returnVal = tc.HighDef;
      }
      return returnVal;
    }

    private string GetAudioCodec(string address)
    {
      string ip = address;
      if (ip.Contains(":"))
      {
        ip = ip.Substring(0, ip.IndexOf(":"));
      }
      // mp2 is used when the device has never been seen.
      string codec = "mp2"; //Default
      if (clients.ContainsKey(ip))
      {
        TivoClient tc = (TivoClient)clients[ip];
        codec = tc.AudioCodec;
      }
      return codec;
    }

    #region "Client Hashtable Functions"
    /// <summary>
    /// Builds a Log/Clients XML document for every known device except the loopback entry, or only
    /// for the one whose key equals clientAddress. Each listed client's settings are refreshed
    /// before its codec and video fields are written.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private XmlDocument GetClients(string clientAddress)
    {
      XmlDocument xml = new XmlDocument();
      try
      {
        XmlDeclaration declaration = xml.CreateXmlDeclaration("1.0", "utf-8", null);
        XmlElement tivo = xml.CreateElement("Log");
        xml.InsertBefore(declaration, xml.DocumentElement);
        xml.AppendChild(tivo);

        XmlElement clientsNode = xml.CreateElement("Clients");
        tivo.AppendChild(clientsNode);

        string type = string.Empty;
        Hashtable temp = this.clients;

        foreach (DictionaryEntry entry in temp)
        {
          // don't output the loopback address
          if (entry.Key.ToString() != "127.0.0.1")
          {
            // either return all clients or the specified client.
            if (entry.Key.ToString() == clientAddress || clientAddress.Length == 0)
            {
              TivoClient c = (TivoClient)entry.Value;

              XmlElement client = xml.CreateElement("Client");
              clientsNode.AppendChild(client);
              client.AppendChild(XmlTextNode(xml, "address", c.Address));
              client.AppendChild(XmlTextNode(xml, "machine", c.Machine));
              client.AppendChild(XmlTextNode(xml, "platform", c.Platform));
              client.AppendChild(XmlTextNode(xml, "services", c.Services));
              client.AppendChild(XmlTextNode(xml, "version", c.Version));
              client.AppendChild(XmlTextNode(xml, "tsn", c.TSN));
              client.AppendChild(XmlTextNode(xml, "lastRequestDate", c.LastResponseDateTime.ToString()));
              client.AppendChild(XmlTextNode(xml, "lastRequest", c.LastResponseText));
              // The type is server for the entry whose key equals the server's own address.
              // Otherwise it is tivo or pc when Platform starts with tcd or pc, and unknown for
              // anything else.
              if (entry.Key.ToString() == this.GetServerIPAddress())
              {
                type = "server";
              }
              else if (c.Platform.StartsWith("tcd"))
              {
                type = "tivo";
              }
              else if (c.Platform.StartsWith("pc"))
              {
                type = "pc";
              }
              else
              {
                type = "unknown";
              }

              c.RefreshSettings();

              client.AppendChild(XmlTextNode(xml, "type", type));
              client.AppendChild(XmlTextNode(xml, "audioCodec", c.AudioCodec));
              client.AppendChild(XmlTextNode(xml, "audioBitrate", c.AudioBitrate.ToString()));
              client.AppendChild(XmlTextNode(xml, "videoCodec", c.VideoCodec));
              client.AppendChild(XmlTextNode(xml, "videoBitrate", c.VideoBitrate.ToString()));
              client.AppendChild(XmlTextNode(xml, "widescreen", c.Widescreen.ToString()));
              client.AppendChild(XmlTextNode(xml, "highDef", c.HighDef.ToString()));

              clientsNode.AppendChild(client);
            }
          }
        }
      }
      catch (Exception exp)
      {
        // On an error, the partly built document is still returned.
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
      return xml;
    }

    /// <summary>
    /// Records an HTTP request. QueryFormats requests are skipped, and a new device gets a
    /// TivoClient with its settings loaded. Every other request overwrites the last-request time,
    /// text and tsn.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void UpdateClientHashtable(string address, DateTime date, string request, string tsn)
    {
      // The check is case-sensitive, so command=queryformats is still recorded.
      if (!request.Contains("Command=QueryFormats"))
      {
        string ip = address;
        if (ip.Contains(":"))
        {
          ip = ip.Substring(0, ip.IndexOf(":"));
        }

        // create a new client object, cache, and save
        TivoClient client;
        if (clients.ContainsKey(ip))
        {
          client = (TivoClient)clients[ip];
        }
        else
        {
          client = new TivoClient();
          client.Address = ip;
          client.TSN = tsn;
          client.RefreshSettings();
          clients.Add(ip, client);
        }

        client.LastResponseDateTime = System.DateTime.Now;
        client.LastResponseText = request;
        // The tsn is overwritten on every request, so a request without that header stores an
        // empty one.
        client.TSN = tsn;
        clients[ip] = client;
      }
    }

    /// <summary>
    /// Records a beacon from a bare address. Lines of key=value update machine, platform, identity,
    /// services and version, and any other key is ignored.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void UpdateClientHashtable(string address, string data)
    {
      // create a new client object, cache, and save
      TivoClient client;
      if (clients.ContainsKey(address))
      {
        client = (TivoClient)clients[address];
      }
      else
      {
        client = new TivoClient();
        client.Address = address;
        client.LastResponseText = "Beacon";
        clients.Add(address, client);
      }

      // Split only on \n, so any \r before it stays in the value.
      string[] lines = data.Split('\n');
      foreach (string line in lines)
      {
        // Only the text between the first and second '=' is kept. A line without '=', such as the
        // empty one after the final newline, matches no case, so setting[1] is never read for it.
        string[] setting = line.Split('=');
        switch (setting[0].ToLower())
        {
          case "machine":
            client.Machine = setting[1];
            break;
          case "platform":
            client.Platform = setting[1];
            break;
          case "identity":
            client.Identity = setting[1];
            break;
          case "services":
            client.Services = setting[1];
            break;
          case "version":
          case "swversion":
            client.Version = setting[1];
            break;
        }
      }

      client.LastResponseDateTime = System.DateTime.Now;
      client.Widescreen = GetWidescreenCompensation(address);

      clients[address] = client;
    }

    /// <summary>
    /// Creates an element with optional text. An empty string gives an empty element, and any
    /// exception, e.g. from a null text, returns null instead.
    /// </summary>
    private XmlElement XmlTextNode(XmlDocument doc, string nodeName, string nodeText)
    {
      try
      {
        XmlElement node = doc.CreateElement(nodeName);
        if (nodeText.Length > 0)
        {
          node.AppendChild(doc.CreateTextNode(nodeText));
        }
        return node;
      }
      catch
      {
        return null;
      }
    }

    #endregion

    #region "Miscellaneous Functions"
    /// <summary>
    /// Holds this request open until the modal blocker form closes, then answers OK. ShowDialog
    /// throws InvalidOperationException when the form is already shown; that is swallowed, and the
    /// request gets no body.
    /// </summary>
    private void BlockUntilTerminate(HttpListenerContext context)
    {
      if (eventwriter.isDebugMode)
      {
        eventwriter.Write("BlockUntilTerminate", EventLogEntryType.Information, false, context.Request.RemoteEndPoint.ToString(), "");
      }
      try
      {
        blocker.ShowDialog();
        OutputText(context, "OK", "text/xml", HttpStatusCode.OK);
      }
      catch (System.InvalidOperationException)
      {
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Runs only when EnableHDPhotos is true. It starts launch.cmd from the configured folder with
    /// quoted NAME=value arguments pointing at this server, and logs the command line.
    /// </summary>
    private void StartJavaApps()
    {
      Registry reg = new Registry();
      try
      {
        if (Convert.ToBoolean(reg.GetRegistryValue("EnableHDPhotos", "false")))
        {
          string hdPhotosContainer = reg.GetRegistryValue("HDPhotosContainerName", "HD Photos on Windows Home Server");
          string launchPath = reg.GetRegistryValue("HDPhotoLaunchPath", "C:\\hme");
          StringBuilder arguments = new StringBuilder();
          // Each argument is wrapped in quotes, so values with spaces, like the default title,
          // stay one argument.
          arguments.Append(" \"CALYPSO_HOST=" + this.GetServerIPAddress() + ":" + Port + "/\"");
          arguments.Append(" \"HDPHOTOS_TITLE=" + hdPhotosContainer + "\"");
          arguments.Append(" \"TIVO_DESKTOP_LOGS=" + launchPath + "\"");

          eventwriter.Write("StartJavaApps/EnableHDPhotos: launch.cmd " + arguments.ToString(), EventLogEntryType.Information, false, "", "");

          // Use ProcessStartInfo class
          System.Diagnostics.Process proc = new System.Diagnostics.Process();
          proc.StartInfo.CreateNoWindow = true;
          proc.StartInfo.FileName = Path.Combine(launchPath, "launch.cmd");
          proc.StartInfo.Arguments = arguments.ToString();
          proc.StartInfo.RedirectStandardOutput = false;
          proc.StartInfo.RedirectStandardError = true;
          proc.StartInfo.UseShellExecute = false;
          proc.Start();
          // HasExited is read right after Start, so only a process that has already ended is
          // caught here and its standard error logged.
          if (proc.HasExited)
          {
            eventwriter.Write("StartJavaApps/EnableHDPhotos: " + proc.StandardError.ReadToEnd(), EventLogEntryType.Error, false, "", "");
          }
        }
      }
      catch (Exception exp)
      {
        eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
      }
    }

    /// <summary>
    /// Uses the registry ipAddress when it is one of this host's addresses, and otherwise the
    /// host's first IPv4 address. The host name is resolved on every call.
    /// </summary>
    private string GetServerIPAddress()
    {
      string returnVal = string.Empty;
      Registry reg = new Registry();
      string ipAddress = reg.GetRegistryValue("ipAddress", "");
      if (ipAddress.Length == 0)
      {
        // With no IPv4 address, Array.Find returns null and ToString throws NullReferenceException
        // to the caller.
        returnVal = Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList, IsIPv4).ToString();
      }
      else
      {
        IPHostEntry ips = Dns.GetHostEntry(Dns.GetHostName());
        foreach (IPAddress ip in ips.AddressList)
        {
          // Compared as strings, so the stored value must be written exactly as IPAddress.ToString
          // prints it.
          if (ip.ToString() == ipAddress)
          {
            returnVal = ipAddress;
          }
        }
        if (returnVal.Length == 0)
        {
          returnVal = Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList, IsIPv4).ToString();
        }
      }
      return returnVal;
    }

    /// <summary>
    /// Recorders reach the server over IPv4, and the beacon's socket is IPv4, so the default
    /// address is the host's first IPv4 one.
    /// </summary>
    private static bool IsIPv4(IPAddress address)
    {
      return address.AddressFamily == AddressFamily.InterNetwork;
    }
    #endregion

    #region "File Change Notification"
    /// <summary>
    /// Replaces all three watchers with new ones on the music, photos and videos roots, watching
    /// every file in every subfolder. An exception, such as a missing root path, stops setup at
    /// that watcher, and the ones after it are not set.
    /// </summary>
    private void SetWatchers()
    {
      //Set up filesystem watcher for directory changes
      TiVoServer srv = new TiVoServer();
      try
      {
                // a configuration reload sets new watchers, so the old ones stop here
                musicWatcher.Dispose();
                photosWatcher.Dispose();
                videosWatcher.Dispose();
                musicWatcher = new FileSystemWatcher();
                musicWatcher.Path = srv.GetRootPathFromContainer("music");
                // An empty filter watches every file.
                musicWatcher.Filter = "";
                musicWatcher.EnableRaisingEvents = true;
                musicWatcher.IncludeSubdirectories = true;
                musicWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite;
                // Changed, Deleted and Created share one handler; Renamed has its own because its
                // event arguments type differs.
                musicWatcher.Changed += new FileSystemEventHandler(FileChanged);
                musicWatcher.Deleted += new FileSystemEventHandler(FileChanged);
                musicWatcher.Renamed += new RenamedEventHandler(FileRenamed);
                musicWatcher.Created += new FileSystemEventHandler(FileChanged);

                photosWatcher = new FileSystemWatcher();
                photosWatcher.Path = srv.GetRootPathFromContainer("photos");
                photosWatcher.Filter = "";
                photosWatcher.EnableRaisingEvents = true;
                photosWatcher.IncludeSubdirectories = true;
                photosWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite;
                photosWatcher.Changed += new FileSystemEventHandler(FileChanged);
                photosWatcher.Deleted += new FileSystemEventHandler(FileChanged);
                photosWatcher.Renamed += new RenamedEventHandler(FileRenamed);
                photosWatcher.Created += new FileSystemEventHandler(FileChanged);
                
                videosWatcher = new FileSystemWatcher();
                videosWatcher.Path = srv.GetRootPathFromContainer("videos");
                videosWatcher.Filter = "";
                videosWatcher.EnableRaisingEvents = true;
                videosWatcher.IncludeSubdirectories = true;
                videosWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite;
                videosWatcher.Changed += new FileSystemEventHandler(FileChanged);
                videosWatcher.Deleted += new FileSystemEventHandler(FileChanged);
                videosWatcher.Renamed += new RenamedEventHandler(FileRenamed);
                videosWatcher.Created += new FileSystemEventHandler(FileChanged);

        }
        catch (Exception exp)
        {
          eventwriter.Write(exp.ToString(), EventLogEntryType.Error);
        }
        }

        /// <summary>
        /// Runs on a watcher thread. It expires both cache entries of the changed file's parent
        /// folder and queues a rescan only of the non-recursive one; the recursive entry is just
        /// marked expired.
        /// </summary>
        private void FileChanged(object sender, FileSystemEventArgs e)
        {
          string container=string.Empty;
          string filepath = e.FullPath;
          TiVoServer srv = new TiVoServer();
          Cache c;
              FileInfo f = new FileInfo(filepath);
              DirectoryInfo parent = f.Directory;
              // For C:\Media\Music\Album\track.mp3 the keys are C:\Media\Music\Album:False and
              // C:\Media\Music\Album:True. They match only when the cached path is spelled exactly
              // as DirectoryInfo.FullName gives it.
              container = @parent.FullName + ":" + "False";
              if (containerCache.ContainsKey(container))
              {
                  c = (Cache)containerCache[container];
                  c.isExpired = true;
                  System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), c);
              }
              container = @parent.FullName + ":" + "True";
              if (containerCache.ContainsKey(container))
              {
                  c = (Cache)containerCache[container];
                  c.isExpired = true;
              }
        }

        /// <summary>
        /// Works the same as FileChanged, keyed from the folder of the new name.
        /// </summary>
        private void FileRenamed(object sender, RenamedEventArgs e)
        {
            string container = string.Empty;
            string filepath = e.FullPath;
            TiVoServer srv = new TiVoServer();
            Cache c;
            FileInfo f = new FileInfo(filepath);
            DirectoryInfo parent = f.Directory;
            container = @parent.FullName + ":" + "False";
            if (containerCache.ContainsKey(container))
            {
                c = (Cache)containerCache[container];
                c.isExpired = true;
                System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), c);
            }
            container = @parent.FullName + ":" + "True";
            if (containerCache.ContainsKey(container))
            {
                c = (Cache)containerCache[container];
                c.isExpired = true;
            }
        }
    #endregion

        #region Build and Update Cache
        /// <summary>
        /// Seeds one root entry per media container, each marked expired and queued for a
        /// thread-pool scan. Assigning by key replaces any entry left from an earlier load.
        /// </summary>
        private void BuildCache()
        {
            bool recursive = false;
            string containerType;
            string cacheKey = string.Empty;

            TiVoServer srv = new TiVoServer();
            containerType = "music";
            Cache item = new Cache();
            item.Path = srv.GetRootPathFromContainer(containerType);
            item.Container = "/" + containerType;
            item.ContainerType = containerType;
            item.isRecursive = recursive;
            item.LastUpdated = System.DateTime.Now;
            item.isExpired = true;            
            item.isRoot = true;
            cacheKey = item.Path + ":" + recursive.ToString();
            containerCache[cacheKey] = item;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), item);


            containerType = "photos";
            item = new Cache();
            item.Path = srv.GetRootPathFromContainer(containerType);
            item.Container = "/" + containerType;
            item.ContainerType = containerType;
            item.isRecursive = recursive;
            item.LastUpdated = System.DateTime.Now;
            item.isExpired = true;            
            item.isRoot = true;
            cacheKey = item.Path + ":" + recursive.ToString();
            containerCache[cacheKey] = item;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), item);

            containerType = "videos";
            item = new Cache();
            item.Path = srv.GetRootPathFromContainer(containerType);
            item.Container = "/" + containerType;
            item.ContainerType = containerType;
            // The videos root follows the flattening setting but is still stored under the :False
            // key, the key that RefreshClientSettings updates.
            item.isRecursive = recursive || FlattenVideoContainer;
            item.LastUpdated = System.DateTime.Now;
            item.isExpired = true;            
            item.isRoot = true;
            cacheKey = item.Path + ":" + recursive.ToString();
            containerCache[cacheKey] = item;
            System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), item);
        }

        /// <summary>
        /// Thread-pool worker that fills a fresh dataset for the entry's container through
        /// GetItemDataset, which also gets the shared cache table. It then stores the dataset,
        /// clears isExpired and stamps LastUpdated.
        /// </summary>
        private void UpdateCache(Object stateInfo)
        {
            TivoItemDataSet dataset = new TivoItemDataSet();
            TiVoServer srv = new TiVoServer();
            //retrieve cache info
            Cache item = (Cache)stateInfo;
            string itemCount = string.Empty;
            //call gettivodata to get dataset result
            srv.GetItemDataset(ref containerCache, ref dataset, ref itemCount, item.Container, item.isRecursive);
            //update cache
            item.Dataset = dataset;
            item.isExpired = false;
            item.LastUpdated = System.DateTime.Now;
        }

        /// <summary>
        /// Marks every entry expired but queues rescans only for root entries.
        /// </summary>
        private void RebuildCache()
        {
            if (eventwriter.isDebugMode)
            {
                eventwriter.Write("RebuildCache", EventLogEntryType.Information);
            }
            foreach (DictionaryEntry de in containerCache)
            {
                Cache c = (Cache)de.Value;
                c.isExpired = true;
                if (c.isRoot)
                {
                    System.Threading.ThreadPool.QueueUserWorkItem(new WaitCallback(UpdateCache), c);
                }
            }
        }
        #endregion

    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the name the service controller knows this service by.
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      this.ServiceName = "TivoPublisherForWHS";
    }
    }
}
