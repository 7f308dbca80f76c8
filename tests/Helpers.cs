/*
 * A WebSocket client that connects in its constructor and records, under one lock, every text and
 * binary frame plus the close code and reason. Polling helpers then wait on those records from the
 * test thread without running engine frames. Tests use it as an app or driver, and AnswerProbe
 * replies to a server request by echoing its ids.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;

/// <summary>
/// A raw WebSocket client standing for an app, a driver or the desktop; it keeps what it receives.
/// </summary>
public class Client
{
    public readonly WebSocket Ws;
    public readonly List<string> Texts = new List<string>();
    public readonly List<byte[]> Binaries = new List<byte[]>();
    public ushort CloseCode;
    public string CloseReason;

    public Client(string url)
    {
        Ws = new WebSocket(url);
        // For wss the client accepts any server certificate and uses TLS 1.2, so loopback servers
        // with local certificates can be reached.
        if (url.StartsWith("wss"))
        {
            Ws.SslConfiguration.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
            Ws.SslConfiguration.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
        }
        Ws.OnMessage += (sender, e) =>
        {
            // Handlers run on the socket's own thread. The Texts lock guards both lists and is
            // also taken by Has and Received.
            lock (Texts)
            {
                if (e.IsText)
                {
                    Texts.Add(e.Data);
                }
                else
                {
                    Binaries.Add(e.RawData);
                }
            }
        };
        // CloseCode stays 0 until the socket closes, which WaitClosed waits for.
        Ws.OnClose += (sender, e) =>
        {
            CloseReason = e.Reason;
            CloseCode = e.Code;
        };
        Ws.Connect();
    }

    /// <summary>
    /// Polls every 10 ms. The final check after the timeout gives the assertion its result.
    /// </summary>
    public static void Until(Func<bool> condition, int timeoutMs = 10000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition() && watch.ElapsedMilliseconds < timeoutMs)
        {
            Thread.Sleep(10);
        }
        Assert.True(condition(), "condition not met in time");
    }

    public bool Has(Func<string, bool> match)
    {
        lock (Texts)
        {
            return Texts.Any(match);
        }
    }

    public List<JObject> Received(string commandName)
    {
        lock (Texts)
        {
            // Only texts starting with "{" are parsed as JSON. Other frames are skipped, not
            // treated as errors.
            return Texts.Where(t => t.StartsWith("{")).Select(JObject.Parse).Where(m => (string)m["commandName"] == commandName).ToList();
        }
    }

    public JObject WaitFor(string commandName, int count = 1)
    {
        // With count 2, waits for two matching messages and returns the second.
        Until(() => Received(commandName).Count >= count);
        return Received(commandName)[count - 1];
    }

    public void WaitClosed(ushort code, string reason = "")
    {
        Until(() => CloseCode != 0);
        Assert.Equal(code, CloseCode);
        Assert.Contains(reason, CloseReason);
    }

    public void Send(object message) => Ws.Send(JObject.FromObject(message).ToString());

    /// <summary>
    /// Answers the server's engine probe as the given command does (getObjectComponentProperty or
    /// callComponentMethodForObject): with a version, or with componentNotFound when it is null.
    /// </summary>
    public void AnswerProbe(string commandName, string version, int count = 1)
    {
        JObject probe = WaitFor(commandName, count);
        // Echoes the probe's messageId and driverId. The error object is set only when version is
        // null.
        Send(new { messageId = (string)probe["messageId"], driverId = (string)probe["driverId"], commandName, isNotification = false, data = version, error = version == null ? new { type = "componentNotFound" } : null });
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a port, which is released at once. It is free only at that
    /// moment.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
