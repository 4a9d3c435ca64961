/*
 * Tests that drive the Common.Net TCP, UDP, MQTT and serial links over loopback or a
 * pseudo-terminal pair, and check the frame splitter on its own. Each test builds its own server
 * and clients and turns their events into TaskCompletionSource signals. It then awaits those
 * signals under the shared Timeout, so a missing event fails the test instead of hanging it.
 * FreePort supplies a port with no listener, for the refused-connect case and for endpoints that
 * need a port number up front.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Common.Net.Com;
using Common.Net.Mqtt;
using Common.Net.Tcp;
using Common.Net.Udp;
using Common.Net.Utility;
using MQTTnet;
using MQTTnet.Server;
using MqttClient = Common.Net.Mqtt.MqttClient;
using TcpClient = Common.Net.Tcp.TcpClient;
using UdpClient = Common.Net.Udp.UdpClient;

namespace Common.Net.Tests;

/// <summary>Common.Net 的通信: TCP, UDP, MQTT, 串口, 帧解析 / the links of Common.Net on loopback</summary>
public class NetTests
{
    /// <summary>
    /// Upper bound on every awaited signal; WaitAsync throws TimeoutException when it passes.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is read back and released; the port is
    /// only known to be free at the moment the listener stops.
    /// </summary>
    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task Tcp_client_and_server_exchange_data_and_stop_disconnects_clients()
    {
        // Port 0 lets the OS choose, so the clients below read the real endpoint from
        // server.Server.LocalEndPoint.
        using var server = new TcpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
        // RunContinuationsAsynchronously keeps the awaiting test code from running inline on the
        // thread that raises Received and calls TrySetResult.
        var serverReceived = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The server echoes the data reversed, so sending [1,2,3] must come back as [3,2,1].
        server.Accepted += (_, client) => client.Received += (c, data) =>
        {
            serverReceived.TrySetResult(data);
            c.Send(data.Reverse().ToArray());
        };
        server.StartAndAccept();

        using var client = new TcpClient { RemoteEndPoint = server.Server.LocalEndPoint!, ConnectTimeout = 2000 };
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Disconnected += _ => disconnected.TrySetResult();

        var reply = await client.SendAndReceiveAsync([1, 2, 3]).WaitAsync(Timeout);

        Assert.Equal([1, 2, 3], await serverReceived.Task.WaitAsync(Timeout));
        Assert.Equal([3, 2, 1], reply);

        // 服务端停止后客户端收到断开 / stopping the server drops the client
        _ = client.ReceiveAsync();
        // Stopping the server is expected both to raise the client's Disconnected and to empty
        // server.Clients.
        server.Stop();
        await disconnected.Task.WaitAsync(Timeout);
        Assert.False(client.IsConnected);
        Assert.Empty(server.Clients);
    }

    [Fact]
    public void Tcp_connect_to_a_closed_port_throws_and_leaves_the_client_disconnected()
    {
        // FreePort's port has no listener, so the connect is refused rather than timing out.
        using var client = new TcpClient { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, FreePort()), ConnectTimeout = 2000 };

        Assert.ThrowsAny<SocketException>(client.Connect);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task Udp_client_and_server_exchange_datagrams()
    {
        using var server = new UdpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
        var serverReceived = new TaskCompletionSource<(byte[] Data, EndPoint From)>(TaskCreationOptions.RunContinuationsAsynchronously);
        server.Received += (s, data, from) =>
        {
            serverReceived.TrySetResult((data, from));
            s.Send(Encoding.ASCII.GetBytes("pong"), from);
        };
        server.StartAndReceive();

        using var client = new UdpClient { RemoteEndPoint = server.Server!.LocalEndPoint!, ReceiveTimeout = 2000 };
        var reply = await client.SendAndReceiveAsync(Encoding.ASCII.GetBytes("ping")).WaitAsync(Timeout);

        var (data, from) = await serverReceived.Task.WaitAsync(Timeout);
        Assert.Equal("ping", Encoding.ASCII.GetString(data));
        // The datagram must come from the client's own bound local endpoint, which is also where
        // the server sends its reply.
        Assert.Equal(client.Client!.LocalEndPoint, from);
        Assert.Equal("pong", Encoding.ASCII.GetString(reply!));

        // 对端不应答时按 ReceiveTimeout 结束而非一直等待 / a peer that never answers ends the call at ReceiveTimeout instead of waiting forever
        using var mute = new System.Net.Sockets.UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // mute never reads or answers. ReceiveTimeout of 200 ms is far below the 5 s Timeout, so
        // the expected OperationCanceledException must come from the client's own timeout.
        // WaitAsync would throw TimeoutException, which is not an OperationCanceledException.
        using var asking = new UdpClient { RemoteEndPoint = mute.Client.LocalEndPoint!, ReceiveTimeout = 200 };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => asking.SendAndReceiveAsync([1]).WaitAsync(Timeout));
        // The same bound on the server side, asking the silent socket by endpoint.
        server.ReceiveTimeout = 200;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => server.SendAndReceiveAsync([1], mute.Client.LocalEndPoint!).WaitAsync(Timeout));
    }

    [Fact]
    public void Blocking_connects_work_however_many_there_are()
    {
        using var server = new TcpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
        server.StartAndAccept();

        // Ten rounds of blocking connects; each round's using disposes both clients before the
        // next begins.
        for (var i = 0; i < 10; i++)
        {
            // No listener is behind this UDP port, yet IsConnected is asserted true. The UDP
            // connect is expected to succeed without an answer from the peer.
            using var udp = new UdpClient { RemoteEndPoint = new IPEndPoint(IPAddress.Loopback, FreePort()), ConnectTimeout = 2000 };
            using var tcp = new TcpClient { RemoteEndPoint = server.Server.LocalEndPoint!, ConnectTimeout = 2000 };
            udp.ConnectAndReceive();
            tcp.Connect();
            Assert.True(udp.IsConnected && tcp.IsConnected);
        }
    }

    [Fact]
    public async Task Tcp_peer_reset_raises_disconnected_once_on_both_sides_and_leaves_the_server()
    {
        using var server = new TcpServer { LocalEndPoint = new IPEndPoint(IPAddress.Loopback, 0) };
        // Holds the server-side clients; the test polls its Count until both connections have been
        // accepted.
        var accepted = new ConcurrentQueue<TcpClient>();
        var events = new ConcurrentQueue<string>();
        var serverDropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        server.Accepted += (_, c) =>
        {
            accepted.Enqueue(c);
            c.Disconnected += _ => { events.Enqueue("server"); serverDropped.TrySetResult(); };
        };
        server.StartAndAccept();

        // stays remains connected, so after the reset the server must still hold exactly one
        // client.
        using var stays = new TcpClient { RemoteEndPoint = server.Server.LocalEndPoint!, ConnectTimeout = 2000 };
        // Not in a using: it is disposed explicitly once both Disconnected events have fired.
        var reset = new TcpClient { RemoteEndPoint = server.Server.LocalEndPoint!, ConnectTimeout = 2000 };
        var clientDropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        reset.Disconnected += _ => { events.Enqueue("client"); clientDropped.TrySetResult(); };
        await stays.ConnectAsync();
        await reset.ConnectAndReceiveAsync();
        while (accepted.Count < 2) await Task.Delay(10);

        // 以 RST 断开 (linger 0) / drop with a reset (linger 0)
        reset.Client.LingerState = new LingerOption(true, 0);
        // Closing the raw socket with linger on and a 0 timeout makes it send a reset instead of a
        // normal shutdown.
        reset.Client.Close();
        await Task.WhenAll(serverDropped.Task, clientDropped.Task).WaitAsync(Timeout);
        reset.Dispose();

        // Order() sorts the entries, so this checks that each side fired exactly once, not which
        // side fired first.
        Assert.Equal(["client", "server"], events.Order());
        Assert.Single(server.Clients);
    }

    [Fact]
    public async Task Mqtt_clients_exchange_a_message_through_the_server()
    {
        var port = FreePort();
        // The builder needs an explicit port, which is why FreePort is used instead of port 0.
        using var server = new Common.Net.Mqtt.MqttServer
        {
            Builder = new MqttServerOptionsBuilder().WithDefaultEndpoint().WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(port)
        }.Initialize();
        await server.Server.StartAsync();

        using var subscriber = new MqttClient { Host = "127.0.0.1", Port = port }.Initialize();
        using var publisher = new MqttClient { Host = "127.0.0.1", Port = port }.Initialize();
        var received = new TaskCompletionSource<(string Topic, string Payload)>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscriber.Client.ApplicationMessageReceivedAsync += e =>
        {
            received.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };

        // The subscriber connects and subscribes before anything is published, because MQTT does
        // not deliver an earlier non-retained message to a later subscriber.
        await subscriber.Client.ConnectAsync(subscriber.Options).WaitAsync(Timeout);
        // "+" matches one topic level, so "agv/7/state" is delivered.
        await subscriber.Client.SubscribeAsync("agv/+/state").WaitAsync(Timeout);
        await publisher.Client.ConnectAsync(publisher.Options).WaitAsync(Timeout);
        await publisher.Client.PublishStringAsync("agv/7/state", "{\"battery\":80}").WaitAsync(Timeout);

        Assert.True(subscriber.IsConnected && publisher.IsConnected);
        Assert.Equal(("agv/7/state", "{\"battery\":80}"), await received.Task.WaitAsync(Timeout));
        await server.Server.StopAsync();
    }

    [Fact]
    public async Task Serial_clients_exchange_data_over_a_pseudo_terminal_pair()
    {
        // A fresh Guid in the link names keeps concurrent runs from sharing pseudo-terminals.
        var name = $"/tmp/welbezo-com-{Guid.NewGuid():N}";
        // socat joins two raw pseudo-terminals without echo, so bytes written to the "-b" link are
        // read from the "-a" link.
        using var socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={name}-a pty,raw,echo=0,link={name}-b")
        {
            RedirectStandardError = true,
            UseShellExecute = false
        })!;
        try
        {
            var watch = Stopwatch.StartNew();
            // Waits up to Timeout for socat to create both symlinks before the ports are opened.
            while (!(File.Exists($"{name}-a") && File.Exists($"{name}-b")) && watch.Elapsed < Timeout)
            {
                await Task.Delay(20);
            }

            using var reader = new ComClient { PortName = $"{name}-a", BaudRate = 115200, ReadTimeout = 100 };
            using var writer = new ComClient { PortName = $"{name}-b", BaudRate = 115200 };
            var chunks = new ConcurrentQueue<byte[]>();
            var all = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The serial line can deliver the frame in several pieces, so the handler counts bytes
            // until all 4 have arrived.
            reader.Readed += (_, data) =>
            {
                chunks.Enqueue(data);
                if (chunks.Sum(chunk => chunk.Length) >= 4) all.TrySetResult();
            };
            reader.OpenAndRead();
            // 线路空闲超过 ReadTimeout 不关闭串口 / a line idle longer than ReadTimeout keeps the port open
            await Task.Delay(300);

            Assert.True(writer.Write([0xAA, 0x01, 0x02, 0x55]));
            await all.Task.WaitAsync(Timeout);

            // The pieces joined in arrival order must rebuild the written bytes exactly.
            Assert.Equal([0xAA, 0x01, 0x02, 0x55], chunks.SelectMany(chunk => chunk).ToArray());
            writer.Close();
            Assert.False(writer.IsOpen);
        }
        finally
        {
            // Runs even when an assertion fails, so no socat process outlives the test.
            socat.Kill();
            await socat.WaitForExitAsync();
        }
    }

    [Fact]
    public void Packet_splits_frames_by_start_and_end_flags_across_chunks_and_skips_garbage()
    {
        // In the first chunk, 0x00 before the start flag is dropped and AA 01 55 is a whole frame.
        // The trailing AA 02 is held until the second chunk's 03 55 closes it. Flush must then
        // find nothing left over.
        var packet = new Packet(startFlag: [0xAA], endFlag: [0x55]);

        var first = packet.Parse([0x00, 0xAA, 0x01, 0x55, 0xAA, 0x02]);
        var second = packet.Parse([0x03, 0x55]);

        Assert.Equal([new byte[] { 0xAA, 0x01, 0x55 }], first);
        Assert.Equal([new byte[] { 0xAA, 0x02, 0x03, 0x55 }], second);
        Assert.Empty(packet.Flush());
    }
}
