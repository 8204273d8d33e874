/*
 * Bridges J to the websocket-sharp library for outbound client sockets and one inbound server.
 * Client connections and server sessions each get a number from one shared counter and are kept in
 * two tables keyed by it. Calls from J, such as connect, send, close and query, look sockets up in
 * those tables. Library events go through the On* handlers, which store the event data in the sys*
 * fields and call signalevent; signalevent then runs a J handler verb with the event name, the
 * socket number and the path. certificate must come before listen with ssl, listen must come
 * before addurl, and proxy must come before the connect calls it should affect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace J.Net
{
    // jlib/websocket.ijs
    // Windows implementation of WebSocket and WebSocket Server
    // using websocket-sharp library

    [System.ComponentModel.DesignerCategory("Code")]
    class JWebSocket : IDisposable
    {

        const int GLCMD=3050;  // Windows gl command numbers
        protected bool disposed;

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                // a copy: Close raises OnClose, which removes the socket from the table
                foreach (KeyValuePair<int, WebSocket> p in cln_sockets.ToList())
                {
                    try
                    {
                        p.Value.Close();
                    }
                    catch (Exception)
                    {}
                }
                cln_sockets.Clear();
                svr_sockets.Clear();
                if (webs != null)
                {
                    try
                    {
                        webs.Stop();
                    }
                    catch (Exception)
                    {}
                    webs = null;
                }
            }
        }

        /// <summary>
        /// Client sockets keyed by the number connect returned; an entry goes when close is called
        /// or when a close event reaches signalevent.
        /// </summary>
        Dictionary<int, WebSocket> cln_sockets = new Dictionary<int,WebSocket>();
        /// <summary>
        /// Server sessions keyed by the number OnOpenSvr gave them; listen empties it and a close
        /// event removes an entry.
        /// </summary>
        Dictionary<int, JWebService> svr_sockets = new Dictionary<int, JWebService>();
        /// <summary>
        /// Static, so it is shared by all instances and both tables. Interlocked.Increment returns
        /// the new value, so the first number handed out is 2. Numbers 0 and 1 therefore never name
        /// a socket, which lets send use them for broadcasts and lets signalevent use 0 for not
        /// found.
        /// </summary>
        static int nextno = 1;
        WebSocketServer webs;

        string locale = "";
        /// <summary>
        /// Each event overwrites these, so qws only reports the latest event on each side; the
        /// binary flag picks between the text field and the raw field.
        /// </summary>
        public bool sysbinary, sysclnbinary;
        public string sysdata = "",        // WebSocket service message data
                      sysclndata = "";    // WebSocket client message data
        public byte[]
            sysrawdata = new byte[]{}, // WebSocket service message data
            sysclnrawdata= new byte[]{}; // WebSocket client message data

        string pfxfile="",          // use wss if pfxfile nonblank:
                                    // full file path for WebSocket with SSL:
                                    // wss://example.com:443
               pfxpwd = "";         // password for PFX file

        string proxyurl="", proxyusr="", proxypwd="";
        // proxy server for wss outbound

        public JWebSocket() {}

        // WebSocket client methods

        public int connect(string url)
        {
            // An empty URL fails early, with the same report and return code as the other
            // failures.
            if (url=="")
            {
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "connect: failed");
                return 1;
            }

            int sk;
            WebSocket cln;
            try
            {
                cln = new WebSocket(url);
                // Proxy settings are read only at this point, so a later proxy call does not
                // change sockets that already exist.
                if (proxyurl != "") cln.SetProxy(proxyurl, proxyusr, proxypwd);
            }
            catch (Exception)
            {
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "connect: failed");
                return 1;
            }

            // The socket is numbered and stored before ConnectAsync, so that signalevent can find
            // its number when the open or error event fires.
            sk = Interlocked.Increment(ref nextno);
            cln_sockets.Add(sk, cln);

            cln.OnError += this.OnError;
            cln.OnOpen += this.OnOpen;
            cln.OnClose += this.OnClose;
            cln.OnMessage += this.OnMessage;

            try
            {
                cln.ConnectAsync();
            }
            catch (Exception)
            {
                // close removes the table entry again, so a failed start leaves no number behind.
                close(sk);
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "connect: failed");
                cln = null;
                return 1;
            }

            // On success the socket number goes back as decimal text in result, for example 2 for
            // the first socket ever opened, and the method returns -1 rather than 0.
            RenvoRioApp.theApp.theWd.result = Util.s2ba(Util.i2s(sk));
            return -1;
        }

        public int close(int sk)
        {
            // -1 and unknown numbers are ignored; close returns 0 in every case.
            if (sk==-1) return 0;
            if (cln_sockets.ContainsKey(sk))
            {
                WebSocket cln = cln_getValue(sk);
                try
                {
                    // Close may raise OnClose, whose signalevent call already drops the entry; the
                    // Remove below then does nothing.
                    cln.Close();
                }
                catch (Exception)
                {}
                cln = null;
                cln_sockets.Remove(sk);
            }
            else if (svr_sockets.ContainsKey(sk))
            {
                // A server session is only forgotten here, not closed. It stays connected, but
                // signalevent can no longer find its number, so its later events reach no J
                // handler.
                svr_sockets.Remove(sk);
            }
            else
            {
                return 0;
            }
            return 0;
        }

        // WebSocket Server methods

        public int listen(int port, bool ssl)
        {
            // Restarting discards all server session numbers and stops any running server first;
            // port 0 only stops the server and returns 0.
            svr_sockets.Clear();
            if (webs != null)
            {
                try
                {
                    webs.Stop();
                }
     	        catch (Exception)
                {}
                webs = null;
            }
   	        if (port!=0)
            try
            {
                if (ssl)
                {
                    webs = new WebSocketServer(port, true);
                    // The certificate path and password come from the most recent certificate
                    // call.
                    webs.SslConfiguration.ServerCertificate = new X509Certificate2(pfxfile, pfxpwd);
                }
                else
                {
                    webs = new WebSocketServer(port);
                }
                webs.Start();
            }
            catch (Exception)
            {
                // webs may still be null here if the constructor threw; Stop then throws, and the
                // inner catch absorbs it.
                try
                {
                    webs.Stop();
                }
     	        catch (Exception)
                {}
                webs = null;
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "listen: failed");
                return 1;
            }
            return 0;
        }

        public int addurl(string path)
        {
            if (webs==null)
            {
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "addurl: server not started");
                return 1;
            }
            if (path=="")
            {
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "addurl: failed");
                return 1;
            }
            try
            {
                // Each new connection on this path gets its own JWebService built by this factory,
                // holding this object and the path that server events report to J.
                webs.AddWebSocketService<JWebService>(path, () => new JWebService(this, path));
            }
            catch (Exception)
            {
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "addurl: add web service failed");
                return 1;
            }
            return 0;
        }

        public int removeurl(string path)
        {
            if (webs==null) return 0;
            try
            {
                // Any exception here is swallowed; removeurl returns 0 in every case.
                webs.RemoveWebSocketService(path);
            }
            catch (Exception)
            {}
            return 0;
        }

        public int query(bool cln)
        {
            // Writes one decimal socket number per line into result, so clients 2 and 5 give 2,
            // newline, 5, newline. Close flushes the writer before ToArray reads the stream, and
            // an empty table gives an empty result.
            using (MemoryStream m = new MemoryStream()) {
            using (StreamWriter sw = new StreamWriter(m)) {
                if (cln)
                {
                    foreach (KeyValuePair<int, WebSocket> p in cln_sockets) 
                        sw.Write(Util.i2s(p.Key)+"\n");
                }
                else
                {
                    foreach (KeyValuePair<int, JWebService> p in svr_sockets)
                        sw.Write(Util.i2s(p.Key)+"\n");
                }
                sw.Close();
                RenvoRioApp.theApp.theWd.result = m.ToArray();
            }}
            return(-2);
        }

        public int send(int sk, string msg)
        {
            // The broadcast reaches each session manager that has at least one session in
            // svr_sockets. Distinct keeps a manager shared by several sessions from sending twice.
            // Failures are ignored, and send still returns 0.
            if (sk==0)  // broadcast
            {
                foreach (WebSocketSessionManager m in svr_sockets.Values.Select(x => x.mSessions).Distinct())
                {
                    try
                    {
                        m.Broadcast(msg);
                    }
                    catch (Exception)
                    {}
                }
            }
            else if (sk==1)  // broadcast to clients
            {
                // Only clients whose connection is alive are sent to; send returns 0 even if some
                // sends failed.
                foreach (KeyValuePair<int, WebSocket> p in cln_sockets) 
                { 
                    try
                    {
                        if (p.Value.IsAlive) p.Value.Send(msg);
                    }
                    catch (Exception)
                    {}
                }
            }
            else if (cln_sockets.ContainsKey(sk)) 
            {
                WebSocket cln=cln_getValue(sk);
                try
                {
                    cln.Send(msg);
                }
                catch (Exception)
                {
                    RenvoRioApp.theApp.theWd.glerror(GLCMD, "send: failed");
                    return 1;
                }
            }
            else if (svr_sockets.ContainsKey(sk)) 
            {
                JWebService svr = svr_getValue(sk);
                try
                {
                    svr.Send(msg);
                }
                catch (Exception)
                {
                    RenvoRioApp.theApp.theWd.glerror(GLCMD, "send: failed");
                    return 1;
                }
            }
            else
            {
                // A number found in neither table, including one already closed, is reported as an
                // error.
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "send: socket number error");
                return 1;
            }
            return 0;
        }  // send

        /// <summary>
        /// Same dispatch as the text overload, but it passes the byte array to the library's Send
        /// and reports errors under the name sendb.
        /// </summary>
        public int send(int sk, byte[] msg)
        {
            if (sk==0)  // broadcast
            {
                foreach (WebSocketSessionManager m in svr_sockets.Values.Select(x => x.mSessions).Distinct())
                {
                    try
                    {
                        m.Broadcast(msg);
                    }
                    catch (Exception)
                    {}
                }
            }
            else if (sk==1)  // broadcast to clients
            {
                foreach (KeyValuePair<int, WebSocket> p in cln_sockets) 
                { 
                    try
                    {
                        if (p.Value.IsAlive) p.Value.Send(msg);
                    }
                    catch (Exception)
                    {}
                }
            }
            else if (cln_sockets.ContainsKey(sk)) 
            {
                WebSocket cln=cln_getValue(sk);
                try
                {
                    cln.Send(msg);
                }
                catch (Exception)
                {
                    RenvoRioApp.theApp.theWd.glerror(GLCMD, "sendb: failed");
                    return 1;
                }
            }
            else if (svr_sockets.ContainsKey(sk)) 
            {
                JWebService svr = svr_getValue(sk);
                try
                {
                    svr.Send(msg);
                }
                catch (Exception)
                {
                    RenvoRioApp.theApp.theWd.glerror(GLCMD, "sendb: failed");
                    return 1;
                }
            }
            else
            {
                RenvoRioApp.theApp.theWd.glerror(GLCMD, "sendb: socket number error");
                return 1;
            }
            return 0;
        }

        public int state(int sk)
        {
            using (MemoryStream m = new MemoryStream()) {
            using (StreamWriter sw = new StreamWriter(m)) {
                if (svr_sockets.ContainsKey(sk))
                {
                    JWebService svr = svr_getValue(sk);
                }
                sw.Close();
                RenvoRioApp.theApp.theWd.result = m.ToArray();
            
            }}
            return(-2);
        }  // state


        public int qws(bool cln)
        {
            // Returns the latest message for the chosen side as bytes. That is the raw data when
            // the last event was binary, otherwise the text converted by Util.s2ba.
            if (cln ? sysclnbinary : sysbinary) RenvoRioApp.theApp.theWd.result = cln ? sysclnrawdata : sysrawdata;
            else RenvoRioApp.theApp.theWd.result = Util.s2ba(cln ? sysclndata : sysdata);
            return(-1);
            
        }
        
        public int certificate(string path, string pwd)
        {
            // Only stored here; the next listen with ssl reads them.
            pfxfile = path;
            pfxpwd = pwd;
            return 0;
        }

        public int proxy(string url, string usr, string pwd)
        {
            // Applied to each client created by a later connect; clients that already exist keep
            // their settings.
            proxyurl = url;
            proxyusr = usr;
            proxypwd = pwd;
            return 0;
        }

        public void OnClose(Object sender, CloseEventArgs e) 
        {
            sysclnbinary = false;
            // A close with code 1000 and reason bye gives the text 1000 bye.
            sysclndata = e.Code+" "+e.Reason;
            signalevent(sender,"close",true);
        }

        public void OnError(Object sender, WebSocketSharp.ErrorEventArgs e)
        {
            sysclnbinary = false;
            sysclndata = e.Message;
            signalevent(sender,"error",true);
        }

        public void OnOpen(Object sender, EventArgs e)
        {
            sysclnbinary = false;
            sysclndata = "";
            signalevent(sender,"open",true);
        }

        public void OnMessage(Object sender, MessageEventArgs e)
        {
            // Frames that are not text, binary or ping set nothing and raise no J event.
            if (e.IsText)
            {
                sysclnbinary = false;
                sysclndata = e.Data;
                signalevent(sender,"message",true);
            }
            else if (e.IsBinary)
            {
                sysclnbinary = true;
                sysclnrawdata = e.RawData;
                signalevent(sender,"messageb",true);
            }
            else if (e.IsPing)
            {
                sysclnbinary = false;
                sysclndata = "";
                signalevent(sender,"ping",true);
            }
        }

        public void OnCloseSvr(Object sender, CloseEventArgs e) 
        {
            sysbinary = false;
            sysdata = e.Code+" "+e.Reason;
            signalevent(sender,"close",false);
        }

        public void OnErrorSvr(Object sender, WebSocketSharp.ErrorEventArgs e)
        {
            sysbinary = false;
            sysdata = e.Message;
            signalevent(sender,"error",false);
        }

        public void OnOpenSvr(Object sender)
        {
            // The session is numbered before signalevent runs, so the lookup there finds it;
            // sender must be a JWebService.
            svr_sockets.Add(Interlocked.Increment(ref nextno), (JWebService)sender);
            sysbinary = false;
            sysdata = "";
            signalevent(sender,"open",false);
        }

        public void OnMessageSvr(Object sender, MessageEventArgs e)
        {
            if (e.IsText)
            {
                sysbinary = false;
                sysdata = e.Data;
                signalevent(sender,"message",false);
            }
            else if (e.IsBinary)
            {
                sysbinary = true;
                sysrawdata = e.RawData;
                signalevent(sender,"messageb",false);
            }
            else if (e.IsPing)
            {
                sysbinary = false;
                sysdata = "";
                signalevent(sender,"ping",false);
            }
        }
 
        public void signalevent(Object sender, string cevent, bool cln)
        {
            int sk=0;
            string path="";
            string s= cln ? "wscln_handler_z_" : "wssvr_handler_z_";
            if (cln)
            {
                // The number is found by comparing references. FirstOrDefault yields key 0 when
                // the sender is absent, and 0 never names a socket. A close event drops the entry
                // here, before the J handler runs.
                if (0!=(sk=cln_sockets.FirstOrDefault(x => x.Value == (WebSocket)sender).Key))
                {
                    s = "wscln_handler_z_";
                    if (cevent == "close") cln_sockets.Remove(sk);
                }
            }
            else if (0!=(sk=svr_sockets.FirstOrDefault(x => x.Value == (JWebService)sender).Key))
            {
                path = ((JWebService)sender).path;
                s = "wssvr_handler_z_";
                if (cevent == "close") svr_sockets.Remove(sk);
            }
            if (sk!=0) 
            {
                // The J call is skipped while tnomsgs is set and J is already executing; the sys*
                // fields and any close removal have still been applied. The sentence runs the
                // handler only if its name is defined as a verb (4!:0 gives 3) and throws its
                // result away. A client open on socket 2 passes 'open';2;'' with an empty path.
                if (!RenvoRioApp.theApp.theWd.tnomsgs || RenvoRioApp.theApp.jInterface.callDepth==0)
                    RenvoRioApp.theApp.JDo(
                      "(i.0 0)\"_ " + s + "^:(3=4!:0<'" + s + "') '" + cevent + "';" + 
                       Util.i2s(sk) + ";'" + path + "'",false);
            }
        }

        WebSocket cln_getValue(int sk)
        {
            // Returns null for an unknown number; the callers here check the table first.
            if (cln_sockets.ContainsKey(sk)) return cln_sockets[sk];
            return null;
        }

        JWebService svr_getValue(int sk)
        {
            if (svr_sockets.ContainsKey(sk)) return svr_sockets[sk];
            return null;
        }

    }  // JWebSocket
}
