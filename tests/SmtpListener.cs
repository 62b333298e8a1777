/*
 * Runs an SMTP server on loopback, on a port the system picks, for tests that send mail. The
 * constructor starts listening and launches an accept loop, and each connection is served on its
 * own task. A session answers every command line, collects the recipients it accepts and, on DATA,
 * adds them and the message text to the shared lists under a lock on Delivered. Dispose stops the
 * listener, which ends the accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// A minimal SMTP server on 127.0.0.1 for the tests: records each message's recipients and
/// refuses recipients whose address starts with "bad".
/// </summary>
sealed class SmtpListener : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port; Port reads the chosen one after Start.
    /// </summary>
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

    public SmtpListener()
    {
        listener.Start();
        Task.Run(Accept);
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public List<string> Delivered { get; } = new List<string>();

    /// <summary>The text of each message received.</summary>
    public List<string> Messages { get; } = new List<string>();

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                // Once Dispose stops the listener, the pending accept fails and the loop ends
                // here.
                return;
            }
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        using (var reader = new StreamReader(stream))
        using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
        {
            var recipients = new List<string>();
            writer.WriteLine("220 localhost");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                var command = line.ToUpperInvariant();
                if (command.StartsWith("RCPT TO:"))
                {
                    // Eight is the length of "RCPT TO:". The address is cut from the original line
                    // so its case is kept, then trimmed of spaces and angle brackets: "RCPT
                    // TO:<bad1>" gives "bad1", which is refused.
                    var address = line.Substring(8).Trim(' ', '<', '>');
                    var refused = address.StartsWith("bad");
                    if (!refused)
                    {
                        recipients.Add(address);
                    }
                    writer.WriteLine(refused ? "550 no such user" : "250 OK");
                }
                else if (command == "DATA")
                {
                    writer.WriteLine("354 go on");
                    var message = new System.Text.StringBuilder();
                    // The message runs up to a line holding only a dot, and that line is not
                    // recorded.
                    while ((line = reader.ReadLine()) != ".")
                    {
                        message.AppendLine(line);
                    }
                    // Sessions can run at once, so both lists are updated under one lock and a
                    // message appears together with its recipients.
                    lock (Delivered)
                    {
                        Delivered.AddRange(recipients);
                        Messages.Add(message.ToString());
                    }
                    // Clearing lets a second message on the same connection count only its own
                    // recipients.
                    recipients.Clear();
                    writer.WriteLine("250 OK");
                }
                else if (command == "QUIT")
                {
                    writer.WriteLine("221 bye");
                    return;
                }
                else
                {
                    // Every other command, such as HELO or MAIL FROM, is acknowledged without
                    // being checked.
                    writer.WriteLine("250 OK");
                }
            }
        }
    }

    public void Dispose() => listener.Stop();
}
