using System;
using System.Net;
using System.Threading;
using System.Windows.Forms;

using WebSocketSharp;
using ExecutionContext = System.Threading.ExecutionContext;

#region WebSocketSharp

namespace WebSocketSharp
{
  /// <summary>
  /// Indicates the byte order.
  /// </summary>
  public enum ByteOrder
  {
    /// <summary>
    /// Indicates the byte order is little-endian.
    /// </summary>
    Little,
    /// <summary>
    /// Indicates the byte order is big-endian.
    /// </summary>
    Big
  }

  /// <summary>
  /// Indicates the compression method is used to compress a message payload.
  /// </summary>
  public enum CompressionMethod : byte
  {
    /// <summary>
    /// Indicates non compression is used.
    /// </summary>
    None,
    /// <summary>
    /// Indicates DEFLATE is used.
    /// </summary>
    Deflate
  }

  /// <summary>
  /// Values are the bit as it appears in the frame header, so a cast from a read bit needs no
  /// translation.
  /// </summary>
  internal enum Fin : byte
  {
    More  = 0x0,
    Final = 0x1
  }

  internal enum Mask : byte
  {
    Off = 0x0,
    On  = 0x1
  }

  /// <summary>
  /// Only the defined opcodes are named; casting any other value read from a frame gives an unnamed
  /// enum value rather than an error.
  /// </summary>
  internal enum Opcode : byte
  {
    Cont   = 0x0,
    Text   = 0x1,
    Binary = 0x2,
    Close  = 0x8,
    Ping   = 0x9,
    Pong   = 0xa
  }

  /// <summary>
  /// Backed by byte and holds a single bit, the same as Fin and Mask.
  /// </summary>
  internal enum Rsv : byte
  {
    Off = 0x0,
    On  = 0x1
  }

  /// <summary>
  /// Indicates the state of a WebSocket connection.
  /// </summary>
  public enum WebSocketState : ushort
  {
    /// <summary>
    /// Equivalent to numeric value 0. Indicates that the connection has not been
    /// established.
    /// </summary>
    Connecting = 0,
    /// <summary>
    /// Equivalent to numeric value 1. Indicates that the connection has been
    /// established, and the communication is possible.
    /// </summary>
    Open       = 1,
    /// <summary>
    /// Equivalent to numeric value 2. Indicates that the connection is going
    /// through the closing handshake.
    /// </summary>
    Closing    = 2,
    /// <summary>
    /// Equivalent to numeric value 3. Indicates that the connection has been
    /// closed or could not be opened.
    /// </summary>
    Closed     = 3
  }
}

#endregion WebSocket

#region WebSocketSharp.Net

namespace WebSocketSharp.Net {

  /// <summary>
  /// Contains the values of the schemes for authentication.
  /// </summary>
  public enum AuthenticationSchemes
  { 
  /// <summary>
  /// No authentication is allowed.
  /// </summary>
  None = 0, 
  /// <summary>
  /// Digest authentication is allowed.
  /// </summary>
  Digest = 1, 
  /// <summary>
  /// Basic authentication is allowed.
  /// </summary>
  Basic = 8,
  /// <summary>
  /// Anonymous authentication is allowed.
  /// </summary>
  Anonymous = 0x8000
  }

  /// <summary>
  /// Backed by int; code that compares these states relies on this declaration order.
  /// </summary>
  internal enum InputChunkState {
    None,
    Data,
    DataEnded,
    Trailer,
    End
  }

  internal enum InputState {
    RequestLine,
    Headers
  }

  internal enum LineState {
    None,
    Cr,
    Lf
  }

}

#endregion WebSocketSharp.Net

#region WebSocketSharp.Server

namespace WebSocketSharp.Server {

  /// <summary>
  /// Exposes the methods and properties used to access the information in a WebSocket session
  /// in the WebSocket service.
  /// </summary>
  public interface IWebSocketSession
  {
    #region Public Properties

    /// <summary>
    /// Gets the current state of the connection.
    /// </summary>
    /// <value>
    /// One of the <see cref="WebSocketSharp.WebSocketState"/> enum values, indicates
    /// the current state of the connection.
    /// </value>
    WebSocketState ConnectionState { get; }

    /// <summary>
    /// Gets the WebSocket context for the current session.
    /// </summary>
    /// <value>
    /// A <see cref="WebSocketSharp.Net.WebSockets.WebSocketContext"/> that provides the access to
    /// the WebSocket connection for the current session.
    /// </value>
    WebSocketSharp.Net.WebSockets.WebSocketContext Context { get; }

    /// <summary>
    /// Gets the unique ID of the current session.
    /// </summary>
    /// <value>
    /// A <see cref="string"/> that represents the unique ID of the current session.
    /// </value>
    string ID { get; }

    /// <summary>
    /// Gets the subprotocol for the current session.
    /// </summary>
    /// <value>
    /// A <see cref="string"/> that represents the subprotocol for the current session.
    /// </value>
    string Protocol { get; }

    /// <summary>
    /// Gets the time that the current session has started.
    /// </summary>
    /// <value>
    /// A <see cref="DateTime"/> that represents the time that the current session has started,
    /// that is, the time that the WebSocket connection for the current session has been established.
    /// </value>
    DateTime StartTime { get; }

    #endregion
  }

  /// <summary>
  /// Backed by int; values follow declaration order from Ready as 0 to Stop as 3.
  /// </summary>
  internal enum ServerState
  {
    Ready,
    Start,
    ShuttingDown,
    Stop
  }

}

#endregion
