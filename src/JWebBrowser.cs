using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

namespace J.Net
{
    // jlib/qtide/jwebbrowser.ijs

    [System.ComponentModel.DesignerCategory("Code")]
    class JWebBrowser : Child
    {
        string baseUrl="", curl="";

        public JWebBrowser(string n, string s, JForm f, Pane p) : base(n,s,f,p) {
            type="webview";
            WebBrowser m=new WebBrowser();
            if (RenvoRioApp.theApp.theWd.fontdef != null) m.Font = RenvoRioApp.theApp.theWd.fontdef.font;
            m.ScriptErrorsSuppressed = true;
            widget=m;
            // Stored but not read by the code in this file.
            baseUrl="dummy.html";
        }

        public override void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                ((WebBrowser)widget).Dispose();
            }
        }

        public override byte[] get(string p, string v)
        {
            return(base.get(p,v));  // no nvp for WebBrowser yet
        }

        public override void set(string p, string v)
        {
            WebBrowser e = (WebBrowser)widget;
            if (p=="baseurl")
            {
                baseUrl=Util.remquotes(v);
            }
            else if (p=="html")
            {
                try
                {  // html error for big (~5K) html, but ok for smaller
                    // Script errors are suppressed; an HTML load failure is reported.
                    e.DocumentText=Util.remquotes(v);
                }
                catch (Exception)
                {
                    RenvoRioApp.theApp.theWd.error("set html error: "+id);
                }
            }
            else if (p=="url")
            {
                try
                {
                    // A malformed URL makes the Uri constructor throw, and the error is reported.
                    e.Navigate(new Uri(Util.remquotes(v)));
                    curl=Util.remquotes(v);
                }
                catch (Exception)
                {
                    RenvoRioApp.theApp.theWd.error("set url error: "+id+" "+v);
                }
            }
            else base.set(p,v);
        }

        public override byte[] state() {
            using (MemoryStream m = new MemoryStream()) {
            using (StreamWriter sw = new StreamWriter(m)) {
                // curl is the URL last navigated to with set url.
                sw.Write(Util.spair(id+"_curl",curl));
                sw.Close();
                return m.ToArray();
            }}
        }
    }  // JWebBrowser
}
