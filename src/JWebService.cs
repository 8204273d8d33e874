/*
 * Connects a WebSocketSharp server session to its JWebSocket owner by forwarding each open,
 * message, error and close event to it along with this instance, so the owner can tell sessions
 * apart.
 */
using System.ComponentModel;

namespace J.Net
{
    [DesignerCategory("Code")]
    class JWebService : WebSocketSharp.Server.WebSocketBehavior
    {
        private JWebSocket _ws;
        public string path;

        public JWebService()
            : this(null, null)
        {
        }

        public JWebService(JWebSocket ws, string s)
        {
            _ws = ws;
            path = s;
        }

        /// <summary>
        /// Makes the protected Sessions public so the owner can reach every session of this
        /// service.
        /// </summary>
        public WebSocketSharp.Server.WebSocketSessionManager mSessions
        {
            get
            {
                return Sessions;
            }
        }

        protected override void OnClose(WebSocketSharp.CloseEventArgs e)
        {
            _ws.OnCloseSvr(this, e);
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            _ws.OnErrorSvr(this, e);
        }

        protected override void OnMessage(WebSocketSharp.MessageEventArgs e)
        {
            _ws.OnMessageSvr(this, e);
        }

        protected override void OnOpen()
        {
            _ws.OnOpenSvr(this);
        }

        /// <summary>
        /// Public wrappers over the protected base Send, so the owner can reply on this session.
        /// </summary>
        public void Send(string s)
        {
            base.Send(s);
        }

        public void Send(byte[] s)
        {
            base.Send(s);
        }
    }
}
