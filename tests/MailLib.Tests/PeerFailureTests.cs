/*
 * Stands up one-shot loopback peers with TcpListener and drives Pop3, Imap4 and Smtp against them,
 * wrapping each call in a time limit. Peer starts the listener and a background thread that
 * accepts one socket and runs a scripted behaviour on it. Say and Hear write and read raw ASCII
 * lines on that socket. Within runs a component call on the thread pool and fails the test if the
 * call does not finish in time.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MailLib;
using Xunit;

// Peers on 127.0.0.1 that close the connection or stall: each call ends in time with the code that tells why;
// a released component closes its own connection.
public class PeerFailureTests
{
    const ShowErrorMessageValues Off = ShowErrorMessageValues.nmErrorMessageOff;

    // Serves one connection with serve on a thread of its own, then closes it; returns the port.
    static short Peer(Action<Socket> serve)
    {
        // Port 0 lets the OS pick a free port, and LocalEndpoint reports it once Start has run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Peer returns right away, while this thread blocks in AcceptSocket until the component
        // connects.
        new Thread(() =>
        {
            using Socket peer = listener.AcceptSocket();
            // The scripted peer can hit a SocketException when the component closes or resets its
            // end first, so it is swallowed; disposing the accepted socket is what the component
            // sees as the peer closing.
            try { serve(peer); } catch (SocketException) { }
        }) { IsBackground = true }.Start();
        return (short)((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void Say(Socket peer, string text) => peer.Send(Encoding.ASCII.GetBytes(text));

    static string Hear(Socket peer)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time up to LF so nothing past the line is consumed; the CR stays in
        // the result, and a closed connection (Receive returning 0) ends the line early.
        while (peer.Receive(one) == 1 && one[0] != 10)
            line.Append((char)one[0]);
        return line.ToString();
    }

    static T Within<T>(int milliseconds, Func<T> call)
    {
        // Running the call as a task lets a hung call fail the assertion instead of hanging the
        // whole run; the task is simply left running in that case.
        Task<T> task = Task.Run(call);
        Assert.True(task.Wait(milliseconds), "the call did not return in time");
        return task.Result;
    }

    [Fact]
    public void ClosedConnectionEndsTheCallAtOnce()
    {
        // The peer greets, reads one command and closes, so Connect succeeds and the next command,
        // Noop, finds the connection gone and reports 2010.
        var pop = new Pop3 { RemoteHost = "127.0.0.1", RemotePort = Peer(peer => { Say(peer, "+OK ready\r\n"); Hear(peer); }), ShowErrorMessage = Off };
        Assert.Equal(0, pop.Init());
        Assert.Equal(0, pop.Connect());
        Assert.Equal(2010, Within(5000, pop.Noop));
        Assert.False(pop.IsConnected);
        // This peer closes right after accepting, so Imap4 meets the close while still waiting for
        // its greeting.
        var imap = new Imap4 { RemoteHost = "127.0.0.1", RemotePort = Peer(peer => { }), ShowErrorMessage = Off };
        Assert.Equal(0, imap.Init());
        Assert.Equal(2010, Within(5000, imap.Connect));
        Assert.False(imap.IsConnected());
    }

    [Fact]
    public void ReleasingTheComponentClosesItsConnection()
    {
        var closed = new CountdownEvent(2);
        // Each peer greets, then reads until the client closes (Receive returns 0) and signals;
        // the count of 2 is reached only after both Dispose and ReleaseUnmanaged have closed their
        // sockets.
        short Holding(string greeting) => Peer(peer => { Say(peer, greeting); while (peer.Receive(new byte[64]) > 0) { } closed.Signal(); });
        var pop = new Pop3 { RemoteHost = "127.0.0.1", RemotePort = Holding("+OK ready\r\n"), ShowErrorMessage = Off };
        Assert.Equal(0, pop.Init());
        Assert.Equal(0, pop.Connect());
        pop.Dispose();
        var imap = new Imap4 { RemoteHost = "127.0.0.1", RemotePort = Holding("* OK ready\r\n"), ShowErrorMessage = Off };
        Assert.Equal(0, imap.Init());
        Assert.Equal(0, imap.Connect());
        imap.ReleaseUnmanaged();
        Assert.True(closed.Wait(5000), "the peer is still connected");
    }

    [Fact]
    public void StalledPeerTimesOut()
    {
        // The peer accepts but never greets, so the 1000 ms ReceiveTimeOut runs out inside
        // Connect, well within the 4000 ms limit.
        var imap = new Imap4 { RemoteHost = "127.0.0.1", RemotePort = Peer(peer => Thread.Sleep(8000)), ShowErrorMessage = Off, ReceiveTimeOut = 1000 };
        Assert.Equal(0, imap.Init());
        Assert.Equal(2010, Within(4000, imap.Connect));
        // LastSockError keeps the socket error of the timed-out receive.
        Assert.Equal(10060, imap.LastSockError);

        var pop = new Pop3 { RemoteHost = "127.0.0.1", ShowErrorMessage = Off, ReceiveTimeOut = 1000, RemotePort = Peer(peer =>
        {
            Say(peer, "+OK ready\r\n");
            Hear(peer);
            // Sends the +OK and one line of the message but never the closing dot line, so the
            // retrieve stalls partway through the body.
            Say(peer, "+OK\r\nfirst line\r\n");
            Thread.Sleep(8000);
        }) };
        Assert.Equal(0, pop.Init());
        Assert.Equal(0, pop.Connect());
        Assert.Equal(2010, Within(4000, () => pop.RetrieveAsText(1)));
        Assert.Equal(10060, pop.LastSockError);
        // After the timeout the component treats the connection as lost.
        Assert.False(pop.IsConnected);

        // The body is 66000 lines of 100 bytes (98 x plus CRLF), about 6.6 MB. Once the peer stops
        // reading, the socket buffers fill, and SendTimeOut rather than ReceiveTimeOut ends the
        // send with 2009.
        var smtp = new Smtp { RemoteHost = "127.0.0.1", ShowErrorMessage = Off, SendTimeOut = 1000, ReceiveTimeOut = 5000, From = "bob@localhost",
            DocInput = string.Concat(Enumerable.Repeat(new string('x', 98) + "\r\n", 66000)), RemotePort = Peer(peer =>
        {
            Say(peer, "220 ready\r\n");
            // Answers 250 to every command up to DATA, whatever it is.
            while (!Hear(peer).StartsWith("DATA"))
                Say(peer, "250 ok\r\n");
            Say(peer, "354 go on\r\n");
            Thread.Sleep(8000); // reads no more
        }) };
        smtp.To.Add("alice@localhost");
        Assert.Equal(0, smtp.Init());
        Assert.Equal(0, smtp.Connect());
        Assert.Equal(2009, Within(4000, smtp.SendMessage));
        Assert.Equal(10060, smtp.LastSockError);
    }
}
