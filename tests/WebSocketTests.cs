/*
 * Runs ws commands against a server and clients on the loopback address and checks the handler
 * output that each event leaves in the session. Handlers defines one J handler per side that
 * echoes the side, the event name, the socket number, the path and the last data read with qws.
 * Because the events arrive asynchronously, See polls the session until a given line appears. Each
 * test uses its own fixed port and stops the server with ws listen 0 or Dispose, so the port is
 * free afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace J.Net.Tests
{
	/// <summary>
	/// Websockets through the ws commands, on 127.0.0.1 (issue 7). Events come from the websocket
	/// threads onto the UI thread, so the tests wait for the handlers' output in the session.
	/// </summary>
	[Collection("app")]
	public class WebSocketTests
	{
		readonly App a;
		public WebSocketTests(App a) { this.a = a; }

		// each handler shows: side event socket path [data of the last event, read with qws]
		const string Handlers = @"
wssvr_handler=: 3 : 0
echo 'svr ', (>0{y), ' ', ("":>1{y), ' ', (>2{y), ' [', (wd 'ws qws 0'), ']'
)
wscln_handler=: 3 : 0
echo 'cln ', (>0{y), ' ', ("":>1{y), ' ', (>2{y), ' [', (wd 'ws qws 1'), ']'
)
";

		/// <summary>
		/// The whole session is searched, so text already present from earlier output passes at
		/// once.
		/// </summary>
		void See(string text) => a.Until(() => a.Session.Contains(text));

		[Fact]
		public void LoopbackRoundTripWithEventsQueryAndClose()
		{
			const string port = "47611";
			try {
				// An empty reply shows that listen and addurl succeeded and no handler has run
				// yet.
				Assert.Equal("", a.Script(Handlers + "wd 'ws listen " + port + "'\nwd 'ws addurl /echo'\n"));
				string c = a.W("ws connect ws://127.0.0.1:" + port + "/echo").Trim();
				Assert.Matches(@"^\d+$", c);
				// Client events have an empty path, hence the two spaces before the data brackets.
				See("cln open " + c + "  []");
				a.Until(() => Regex.IsMatch(a.Session, @"svr open \d+ /echo \[\]"));
				// The server-side socket number is known only from its open event, so it is read
				// back from the session.
				string s = Regex.Match(a.Session, @"svr open (\d+) /echo \[\]").Groups[1].Value;
				Assert.NotEqual(c, s);
				// ws query 1 lists client sockets and ws query 0 lists server sockets, one per
				// line.
				Assert.Contains(c + "\n", a.W("ws query 1"));
				Assert.Contains(s + "\n", a.W("ws query 0"));

				a.W("ws send " + c + " \"hello server\"");
				See("svr message " + s + " /echo [hello server]");
				a.W("ws send " + s + " \"hello client\"");
				See("cln message " + c + "  [hello client]");
				a.W("ws sendb " + c + " \"bytes up\"");
				See("svr messageb " + s + " /echo [bytes up]");
				a.W("ws sendb " + s + " \"bytes down\"");
				See("cln messageb " + c + "  [bytes down]");
				Assert.Equal("bytes down\n", a.W("ws qws 1"));
				Assert.Equal("bytes up\n", a.W("ws qws 0"));

				// a broadcast reaches each client of the path once
				string c2 = a.W("ws connect ws://127.0.0.1:" + port + "/echo").Trim();
				See("cln open " + c2 + "  []");
				// Socket 0 in send addresses all of the server's clients rather than one socket.
				a.W("ws send 0 \"to all\"");
				See("cln message " + c + "  [to all]");
				See("cln message " + c2 + "  [to all]");
				// The pause gives any duplicate delivery time to show up before the count must be
				// exactly two.
				Thread.Sleep(300);
				Assert.Equal(2, Regex.Matches(a.Session, @"cln message \d+  \[to all\]").Count);

				a.W("ws close " + c);
				// Closing from the client reports 1005 on both ends, and the closed sockets drop
				// out of the queries.
				See("cln close " + c + "  [1005 ]");
				See("svr close " + s + " /echo [1005 ]");
				Assert.DoesNotContain(c + "\n", a.W("ws query 1"));
				Assert.DoesNotContain(s + "\n", a.W("ws query 0"));
			} finally {
				// Stopping in finally frees the port even when an assertion has failed.
				a.W("ws listen 0");
			}
			// the server is gone: a new client's connect fails with a close event
			string d = a.W("ws connect ws://127.0.0.1:" + port + "/echo").Trim();
			// With nothing listening, connect still returns a socket number, and the failure
			// arrives as a close event carrying 1006.
			See("cln close " + d + "  [1006 ");
		}

		[Fact]
		public void DisposeClosesClientsAndStopsServer()
		{
			Assert.Equal("", a.Script(Handlers + "wd 'ws listen 47613'\nwd 'ws addurl /echo'\n"));
			string c = a.W("ws connect ws://127.0.0.1:47613/echo").Trim();
			See("cln open " + c + "  []");
			// ws is a private field of Wd, reached by reflection so that Dispose can be called and
			// the field cleared.
			FieldInfo ws = typeof(Wd).GetField("ws", BindingFlags.Instance | BindingFlags.NonPublic);
			a.Ui(() => { ((JWebSocket)ws.GetValue(a.wd)).Dispose(); ws.SetValue(a.wd, null); });
			See("cln close " + c + "  [1005 ]");
			// the server has stopped: its port is free
			var l = new TcpListener(IPAddress.Loopback, 47613);
			l.Start();
			l.Stop();
		}

		[Fact]
		public void ErrorsAnswerThroughQer()
		{
			// Starting with no server running makes addurl fail below.
			a.W("ws listen 0");
			Assert.Contains("|wd: send: socket number error", a.W("ws send 9999 \"x\""));
			Assert.Contains("|wd: sendb: socket number error", a.W("ws sendb 9999 \"x\""));
			Assert.Equal("sendb: socket number error\n", a.W("qer"));
			Assert.Contains("|wd: addurl: server not started", a.W("ws addurl /echo"));
			Assert.Contains("|wd: connect: failed", a.W("ws connect \"\""));
			Assert.Equal("connect: failed\n", a.W("qer"));
			// Holding the port with another listener makes ws listen fail on it.
			var held = new TcpListener(IPAddress.Loopback, 47612);
			held.Start();
			try {
				Assert.Contains("|wd: listen: failed", a.W("ws listen 47612"));
			} finally {
				held.Stop();
			}
			Assert.Equal("listen: failed\n", a.W("qer"));
		}
	}
}
